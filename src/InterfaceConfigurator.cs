using System.Diagnostics;

namespace CanCommon;

/// <summary>
/// Configures CAN interfaces the same way as bringing the link up by hand:
///
///     sudo ip link set can_com3 down
///     sudo ip link set can_com3 type can bitrate 500000 restart-ms 100
///     sudo ip link set can_com3 txqueuelen 1000
///     sudo ip link set can_com3 up
///
/// Used only when the benchmark is asked to `--configure` — the device is
/// normally configured once up front so the measurement doesn't depend on
/// running as root.
/// </summary>
public static class InterfaceConfigurator
{
    /// <summary>
    /// Set bit-rate and tx queue length via `ip(8)`, running the subprocess
    /// as root (or via `sudo`).
    /// </summary>
    public static void SetBitrate(string ifName, int bitrate, int txqueuelen = 1000)
    {
        // The bitrate can only be changed while the link is down, so this order matters: down, set
        // type, set queue length, up.
        Run("ip", "link", "set", ifName, "down");
        Run("ip", "link", "set", ifName, "type", "can", "bitrate", bitrate.ToString(), "restart-ms", "100");
        Run("ip", "link", "set", ifName, "txqueuelen", txqueuelen.ToString());
        Run("ip", "link", "set", ifName, "up");
    }

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern uint geteuid();

    private static void Run(string file, params string[] args)
    {
        // Root is detected either from USER or from the effective uid; a non-root user goes
        // through sudo, which may prompt for a password.
        bool asRoot = Environment.GetEnvironmentVariable("USER") == "root" ||
                      (OperatingSystem.IsLinux() && geteuid() == 0);

        var psi = new ProcessStartInfo
        {
            FileName = asRoot ? file : "sudo",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // ArgumentList passes each argument unquoted straight to the program, so an interface name
        // never goes through a shell.
        if (!asRoot) psi.ArgumentList.Add(file);
        foreach (var arg in args) psi.ArgumentList.Add(arg);

        using var p = Process.Start(psi)!;
        // stderr is read to the end before waiting for exit, so a full pipe cannot stall the
        // child. stdout is redirected but never read.
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"`{psi.FileName} {string.Join(' ', psi.ArgumentList)}` failed (exit {p.ExitCode}): {err.Trim()}");
    }
}
