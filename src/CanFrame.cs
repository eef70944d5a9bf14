using System.Buffers.Binary;

namespace CanCommon;

/// <summary>
/// Classic CAN frame encoding.
///
/// This benchmark uses SocketCAN's `struct can_frame` (16 bytes): each frame
/// is moved as raw bytes, with no ASCII framing on top of the CAN work being
/// measured.
/// </summary>
public static class CanFrame
{
    public const int Size = 16;

    public const uint CAN_EFF_FLAG = 0x80000000u;
    public const uint CAN_RTR_FLAG = 0x40000000u;
    public const uint CAN_ERR_FLAG = 0x20000000u;

    public const uint CAN_SFF_MASK = 0x000007FFu;
    public const uint CAN_EFF_MASK = 0x1FFFFFFFu;
    public const uint CAN_ERR_MASK = 0x1FFFFFFFu;

    // CRC delimiter (1) + ACK (1) + ACK delimiter (1) + EOF (7) + IFS (3).
    private const int FixedTailBits = 13;

    /// <summary>
    /// Build a raw standard-ID frame.
    ///
    /// • `standardId`  11-bit CAN identifier (0..2047)
    /// • `dlc`         0..8 data bytes
    /// • `payloadFill` byte used to fill the payload (deliberately fixed, never random)
    /// </summary>
    public static byte[] BuildStandard(uint standardId, int dlc, byte payloadFill)
    {
        // Classic CAN carries at most 8 data bytes, and the frame buffer has room for exactly 8
        // after offset 8.
        if (dlc is < 0 or > 8) throw new ArgumentOutOfRangeException(nameof(dlc));

        var frame = new byte[Size];

        // Only the low 11 bits are kept, so an ID above 2047 wraps silently and the EFF/RTR/ERR
        // flag bits are never set.
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(0, 4), standardId & CAN_SFF_MASK);
        // can_frame stores the length at byte 4 and the data from byte 8 on; bytes 5..7 stay zero.
        frame[4] = (byte)dlc;
        // bytes 5..7 are reserved / padding

        for (int i = 0; i < dlc; i++) frame[8 + i] = payloadFill;
        return frame;
    }

    /// <summary>
    /// Number of bits in the stuffable region SOF…CRC of a classical CAN frame:
    /// 34 + 8*DLC bits (11-bit ID) or 54 + 8*DLC bits (29-bit ID). The
    /// bit-stuffing rule inserts one extra bit after every run of 5
    /// consecutive identical bits in that region.
    /// </summary>
    private static int StuffableBits(int dlc, bool extended) => (extended ? 54 : 34) + 8 * dlc;

    /// <summary>
    /// Best-case bus bits: SOF..CRC + CRC delim + ACK + ACK delim + EOF (7) +
    /// 3-bit IFS, with no stuff bits.
    /// </summary>
    public static int BusBitsNominal(int dlc, bool extended) => StuffableBits(dlc, extended) + FixedTailBits;

    /// <summary>
    /// Conservative upper bound including bit stuffing: at most one stuff bit
    /// per 4 bits of the stuffable region after the first, i.e. (S-1)/4 extra.
    /// </summary>
    public static int BusBitsWorstCase(int dlc, bool extended) =>
        BusBitsNominal(dlc, extended) + (StuffableBits(dlc, extended) - 1) / 4;

    public static uint GetRawId(byte[] frame16) => BinaryPrimitives.ReadUInt32LittleEndian(frame16.AsSpan(0, 4));
    public static bool IsError(byte[] frame16) => (GetRawId(frame16) & CAN_ERR_FLAG) != 0;
    public static bool IsExtended(byte[] frame16) => (GetRawId(frame16) & CAN_EFF_FLAG) != 0;

    public static uint GetStandardId(byte[] frame16) => GetRawId(frame16) & CAN_SFF_MASK;

    /// <summary>
    /// Only the low nibble is the length; it can read up to 15, so callers must cap it at 8 before
    /// indexing the payload.
    /// </summary>
    public static int GetDlc(byte[] frame16) => frame16[4] & 0x0F;


    /// <summary>
    /// dlc must be at most 8, otherwise the read runs past the 16-byte frame.
    /// </summary>
    public static bool PayloadAllEqual(byte[] frame16, int dlc, byte value)
    {
        for (int i = 0; i < dlc; i++)
            if (frame16[8 + i] != value) return false;
        return true;
    }
}
