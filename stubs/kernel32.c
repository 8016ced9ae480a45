/*
 * 替身(stand-in):Windows kernel32.dll 中调度器调用的唯一函数 SetConsoleCtrlHandler。
 * 在 Linux 上编译为 libkernel32.dll.so(.NET 查找 "kernel32.dll" 时的文件名)。
 * 保存处理例程;收到 SIGINT、SIGTERM 或 SIGHUP 时在单独的线程中调用它
 * (SIGINT 传 0 即 CTRL_C_EVENT,其余传 2 即 CTRL_CLOSE_EVENT),例程返回 false 时结束进程。
 */
#include <pthread.h>
#include <signal.h>
#include <unistd.h>

typedef int (*HandlerRoutine)(int ctrlType);

static HandlerRoutine routine;
static int pipeFds[2] = { -1, -1 };

static void on_signal(int sig)
{
    unsigned char ctrlType = sig == SIGINT ? 0 : 2;
    (void)!write(pipeFds[1], &ctrlType, 1);
}

static void *dispatch(void *arg)
{
    unsigned char ctrlType;
    (void)arg;
    while (read(pipeFds[0], &ctrlType, 1) == 1)
    {
        if (routine != 0 && !routine(ctrlType))
        {
            _exit(0);
        }
    }
    return 0;
}

int SetConsoleCtrlHandler(HandlerRoutine handler, int add)
{
    pthread_t thread;
    struct sigaction action = { 0 };
    int signals[] = { SIGINT, SIGTERM, SIGHUP };
    unsigned i;

    routine = add ? handler : 0;
    if (pipeFds[0] < 0)
    {
        if (pipe(pipeFds) != 0 || pthread_create(&thread, 0, dispatch, 0) != 0)
        {
            return 0;
        }
        action.sa_handler = on_signal;
        for (i = 0; i < sizeof(signals) / sizeof(signals[0]); i++)
        {
            sigaction(signals[i], &action, 0);
        }
    }
    return 1;
}
