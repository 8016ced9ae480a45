using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BraveTra.Common.Communication
{
    public class SocketReceiveArgs : EventArgs
    {
        /// <summary>
        /// {int 包体长度, int 功能号, byte[] 包体}
        /// </summary>
        public object[] Data { get; set; }
    }

    public class SocketDropArgs : EventArgs
    {
        public Exception Exception { get; set; }
    }

    /// <summary>
    /// 通讯Socket
    /// </summary>
    public class HSSocket : IDisposable
    {
        /// <summary>
        /// There is one lock per socket, so frames sent from several threads never interleave their
        /// bytes.
        /// </summary>
        private readonly object sendLock = new object();

        public HSSocket(Socket socket)
        {
            Socket = socket;
        }

        public Socket Socket { get; private set; }
        public string SocketID { get; set; }
        public string ID { get; set; }

        public void Send(byte[] bytes)
        {
            lock (sendLock)
            {
                // Socket.Send blocks, and any socket error propagates to the caller.
                Socket.Send(bytes);
            }
        }

        /// <summary>
        /// 读取一个数据包,对方关闭连接时返回null
        /// </summary>
        public object[] Receive()
        {
            // Worked example: header bytes 2,0,0,0,6,0,0,0 give length 2 and function number 6
            // (ControlTaskStatus), and the next 2 bytes form the body.
            byte[] head = ReceiveBytes(8);
            if (head == null) return null;
            // A length of 0 yields an empty body without reading. A negative length makes the
            // array allocation throw, which ReceiveLoop catches as a dropped connection.
            int length = BitConverter.ToInt32(head, 0);
            byte[] body = ReceiveBytes(length);
            if (body == null) return null;
            return new object[] { length, BitConverter.ToInt32(head, 4), body };
        }

        private byte[] ReceiveBytes(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count; )
            {
                // Receive may return fewer bytes than asked for, so the loop continues from offset
                // read. A return of 0 means the peer closed the connection.
                int n = Socket.Receive(buffer, read, count - read, SocketFlags.None);
                if (n == 0) return null;
                read += n;
            }
            return buffer;
        }

        public void Dispose()
        {
            // After Close, a Receive blocked on another thread throws, and that is how Stop ends
            // the receive threads.
            Socket.Close();
        }
    }

    /// <summary>
    /// 通讯服务端
    /// </summary>
    public class HSServer
    {
        /// <summary>
        /// Pairs the raw Socket, used for the Connected filter and for RemoveSocket lookups, with
        /// its HSSocket wrapper.
        /// </summary>
        public class HsServerSocket
        {
            public Socket Socket { get; set; }
            public HSSocket HSSocket { get; set; }
        }

        private readonly string ip;
        private readonly string type;
        private TcpListener listener;
        /// <summary>
        /// Increased with Interlocked because SocketIDs are built on the accept thread. With type
        /// "Scheduler" the ids are "Scheduler_1", "Scheduler_2" and so on.
        /// </summary>
        private int socketCount = 0;

        public event EventHandler OnBeginListen;
        public event EventHandler<SocketReceiveArgs> OnReceived;
        public event EventHandler<SocketDropArgs> OnSocketDroped;
        public event EventHandler OnStoped;

        public List<HsServerSocket> ServerSocketList { get; private set; }

        public HSServer(string ip, string type)
        {
            this.ip = ip;
            this.type = type;
            ServerSocketList = new List<HsServerSocket>();
        }

        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Parse(ip), port);
            listener.Start();
            // Raised on the caller's thread before the accept thread starts.
            if (OnBeginListen != null) OnBeginListen(this, EventArgs.Empty);
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        /// <summary>
        /// AcceptSocket blocks until a client connects. Once listener.Stop runs it throws, and the
        /// catch ends this thread.
        /// </summary>
        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    Socket socket = listener.AcceptSocket();
                    var hsSocket = new HSSocket(socket) { SocketID = string.Format("{0}_{1}", type, Interlocked.Increment(ref socketCount)) };
                    lock (ServerSocketList)
                    {
                        ServerSocketList.Add(new HsServerSocket { Socket = socket, HSSocket = hsSocket });
                    }
                    // Each connection gets its own background thread, so a slow handler delays
                    // only that peer.
                    new Thread(() => ReceiveLoop(hsSocket)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)//监听已停止
            {
            }
        }

        private void ReceiveLoop(HSSocket hsSocket)
        {
            try
            {
                object[] data;
                while ((data = hsSocket.Receive()) != null)
                {
                    // Handlers run on this connection's thread. An exception from a handler lands
                    // in the catch below and is treated like a dropped connection.
                    if (OnReceived != null) OnReceived(hsSocket, new SocketReceiveArgs { Data = data });
                }
                // After a clean close the entry stays in ServerSocketList. Its Socket.Connected is
                // false, so ConnectedSockets skips it.
                hsSocket.Dispose();
                if (OnStoped != null) OnStoped(hsSocket, EventArgs.Empty);
            }
            catch (Exception e)
            {
                bool isInList;
                lock (ServerSocketList)
                {
                    // A connection already taken out through RemoveSocket is closed without
                    // raising OnSocketDroped.
                    isInList = ServerSocketList.Any(p => p.HSSocket == hsSocket);
                }
                hsSocket.Dispose();
                if (isInList && OnSocketDroped != null) OnSocketDroped(hsSocket, new SocketDropArgs { Exception = e });
            }
        }

        private List<HSSocket> ConnectedSockets(Func<string, bool> idFilter)
        {
            lock (ServerSocketList)
            {
                // Socket.Connected reflects the last I/O operation. The filter also receives null
                // IDs for peers whose ID was never set.
                return ServerSocketList.Where(p => p.Socket.Connected && idFilter(p.HSSocket.ID)).Select(p => p.HSSocket).ToList();
            }
        }

        public void RemoveSocket(Socket socket)
        {
            lock (ServerSocketList)
            {
                // This only removes the entry; it does not close the socket.
                ServerSocketList.RemoveAll(p => p.Socket == socket);
            }
        }

        /// <summary>
        /// 取标识为id的最新连接
        /// </summary>
        public HSSocket GetHSSocket(string id)
        {
            lock (ServerSocketList)
            {
                // Entries are appended in accept order, so LastOrDefault picks the newest
                // connection with that ID. The result can be null, and it is not checked for
                // Connected.
                return ServerSocketList.Where(p => p.HSSocket.ID == id).Select(p => p.HSSocket).LastOrDefault();
            }
        }

        public string GetHSSocketId(HSSocket hsSocket)
        {
            return hsSocket == null ? "" : hsSocket.ID;
        }

        private static bool IsManager(string id)
        {
            return id != null && id.StartsWith(HSSocketType.Manager.ToString());
        }

        public List<HSSocket> MgrSocketList
        {
            get { return ConnectedSockets(IsManager); }
        }

        public HSSocket MgrSocket
        {
            // The manager that connected earliest, among those still connected.
            get { return MgrSocketList.FirstOrDefault(); }
        }

        /// <summary>
        /// 是否TaskHost的连接标识(任务ID)
        /// </summary>
        public bool IsTaskHost(string id)
        {
            // A task ID such as "2_5" counts as a task host; a null ID, or one starting with
            // Manager or Scheduler, does not.
            return id != null && !IsManager(id) && !id.StartsWith(HSSocketType.Scheduler.ToString());
        }

        public void SendToTaskHost(DataPacker dataPacker)
        {
            // The list is a snapshot taken under the lock, so the sends run without holding
            // ServerSocketList.
            foreach (var hsSocket in ConnectedSockets(IsTaskHost))
            {
                hsSocket.Send(dataPacker.ToBytes());
            }
        }

        public void Stop()
        {
            // Stopping the listener ends AcceptLoop. Disposing each socket then makes every
            // blocked Receive throw, so each still-listed connection raises OnSocketDroped. The
            // entries themselves stay in the list.
            listener.Stop();
            lock (ServerSocketList)
            {
                ServerSocketList.ForEach(p => p.HSSocket.Dispose());
            }
        }
    }
}
