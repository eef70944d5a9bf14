using System.Runtime.InteropServices;

namespace CanCommon;

public interface ICanChannel : IDisposable
{
    string Name { get; }
    int LastErrno { get; }
    void Open();

    /// <summary>Returns false if the kernel refused the frame (e.g. iface down). errno in LastErrno.</summary>
    bool Send(byte[] frame16);

    /// <summary>
    /// Blocking receive of one 16-byte frame with a timeout.
    /// Returns the frame size on success, 0 on timeout (timedOut is set),
    /// -1 on I/O error. errno is in LastErrno.
    /// </summary>
    int Receive(byte[] frame16, out bool timedOut);

    void Close();
}

/// <summary>
/// Raw SocketCAN channel: AF_CAN + CAN_RAW, talking to a netdev such as
/// can_com3 / can_com4. Each send()/recv() moves exactly one 16-byte
/// can_frame, with no ASCII protocol overhead.
/// </summary>
public sealed class SocketCanChannel : ICanChannel
{
    private const int AF_CAN = 29;          // PF_CAN == AF_CAN
    private const int SOCK_RAW = 3;
    private const int CAN_RAW = 1;
    private const int SOL_SOCKET = 1;
    private const int SO_RCVTIMEO = 20;
    private const int SOL_CAN_RAW = 101;
    private const int CAN_RAW_ERR_FILTER = 2;

    private const uint SIOCGIFINDEX = 0x8933;

    private const int EAGAIN = 11;          // EWOULDBLOCK on Linux
    private const int EINTR = 4;

    private readonly string _ifName;
    private readonly int _rcvTimeoutMs;    // 0 = blocking receive
    private readonly bool _wantErrorFrames;
    private int _fd = -1;

    [DllImport("libc", SetLastError = true)]
    private static extern int socket(int domain, int type, int protocol);

    [DllImport("libc", SetLastError = true)]
    private static extern int bind(int fd, byte[] addr, int addrlen);

    [DllImport("libc", SetLastError = true)]
    private static extern int ioctl(int fd, uint request, byte[] arg);

    [DllImport("libc", SetLastError = true)]
    private static extern int setsockopt(int fd, int level, int optname, byte[] optval, int optlen);

    [DllImport("libc", SetLastError = true)]
    private static extern nint read(int fd, byte[] buf, nuint count);

    [DllImport("libc", SetLastError = true)]
    private static extern nint write(int fd, byte[] buf, nuint count);

    [DllImport("libc", SetLastError = true)]
    private static extern int close(int fd);

    public string Name => _ifName;

    /// <summary>errno from the last operation (0 on success). Lets callers report ENETDOWN etc.</summary>
    public int LastErrno { get; private set; }

    public SocketCanChannel(string ifName, int rcvTimeoutMs = 200, bool wantErrorFrames = false)
    {
        _ifName = ifName;
        _rcvTimeoutMs = rcvTimeoutMs;
        _wantErrorFrames = wantErrorFrames;
    }

    public void Open()
    {
        _fd = socket(AF_CAN, SOCK_RAW, CAN_RAW);
        if (_fd < 0) throw Fail("socket(PF_CAN, SOCK_RAW, CAN_RAW)");

        int ifindex = ResolveIfIndex(_fd, _ifName);

        // struct sockaddr_can { sa_family_t family; int ifindex; } — x86_64 layout: family(2) pad(2) ifindex(4).
        var addr = new byte[16];
        // The sockaddr_can buffer is zero-initialised, so the padding and trailing bytes stay
        // zero; bytes 0..1 hold the family and 4..7 the ifindex.
        BitConverter.TryWriteBytes(addr.AsSpan(0, 2), (ushort)AF_CAN);
        BitConverter.TryWriteBytes(addr.AsSpan(4, 4), ifindex);

        if (bind(_fd, addr, addr.Length) != 0)
            throw Fail($"bind({_ifName})");

        if (_wantErrorFrames)
        {
            // Pass all error classes.
            var maskBytes = BitConverter.GetBytes(CanFrame.CAN_ERR_MASK);
            // The setsockopt result is not checked; if it fails, error frames are simply not
            // delivered.
            setsockopt(_fd, SOL_CAN_RAW, CAN_RAW_ERR_FILTER, maskBytes, maskBytes.Length);
        }

        // A timeout of 0 or below leaves read blocking forever, so Receive then never reports
        // timedOut.
        if (_rcvTimeoutMs > 0)
        {
            // The timeval is two 64-bit fields (sec, usec), e.g. 200 ms gives sec 0 and usec
            // 200000, and 1500 ms gives 1 and 500000.
            var tv = new byte[16];
            long sec = _rcvTimeoutMs / 1000;
            long usec = (_rcvTimeoutMs % 1000) * 1000;
            BitConverter.TryWriteBytes(tv.AsSpan(0, 8), sec);
            BitConverter.TryWriteBytes(tv.AsSpan(8, 8), usec);
            setsockopt(_fd, SOL_SOCKET, SO_RCVTIMEO, tv, tv.Length);
        }
    }

    public bool Send(byte[] frame16)
    {
        // A short write counts as failure too; the errno read afterwards may not describe it.
        nint n = write(_fd, frame16, (nuint)CanFrame.Size);
        if (n == CanFrame.Size)
        {
            LastErrno = 0;
            return true;
        }
        LastErrno = Marshal.GetLastPInvokeError();
        return false;
    }

    /// <summary>
    /// Build a CanTxBatch for one sendmmsg(2) syscall per Send(). `fd` is
    /// owned by this channel (opened in <see cref="Open"/>); keep the channel
    /// open for as long as the batch is in use. frame16 is copied in and
    /// sent unchanged on every datagram.
    /// </summary>
    public CanTxBatch CreateTxBatch(byte[] frame16, int count)
    {
        // The batch copies the fd number but does not own it, so the channel must stay open while
        // the batch is in use.
        if (_fd < 0) throw new InvalidOperationException("channel is not open");
        return new CanTxBatch(_fd, frame16, count);
    }

    public int Receive(byte[] frame16, out bool timedOut)
    {
        timedOut = false;
        while (true)
        {
            nint n = read(_fd, frame16, (nuint)CanFrame.Size);
            if (n == CanFrame.Size)
            {
                LastErrno = 0;
                return CanFrame.Size;
            }

            int err = Marshal.GetLastPInvokeError();
            if (err == EINTR) continue;     // retry on EINTR
            // With SO_RCVTIMEO set, an expiring timeout makes read fail with EAGAIN; it is
            // reported as a timeout rather than an error, and LastErrno is left unchanged.
            if (err == EAGAIN)
            {
                timedOut = true;
                return 0;
            }
            LastErrno = err;
            return -1;
        }
    }

    public void Close()
    {
        // The fd is reset to -1 after closing, so repeated Close/Dispose calls do nothing; any
        // CanTxBatch built on this fd becomes unusable.
        if (_fd >= 0)
        {
            close(_fd);
            _fd = -1;
        }
    }

    public void Dispose() => Close();

    private static int ResolveIfIndex(int fd, string ifName)
    {
        // 40 bytes covers struct ifreq on LP64: a 16-byte name plus a 24-byte union.
        var ifr = new byte[40];
        var nameBytes = System.Text.Encoding.ASCII.GetBytes(ifName);
        // ifr_name is 16 bytes including the NUL terminator, so at most 15 name bytes fit.
        if (nameBytes.Length >= 16) throw new ArgumentException("Interface name too long: " + ifName);
        Array.Copy(nameBytes, ifr, nameBytes.Length);

        if (ioctl(fd, SIOCGIFINDEX, ifr) != 0)
        {
            int err = Marshal.GetLastPInvokeError();
            throw new IOException($"ioctl(SIOCGIFINDEX, {ifName}) failed (errno {err}: {Strerror(err)}). Is the interface up?");
        }
        // ifr_ifindex follows the 16-byte name in struct ifreq.
        return BitConverter.ToInt32(ifr, 16);
    }

    private IOException Fail(string what)
    {
        int err = Marshal.GetLastPInvokeError();
        LastErrno = err;
        return new IOException($"{what} failed (errno {err}: {Strerror(err)})");
    }

    public static string Strerror(int errno) => errno switch
    {
        1 => "EPERM (need CAP_NET_RAW: run with sudo or setcap cap_net_raw+ep)",
        EAGAIN => "EAGAIN/EWOULDBLOCK",
        19 => "ENODEV (no such device)",
        100 => "ENETDOWN (interface is down)",
        105 => "ENOBUFS (tx queue full / bus-off)",
        _ => $"errno {errno}",
    };
}
