using System.Diagnostics;

namespace CanCommon;

/// <summary>
/// Thread-safe tally of what one benchmark end moved over the bus.
///
/// Counters are Interlocked. The elapsed clock is NOT synchronised —
/// Start/Stop/Take must all be called from the same thread.
/// </summary>
public sealed class Statistics
{
    private long _frames;
    private long _payloadBytes;
    private long _errors;
    private long _validFrames;
    private long _invalidFrames;
    private readonly Stopwatch _sw = new();

    public void Start() => _sw.Restart();
    public void Stop() => _sw.Stop();

    public double ElapsedSeconds => _sw.Elapsed.TotalSeconds;

    public void AddFrame(int payloadBytes)
    {
        // The two adds are separate atomic operations, so a concurrent Take can see the frame
        // counted before its bytes.
        Interlocked.Increment(ref _frames);
        Interlocked.Add(ref _payloadBytes, payloadBytes);
    }

    /// <summary>Bulk variant of <see cref="AddFrame"/> for batched TX paths (one Interlocked round-trip instead of `count`).</summary>
    public void AddFrames(int count, int payloadBytes)
    {
        Interlocked.Add(ref _frames, count);
        // The product is widened to long so that large batches of payload cannot overflow int.
        Interlocked.Add(ref _payloadBytes, (long)count * payloadBytes);
    }

    /// <summary>
    /// Validator verdict = a valid CAN frame: correct ID and data against the
    /// agreed pattern.
    /// </summary>
    public void AddValid(int payloadBytes)
    {
        Interlocked.Increment(ref _frames);
        Interlocked.Increment(ref _validFrames);
        Interlocked.Add(ref _payloadBytes, payloadBytes);
    }

    /// <summary>Validator verdict = an invalid CAN frame (wrong ID and/or data pattern).</summary>
    public void AddInvalid()
    {
        // An invalid frame counts toward Frames but adds no payload bytes, so PayloadBytes
        // reflects only accepted data.
        Interlocked.Increment(ref _frames);
        Interlocked.Increment(ref _invalidFrames);
    }

    public void AddError() => Interlocked.Increment(ref _errors);

    /// <summary>
    /// Everything the benchmarks report derives from one snapshot.
    /// </summary>
    /// <param name="Frames">Frames transmitted/received</param>
    /// <param name="PayloadBytes">Payload bytes</param>
    /// <param name="ValidFrames">Frames the validator accepted</param>
    /// <param name="InvalidFrames">Frames the validator rejected</param>
    /// <param name="Errors">Errors counted</param>
    /// <param name="Seconds">Elapsed seconds</param>
    public readonly record struct Snapshot(long Frames, long PayloadBytes, long ValidFrames, long InvalidFrames, long Errors, double Seconds)
    {
        /// <summary>
        /// Zero elapsed time (never started or read instantly) yields 0 rather than infinity or
        /// NaN.
        /// </summary>
        public double FramesPerSecond => Seconds > 0 ? Frames / Seconds : 0;
        public double PayloadBytesPerSecond => Seconds > 0 ? PayloadBytes / Seconds : 0;
        /// <summary>
        /// Decimal megabits, e.g. 62,500 payload bytes/s gives 0.5 Mbps. Only payload counts, so
        /// bus overhead is excluded.
        /// </summary>
        public double PayloadMbps => PayloadBytesPerSecond * 8.0 / 1_000_000.0;
    }

    /// <summary>
    /// Read every counter and the elapsed clock into one snapshot. The counter
    /// reads are not mutually atomic (a frame may land between two of them).
    /// </summary>
    public Snapshot Take() => new(
        Volatile.Read(in _frames),
        Volatile.Read(in _payloadBytes),
        Volatile.Read(in _validFrames),
        Volatile.Read(in _invalidFrames),
        Volatile.Read(in _errors),
        _sw.Elapsed.TotalSeconds);
}
