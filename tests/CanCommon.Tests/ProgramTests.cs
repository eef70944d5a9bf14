/*
 * Each test starts the built programs with redirected output and reads the SUMMARY line they
 * print. It checks that line against what actually happened: frames read straight off can_com4,
 * the frames a slave judged, or an error on stderr.
 */
using System.Diagnostics;
using CanCommon;

namespace CanCommon.Tests;

/// <summary>
/// CanMaster and CanSlave, started as a user starts them, on the stand-in bus of stubs/vcan.
/// Every test here shares that one bus, so they stay in this one class (one xunit collection)
/// and never run at once.
/// </summary>
public class ProgramTests
{
    [Theory]
    [InlineData("")]
    [InlineData("--batch 1")]
    public void Master_puts_every_frame_it_counts_on_the_bus(string batch)
    {
        // The receiver is open before the master starts, so no frame can pass unread.
        using var rx = new SocketCanChannel("can_com4");
        rx.Open();
        using var master = Start("CanMaster", $"-d 1 --results {Temp()} {batch}");

        var frame = new byte[CanFrame.Size];
        int received = 0;
        // Reads until the master has exited and the bus has gone quiet.
        while (true)
        {
            int n = rx.Receive(frame, out bool timedOut);
            // A timeout alone does not end the loop, because the master may still be starting;
            // only a timeout after it has exited means sending is over.
            if (timedOut && master.HasExited) break;
            if (timedOut) continue;
            Assert.Equal(CanFrame.Size, n);
            // These are the option defaults: ID 0x123, DLC 8, fill byte 0xAA.
            Assert.Equal((0x123u, 8, true), (CanFrame.GetStandardId(frame), CanFrame.GetDlc(frame), CanFrame.PayloadAllEqual(frame, 8, 0xAA)));
            received++;
        }

        var run = Finish(master);
        Assert.Equal(0, run.Exit);
        // Equal counts show that the master's frames figure matches exactly what reached the bus,
        // both for the batched default and for the one-frame write path.
        Assert.Equal(Summary(run.Out)["frames"], received.ToString());
    }

    [Fact]
    public void Master_configure_gets_through_ip()
    {
        // Its own CANSTUB_DIR, so that the recorded 1 Mbit/s leaves no state for the other tests.
        string dir = Temp();
        var run = Finish(Start("CanMaster", $"--configure --bitrate 1000000 -d 1 --results {dir}", dir));
        Assert.Equal((0, ""), (run.Exit, run.Err));
    }

    [Theory]
    [InlineData("-i can_com9", "ENODEV")]
    [InlineData("-i can_com9 --configure", "Cannot find device \"can_com9\"")]
    [InlineData("--duration soon", "error: ")]
    public void Master_stops_with_an_error_it_cannot_run_past(string args, string message)
    {
        // can_com9 fails at open with ENODEV. With --configure it fails earlier, in the
        // configuring step, with that tool's message. A non-numeric duration fails in Parse. All
        // three print the error: prefix.
        var run = Finish(Start("CanMaster", $"{args} --results {Temp()}"));
        Assert.Equal(1, run.Exit);
        Assert.StartsWith("error: ", run.Err);
        Assert.Contains(message, run.Err);
    }

    [Fact]
    public void Slave_validates_every_frame_the_master_sends()
    {
        string slaveDir = Temp(), masterDir = Temp();
        using var slave = Start("CanSlave", $"-d 3 --results {slaveDir}");
        // Reading up to the waiting line ensures the slave's socket is open before the master
        // sends.
        WaitUntilWaiting(slave);
        var sent = Summary(Finish(Start("CanMaster", $"-d 1 --results {masterDir}")).Out);
        var got = Summary(Finish(slave).Out);

        Assert.NotEqual("0", sent["frames"]);
        // Because the slave's 3 s outlasts the master's 1 s, every sent frame must show up as
        // valid, with no invalid frames and no errors.
        Assert.Equal((sent["frames"], "0", "0"), (got["valid"], got["invalid"], got["errors"]));
        Assert.Matches(@"^can_Slave_can_com4_500k_\d{8}-\d{6}\.log$", Path.GetFileName(Assert.Single(Directory.GetFiles(slaveDir))));
        Assert.Matches(@"^can_Master_can_com3_500k_\d{8}-\d{6}\.log$", Path.GetFileName(Assert.Single(Directory.GetFiles(masterDir))));
    }

    [Fact]
    public void Slave_counts_foreign_frames_invalid_and_error_frames_as_errors()
    {
        using var slave = Start("CanSlave", $"-d 1 --results {Temp()}");
        WaitUntilWaiting(slave);
        using var tx = new SocketCanChannel("can_com3");
        tx.Open();
        var errorFrame = CanFrame.BuildStandard(0x123, 8, 0xAA);
        errorFrame[3] |= 0x20; // CAN_ERR_FLAG in the little-endian ID
        Assert.True(tx.Send(CanFrame.BuildStandard(0x124, 8, 0xAA)));
        Assert.True(tx.Send(CanFrame.BuildStandard(0x123, 8, 0x55)));
        Assert.True(tx.Send(errorFrame));

        var got = Summary(Finish(slave).Out);
        // The 0x124 ID and the 0x55 payload each fail the slave's match, while the flagged frame
        // counts as an error although its ID, DLC and payload match.
        Assert.Equal(("2", "1", "0"), (got["invalid"], got["errors"], got["valid"]));
    }

    private static string Temp() => Directory.CreateTempSubdirectory("canbench").FullName;

    /// <summary>Starts a built program from its apphost, which the build puts beside the tests.</summary>
    private static Process Start(string program, string args, string? canstubDir = null)
    {
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, program), args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        if (canstubDir is not null) psi.Environment["CANSTUB_DIR"] = canstubDir;
        return Process.Start(psi)!;
    }

    private static void WaitUntilWaiting(Process slave)
    {
        while (slave.StandardOutput.ReadLine() is { } line)
            if (line.StartsWith("waiting for the master")) return;
        Assert.Fail("the slave ended before it waited for the master");
    }

    private static (int Exit, string Out, string Err) Finish(Process p)
    {
        // Stderr is drained asynchronously while stdout is read, so a child that fills one pipe
        // cannot block waiting on the other.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }

    /// <summary>
    /// Single requires exactly one line starting with SUMMARY. The word itself is skipped, and each
    /// key=value token becomes one entry, so a repeated key throws.
    /// </summary>
    private static Dictionary<string, string> Summary(string output) =>
        output.Split('\n').Single(l => l.StartsWith("SUMMARY ")).Split(' ').Skip(1)
            .Select(kv => kv.Split('=')).ToDictionary(kv => kv[0], kv => kv[1]);
}
