/*
 * Unit tests for the shared rules, run without a bus: option defaults and parsing, a frame's byte
 * layout and bit counts, log names and the summary line, and the rates Statistics derives.
 */
using System.Buffers.Binary;
using CanCommon;

namespace CanCommon.Tests;

/// <summary>The rules in src/ that both programs rest on.</summary>
public class BenchmarkOptionsTests
{
    [Fact]
    public void No_options_give_the_defaults_with_the_callers_interface()
    {
        var o = BenchmarkOptions.Parse([], "can_com4", "Slave");
        Assert.Equal(("can_com4", 500_000, 60, "results", false), (o.Interface, o.Bitrate, o.DurationSeconds, o.ResultsDir, o.Configure));
        Assert.Equal((0x123u, 8, (byte)0xAA, 64, true, 80), (o.CanId, o.Dlc, o.PayloadFill, o.TxBatch, o.Realtime, o.RtPriority));
    }

    [Theory]
    [InlineData("--interface can_x --bitrate 1000000 --duration 5")]
    [InlineData("-i can_x -b 1000000 -d 5")]
    public void Each_option_sets_its_field(string line)
    {
        // The shared tail sets every remaining option, so the long and short forms of -i, -b and
        // -d are checked against the same fields.
        var o = BenchmarkOptions.Parse($"{line} --results out --configure --batch 8 --rt-prio 10 --no-rt".Split(' '), "can_com3", "Master");
        Assert.Equal(("can_x", 1_000_000, 5, "out", true), (o.Interface, o.Bitrate, o.DurationSeconds, o.ResultsDir, o.Configure));
        Assert.Equal((8, 10, false), (o.TxBatch, o.RtPriority, o.Realtime));
    }

    [Fact]
    public void A_batch_of_zero_becomes_one() =>
        Assert.Equal(1, BenchmarkOptions.Parse(["--batch", "0"], "can_com3", "Master").TxBatch);

    [Fact]
    public void Help_returns_null() => Assert.Null(BenchmarkOptions.Parse(["--help"], "can_com3", "Master"));

    /// <summary>
    /// An unknown option or an option missing its value throws ArgumentException, while a
    /// non-numeric value throws FormatException; Main catches both.
    /// </summary>
    [Theory]
    [InlineData(typeof(ArgumentException), "--bogus")]
    [InlineData(typeof(ArgumentException), "--duration")]
    [InlineData(typeof(FormatException), "--duration soon")]
    public void A_bad_command_line_throws(Type expected, string line) =>
        Assert.Throws(expected, () => BenchmarkOptions.Parse(line.Split(' '), "can_com3", "Master"));
}

public class CanFrameTests
{
    [Fact]
    public void BuildStandard_lays_out_a_can_frame_and_refuses_a_dlc_outside_0_to_8()
    {
        // Bytes 0 to 3 hold the ID little-endian, byte 4 the DLC and bytes 8 on the payload. The
        // ID 0x923 comes out as 0x123, so bits above the 11-bit standard range are dropped.
        // Payload bytes past the DLC stay zero.
        byte[] expected = [0x23, 0x01, 0, 0, 3, 0, 0, 0, 0x5A, 0x5A, 0x5A, 0, 0, 0, 0, 0];
        Assert.Equal(expected, CanFrame.BuildStandard(0x923, 3, 0x5A));
        Assert.Throws<ArgumentOutOfRangeException>(() => CanFrame.BuildStandard(0x123, -1, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => CanFrame.BuildStandard(0x123, 9, 0));
    }

    /// <summary>
    /// Each payload byte adds 8 nominal bits (47 to 111), and an extended ID adds 20 (47 to 67).
    /// Worst-case stuffing adds 8 bits to an empty standard frame and 24 to a full one.
    /// </summary>
    [Theory]
    [InlineData(0, false, 47, 55)]
    [InlineData(8, false, 111, 135)]
    [InlineData(0, true, 67, 80)]
    [InlineData(8, true, 131, 160)]
    public void Bus_bits_without_and_with_worst_case_stuffing(int dlc, bool extended, int nominal, int worst) =>
        Assert.Equal((nominal, worst), (CanFrame.BusBitsNominal(dlc, extended), CanFrame.BusBitsWorstCase(dlc, extended)));

    [Fact]
    public void Readers_take_flags_id_dlc_and_payload_apart()
    {
        var built = CanFrame.BuildStandard(0x123, 8, 0xAA);
        Assert.Equal((false, false, 0x123u, 8, true), (CanFrame.IsError(built), CanFrame.IsExtended(built),
            CanFrame.GetStandardId(built), CanFrame.GetDlc(built), CanFrame.PayloadAllEqual(built, 8, 0xAA)));

        // Extended and error flags over ID 0x523, a DLC byte with its high nibble set, payload AA AA 55.
        var hand = new byte[CanFrame.Size];
        BinaryPrimitives.WriteUInt32LittleEndian(hand, CanFrame.CAN_EFF_FLAG | CanFrame.CAN_ERR_FLAG | 0x523);
        // 0xF3 reads back as DLC 3, so GetDlc keeps the low nibble. GetStandardId returns 0x523
        // with both flags stripped.
        hand[4] = 0xF3;
        hand[8] = hand[9] = 0xAA;
        hand[10] = 0x55;
        Assert.Equal((true, true, 0x523u, 3), (CanFrame.IsError(hand), CanFrame.IsExtended(hand), CanFrame.GetStandardId(hand), CanFrame.GetDlc(hand)));
        // Only the first dlc bytes are compared: two 0xAA pass, while three reach the 0x55.
        Assert.True(CanFrame.PayloadAllEqual(hand, 2, 0xAA));
        Assert.False(CanFrame.PayloadAllEqual(hand, 3, 0xAA));
    }
}

public class RunLoggerTests
{
    [Theory]
    [InlineData(500_000, "500k")]
    [InlineData(1_000_000, "1m")]
    [InlineData(250_000, "250k")]
    public void BuildPath_names_role_interface_rate_and_time(int bitrate, string label)
    {
        string path = RunLogger.BuildPath("out", "Slave", "can_com4", bitrate);
        Assert.Equal("out", Path.GetDirectoryName(path));
        Assert.Matches($@"^can_Slave_can_com4_{label}_\d{{8}}-\d{{6}}\.log$", Path.GetFileName(path));
    }

    [Fact]
    public void Summary_writes_its_pairs_on_one_line()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("canbench").FullName, "run.log");
        // The using block disposes the logger before the file is read.
        using (var log = new RunLogger(path))
            log.Summary(new Dictionary<string, string> { ["frames"] = "5", ["fps"] = "2.5" });
        Assert.Equal("SUMMARY frames=5 fps=2.5" + Environment.NewLine, File.ReadAllText(path));
    }
}

public class StatisticsTests
{
    [Fact]
    public void A_snapshot_gives_rates_and_zero_for_zero_seconds()
    {
        // 100 frames over 2 s give 50 frames/s. 62,500 payload bytes are 500,000 bits, which over
        // 2 s is 0.25 Mbit/s.
        var s = new Statistics.Snapshot(100, 62_500, 0, 0, 0, 2.0);
        Assert.Equal((50.0, 0.25), (s.FramesPerSecond, s.PayloadMbps));
        // Zero seconds yields rates of zero, not a division by zero.
        var zero = s with { Seconds = 0 };
        Assert.Equal((0.0, 0.0), (zero.FramesPerSecond, zero.PayloadMbps));
    }

    [Fact]
    public void An_invalid_frame_counts_without_payload()
    {
        var stats = new Statistics();
        stats.AddValid(8);
        stats.AddInvalid();
        var s = stats.Take();
        // Frames counts valid and invalid frames alike, but only the valid one adds its 8 payload
        // bytes.
        Assert.Equal((2L, 8L, 1L, 1L), (s.Frames, s.PayloadBytes, s.ValidFrames, s.InvalidFrames));
    }
}
