using System.Runtime.InteropServices;

namespace CanCommon;

/// <summary>
/// A batch of identical pre-built CAN frames, sent via one sendmmsg(2)
/// syscall instead of `Count` write(2) syscalls.
///
/// Send() just submits datagrams 0..Count-1 from the fixed iovec/mmsghdr
/// tables built once in the constructor — nothing is built or allocated per
/// call. Layout here relies on LP64: msghdr is 56 bytes, and mmsghdr adds
/// the per-datagram len field plus padding (64).
/// </summary>
public sealed class CanTxBatch : IDisposable
{
    private const int MmsghdrSize = 64;
    private const int OffMsgIov = 16;
    private const int OffMsgIovlen = 24;

    private readonly int _fd;
    private readonly int _count;
    private nint _frame;
    private nint _iov;
    private nint _mmsg;

    [DllImport("libc", SetLastError = true)]
    private static extern int sendmmsg(int fd, nint msgvec, uint vlen, int flags);

    public int Count => _count;

    /// <summary>errno from the last <see cref="Send"/> (0 after success).</summary>
    public int LastErrno { get; private set; }

    internal CanTxBatch(int fd, byte[] frame16, int count)
    {
        if (fd < 0) throw new ArgumentException("channel not open", nameof(fd));
        if (count < 1) throw new ArgumentOutOfRangeException(nameof(count));
        // A longer array is truncated to the 16 frame bytes.
        if (frame16.Length < CanFrame.Size) throw new ArgumentException("frame too small", nameof(frame16));
        _fd = fd;
        _count = count;
        _frame = Marshal.AllocHGlobal(CanFrame.Size);
        Marshal.Copy(frame16, 0, _frame, CanFrame.Size);
        _iov = Marshal.AllocHGlobal(IntPtr.Size * 2);
        // The iovec is {base, len}: one pointer to the copied frame and a length of 16.
        Marshal.WriteIntPtr(_iov, 0, _frame);
        Marshal.WriteIntPtr(_iov, IntPtr.Size, CanFrame.Size);
        _mmsg = Marshal.AllocHGlobal(MmsghdrSize * count);
        // Zeroing every mmsghdr leaves msg_name, control and flags null/zero, so only the iov
        // fields below need to be set.
        for (long i = 0; i < MmsghdrSize * (long)count; i++) Marshal.WriteByte(_mmsg, (int)i, 0);
        for (int i = 0; i < count; i++)
        {
            // Every msghdr points at the same single iovec, so each datagram in the batch sends
            // the same frame bytes.
            nint msghdr = _mmsg + i * MmsghdrSize;
            Marshal.WriteIntPtr(msghdr, OffMsgIov, _iov);
            Marshal.WriteIntPtr(msghdr, OffMsgIovlen, 1);
        }
    }

    /// <summary>
    /// Send all <see cref="Count"/> datagrams in one syscall. Returns the
    /// number accepted by the kernel or -1 with errno in <see cref="LastErrno"/>.
    /// </summary>
    public int Send()
    {
        // The return value may be less than _count when the TX queue fills up, so callers should
        // count `sent`, not Count.
        int sent = sendmmsg(_fd, _mmsg, (uint)_count, 0);
        if (sent >= 0)
        {
            LastErrno = 0;
            return sent;
        }

        LastErrno = Marshal.GetLastPInvokeError();
        return -1;
    }

    /// <summary>
    /// Each pointer is zeroed after it is freed, so calling Dispose twice does not free anything
    /// twice. The fd is borrowed from the channel and is not closed here.
    /// </summary>
    public void Dispose()
    {
        if (_mmsg != 0) { Marshal.FreeHGlobal(_mmsg); _mmsg = 0; }
        if (_iov != 0) { Marshal.FreeHGlobal(_iov); _iov = 0; }
        if (_frame != 0) { Marshal.FreeHGlobal(_frame); _frame = 0; }
    }
}
