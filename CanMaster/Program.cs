/*
 * Parses the command line, opens a run log, optionally sets the interface bitrate, then sends one
 * fixed frame over and over until the run's duration has passed. Sent frames and send failures are
 * counted in a Statistics object. Each whole second a snapshot of those counts is printed and
 * logged. At the end a SUMMARY line of key=value pairs is written, which the tests read. A parse
 * error or an I/O failure ends the run with exit code 1.
 */
using CanCommon;

namespace CanMaster;

/// <summary>
/// The sending end: puts one CAN frame on the bus as fast as the bus takes it for the run's
/// duration and reports the rate it reached.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        BenchmarkOptions opts;
        try
        {
            opts = BenchmarkOptions.Parse(args, "can_com3", "Master");
        }
        catch (Exception e) when (e is ArgumentException or FormatException)
        {
            Console.Error.WriteLine($"error: {e.Message}");
            return 1;
        }
        // A null result comes from --help, which ends the run with exit code 0.
        if (opts is null) return 0;

        // The logger is created outside the try, so a failure in configuring or opening the
        // interface still reaches the run's log file.
        using var log = new RunLogger(RunLogger.BuildPath(opts.ResultsDir, "Master", opts.Interface, opts.Bitrate));
        log.Line($"log: {log.Path}");
        try
        {
            if (opts.Configure) InterfaceConfigurator.SetBitrate(opts.Interface, opts.Bitrate);
            int dlc = opts.Dlc;
            log.Line($"interface : {opts.Interface}");
            log.Line($"bitrate   : {opts.BitrateLabel}");
            log.Line($"duration  : {opts.DurationSeconds} s");
            log.Line($"CAN ID    : 0x{opts.CanId:X3}");
            log.Line($"DLC       : {dlc}");
            log.Line($"payload   : {opts.PayloadHex}");
            log.Line($"batch     : {opts.TxBatch}");
            // An 8-byte standard frame takes 111 bits without stuffing and 135 at worst. At 500
            // kbit/s, integer division gives 500000 / 111 = 4504 and 500000 / 135 = 3703 frames/s.
            log.Line($"ceiling   : {opts.Bitrate / CanFrame.BusBitsNominal(dlc, false)} frames/s (no stuffing) " +
                     $"down to {opts.Bitrate / CanFrame.BusBitsWorstCase(dlc, false)} frames/s (worst-case stuffing)");

            var frame = CanFrame.BuildStandard(opts.CanId, dlc, opts.PayloadFill);
            using var channel = new SocketCanChannel(opts.Interface);
            channel.Open();
            // Batches of one go through write() instead, as the help promises.
            using var batch = opts.TxBatch > 1 ? channel.CreateTxBatch(frame, opts.TxBatch) : null;

            // SCHED_FIFO is per-thread, so it is asked for on the thread that runs the loop below.
            if (opts.Realtime)
            {
                string? why = RealtimeScheduler.TryEngage(opts.RtPriority);
                log.Line(why is null ? $"SCHED_FIFO engaged (priority {opts.RtPriority})" : $"SCHED_FIFO not engaged: {why}");
            }

            var stats = new Statistics();
            // Only the errno of the latest failed send is kept; zero means no send failed and
            // leaves last_errno out of the summary.
            int lastErrno = 0;
            int nextReport = 1;
            stats.Start();
            // Elapsed time is checked before each send, so the last send or batch can start just
            // under the duration and finish after it.
            while (stats.ElapsedSeconds < opts.DurationSeconds)
            {
                if (batch is not null)
                {
                    int sent = batch.Send();
                    // A negative count marks a failed batch and adds a single error, not one per
                    // frame in the batch.
                    if (sent >= 0) stats.AddFrames(sent, dlc);
                    else { stats.AddError(); lastErrno = batch.LastErrno; }
                }
                else if (channel.Send(frame)) stats.AddFrame(dlc);
                else { stats.AddError(); lastErrno = channel.LastErrno; }

                // nextReport grows by one per report, so if a send blocks past several seconds,
                // the missed reports follow on later passes, one per pass.
                if (stats.ElapsedSeconds >= nextReport)
                {
                    nextReport++;
                    var now = stats.Take();
                    string progress = $"{now.Seconds,5:F0} s  frames {now.Frames}  {now.FramesPerSecond:F0} frames/s  " +
                                      $"{now.PayloadMbps:F3} Mbit/s payload  errors {now.Errors}";
                    // The carriage return overwrites one console line each second; the WriteLine
                    // after the loop ends that line so the summary starts on its own.
                    Console.Write($"\r{progress}");
                    log.FileOnly(progress);
                }
            }
            stats.Stop();
            Console.WriteLine();

            var end = stats.Take();
            var summary = new Dictionary<string, string>
            {
                ["frames"] = end.Frames.ToString(),
                ["fps"] = end.FramesPerSecond.ToString("F1"),
                ["payload_mbps"] = end.PayloadMbps.ToString("F4"),
                ["errors"] = end.Errors.ToString(),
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
