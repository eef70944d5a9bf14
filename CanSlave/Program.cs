/*
 * Parses the command line, opens a log and a socket that also delivers error frames, then waits,
 * unmeasured, for the first frame. From that frame on, each received frame is sorted three ways:
 * an error frame, a valid copy of the master's frame (standard ID, DLC and fill byte all matching
 * the options), or an invalid frame. Receive failures count as errors too. Progress is printed
 * each second, and a key=value summary closes the run. Parse and I/O failures exit with code 1.
 */
using CanCommon;

namespace CanSlave;

/// <summary>
/// The receiving end: takes every frame off the bus, judges it against the frame that the master
/// sends and reports how many arrived intact.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        BenchmarkOptions opts;
        try
        {
            opts = BenchmarkOptions.Parse(args, "can_com4", "Slave");
        }
        catch (Exception e) when (e is ArgumentException or FormatException)
        {
            Console.Error.WriteLine($"error: {e.Message}");
            return 1;
        }
        // As in the master, a null result means --help and exit code 0.
        if (opts is null) return 0;

        using var log = new RunLogger(RunLogger.BuildPath(opts.ResultsDir, "Slave", opts.Interface, opts.Bitrate));
        log.Line($"log: {log.Path}");
        try
        {
            if (opts.Configure) InterfaceConfigurator.SetBitrate(opts.Interface, opts.Bitrate);
            int dlc = opts.Dlc;
            log.Line($"interface : {opts.Interface}");
            log.Line($"bitrate   : {opts.BitrateLabel}");
            log.Line($"duration  : {opts.DurationSeconds} s");
            log.Line($"expects   : CAN ID 0x{opts.CanId:X3}, DLC {dlc}, payload {opts.PayloadHex}");

            // Asking for error frames lets the IsError branch below count bus error frames; a test
            // sends one and expects it under errors.
            using var channel = new SocketCanChannel(opts.Interface, wantErrorFrames: true);
            channel.Open();

            // SCHED_FIFO is per-thread, so it is asked for on the thread that runs the loop below.
            if (opts.Realtime)
            {
                string? why = RealtimeScheduler.TryEngage(opts.RtPriority);
                log.Line(why is null ? $"SCHED_FIFO engaged (priority {opts.RtPriority})" : $"SCHED_FIFO not engaged: {why}");
            }

            var frame = new byte[CanFrame.Size];
            log.Line($"waiting for the master on {opts.Interface} ...");
            // A timeout only means that the master has not started yet; that wait is not measured.
            int n;
            // The first result that is not a timeout stays in n and is handled by the first pass
            // of the measured loop. It can be a frame or a failure. So the clock starts at the
            // master's first frame, and that frame is counted.
            while ((n = channel.Receive(frame, out _)) == 0) { }

            var stats = new Statistics();
            int lastErrno = 0;
            int nextReport = 1;
            stats.Start();
            // The duration check sits at the end of each pass, after n is handled, so the first
            // frame is counted even with a duration of zero.
            while (true)
            {
                // A timeout (n == 0) counts nothing but still lets the report and duration checks
                // run, so the slave stops on time once the master goes quiet.
                if (n < 0) { stats.AddError(); lastErrno = channel.LastErrno; }
                else if (n > 0)
                {
                    // Error frames are sorted out before the ID check, so one carrying the
                    // master's ID is never counted as valid.
                    if (CanFrame.IsError(frame)) stats.AddError();
                    // The DLC is checked first: GetDlc can read up to 15, past the payload's 8 bytes.
                    else if (!CanFrame.IsExtended(frame) && CanFrame.GetStandardId(frame) == opts.CanId &&
                             CanFrame.GetDlc(frame) == dlc && CanFrame.PayloadAllEqual(frame, dlc, opts.PayloadFill))
                        stats.AddValid(dlc);
                    else stats.AddInvalid();
                }

                if (stats.ElapsedSeconds >= nextReport)
                {
                    nextReport++;
                    var now = stats.Take();
                    string progress = $"{now.Seconds,5:F0} s  frames {now.Frames}  valid {now.ValidFrames}  invalid {now.InvalidFrames}  " +
                                      $"{now.FramesPerSecond:F0} frames/s  {now.PayloadMbps:F3} Mbit/s payload  errors {now.Errors}";
                    Console.Write($"\r{progress}");
                    log.FileOnly(progress);
                }
                // The duration runs from the first frame, so a slave given a longer duration than
                // the master sees all of the master's run; the tests use 3 s against 1 s.
                if (stats.ElapsedSeconds >= opts.DurationSeconds) break;
                n = channel.Receive(frame, out _);
            }
            stats.Stop();
            Console.WriteLine();

            var end = stats.Take();
            var summary = new Dictionary<string, string>
            {
                ["frames"] = end.Frames.ToString(),
                ["valid"] = end.ValidFrames.ToString(),
                ["invalid"] = end.InvalidFrames.ToString(),
                ["errors"] = end.Errors.ToString(),
                ["fps"] = end.FramesPerSecond.ToString("F1"),
                ["payload_mbps"] = end.PayloadMbps.ToString("F4"),
                ["seconds"] = end.Seconds.ToString("F3"),
            };
            if (lastErrno != 0) summary["last_errno"] = SocketCanChannel.Strerror(lastErrno);
            log.Summary(summary);
            return 0;
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            Console.Error.WriteLine($"error: {e.Message}");
            log.FileOnly($"error: {e.Message}");
            return 1;
        }
    }
}
