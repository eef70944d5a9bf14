using System.Runtime.InteropServices;

namespace CanCommon;

/// <summary>
/// Best-effort SCHED_FIFO real-time scheduling for the benchmark process.
///
/// RT priority pre-empts the stock time-sharing scheduler, so the benchmark
/// loop loses less time to unrelated tasks while it measures the bus.
///
/// Needs CAP_SYS_NICE (run under sudo, same as `configure`). If the grab
/// fails, the caller receives a short failure reason to report.
///
/// SCHED_* is per-thread: pthread_setschedparam(pthread_self()) applies to
/// the calling thread only, so call this from the thread that runs the
/// benchmark loop.
/// </summary>
public static class RealtimeScheduler
{
    private const int SCHED_FIFO = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct SchedParam
    {
        public int sched_priority;
    }

    [DllImport("libc")]
    private static extern nuint pthread_self();

    [DllImport("libc")]
    private static extern int pthread_setschedparam(nuint thread, int policy, ref SchedParam param);

    /// <summary>
    /// Try SCHED_FIFO at <paramref name="priority"/>. Null on success.
    /// Otherwise a short, human-readable failure reason (e.g. `EPERM …`).
    /// </summary>
    public static string? TryEngage(int priority)
    {
        if (!OperatingSystem.IsLinux()) return "not Linux";

        var param = new SchedParam { sched_priority = priority };
        // pthread_setschedparam returns the error number itself rather than setting errno, which
        // is why rc is compared to 1 (EPERM) directly.
        int rc = pthread_setschedparam(pthread_self(), SCHED_FIFO, ref param);
        if (rc == 0) return null;

        // EPERM is the expected denial when not root / no CAP_SYS_NICE.
        return rc == 1 ? "EPERM — need CAP_SYS_NICE (run under sudo or `setcap cap_sys_nice+ep <binary>`)" : $"errno {rc}";
    }
}
