namespace CanCommon;

/// <summary>
/// Command-line options shared by both benchmark programs. Defaults match the
/// spec: both ends must use the same bitrate (500,000 and 1,000,000 bit/s).
/// </summary>
public sealed class BenchmarkOptions
{
    public string Interface { get; set; } = "";
    public int Bitrate { get; set; } = 500_000;

    public int DurationSeconds { get; set; } = 60;

    public string ResultsDir { get; set; } = "results";

    /// <summary>
    /// When true, set the interface bitrate via `ip link` before opening it.
    /// Needs root / CAP_NET_ADMIN. Off by default — the device is normally
    /// configured once by hand.
    /// </summary>
    public bool Configure { get; set; }

    /// <summary>
    /// CAN ID used by the master to address the slave and by the slave to
    /// address the master.
    /// </summary>
    public uint CanId { get; set; } = 0x123;

    /// <summary>Classic CAN data-length code (0–8).</summary>
    public int Dlc { get; set; } = 8;

    /// <summary>Payload fill byte. 0xAA gives a stuffed-bit-free payload.</summary>
    public byte PayloadFill { get; set; } = 0xAA;

    /// <summary>
    /// Frames per sendmmsg(2) syscall on the master's TX path. Batching
    /// amortizes the per-syscall cost; the kernel still queues and transmits
    /// each frame individually.
    /// </summary>
    public int TxBatch { get; set; } = 64;

    /// <summary>
    /// Try to switch to SCHED_FIFO real-time scheduling before the benchmark
    /// loop starts. On by default. Needs CAP_SYS_NICE (sudo works). Pass
    /// `--no-rt` to skip the attempt.
    /// </summary>
    public bool Realtime { get; set; } = true;

    /// <summary>SCHED_FIFO priority requested (1..99).</summary>
    public int RtPriority { get; set; } = 80;

    /// <summary>
    /// Human label for the selected bit rate, used in logs.
    /// </summary>
    public string BitrateLabel => Bitrate >= 1_000_000 ? $"{Bitrate / 1_000_000.0:0.###} Mbps" : $"{Bitrate / 1_000} kbps";

    /// <summary>
    /// Repeats the fill byte Dlc times, e.g. Dlc 3 with 0xAA gives "AA AA AA"; Dlc 0 gives an empty
    /// string.
    /// </summary>
    public string PayloadHex => string.Join(' ', Enumerable.Repeat(PayloadFill.ToString("X2"), Dlc));

    /// <summary>
    /// Parse `args`. Throws on unknown options / missing values, prints
    /// help and returns null for `--help`. `role` is "Master" or "Slave".
    ///
    /// Options:
    ///
    /// - `--interface,   -i NAME`    SocketCAN interface (default `defaultInterface`)
    /// - `--bitrate,     -b N`       bit/s; 500000 / 1000000, anything else warns
    /// - `--duration,    -d SECS`    benchmark length (default 60)
    /// - `--results      DIR`        where the .log goes (default `results`)
    /// - `--configure`               set bitrate via `ip link` first (needs root)
    /// - `--batch        N`          master's sendmmsg(2) batch size (default 64)
    /// - `--rt-prio      N`          SCHED_FIFO priority to request (default 80)
    /// - `--no-rt`                   do not attempt real-time scheduling
    /// - `--help,        -h`         this help
    /// </summary>
    public static BenchmarkOptions Parse(string[] args, string defaultInterface, string role)
    {
        // Interface starts at the caller's default, so a run without `-i` still has a device name;
        // every other field keeps its property default unless an option overrides it.
        var opts = new BenchmarkOptions { Interface = defaultInterface };
        int i = 0;

        // Pulls the value following the current option out of `args`.
        string Next(string name)
        {
            // A flag given as the last argument has no value to read, so it is rejected here
            // instead of reading past the end of `args`.
            if (i + 1 >= args.Length) throw new ArgumentException($"{name} requires a value");
            // Pre-increment moves the loop index past the value, so the loop's own `i++` lands on
            // the next option instead of treating the value as an option.
            return args[++i];
        }

        for (; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--interface" or "-i":
                    opts.Interface = Next(args[i]);
                    break;
                case "-b" or "--bitrate":
                    // int.Parse throws FormatException on non-numeric text, so a bad number aborts
                    // parsing just like an unknown option.
                    opts.Bitrate = int.Parse(Next(args[i]));
                    break;
                case "-d" or "--duration":
                    opts.DurationSeconds = int.Parse(Next(args[i]));
                    break;
                case "--results":
                    opts.ResultsDir = Next(args[i]);
                    break;
                case "--configure":
                    opts.Configure = true;
                    break;
                case "--batch":
                    // Clamped to at least 1 because CanTxBatch rejects a count below 1; `--batch
                    // 0` or a negative value becomes single-frame batches.
                    opts.TxBatch = Math.Max(1, int.Parse(Next(args[i])));
                    break;
                case "--rt-prio":
                    opts.RtPriority = int.Parse(Next(args[i]));
                    break;
                case "--no-rt":
                    opts.Realtime = false;
                    break;
                case "-h" or "--help":
                    PrintHelp(role);
                    // Help returns null despite the non-nullable return type, so callers must
                    // check for null and exit before using the options.
                    return null!;
                default:
                    throw new ArgumentException($"Unknown argument: {args[i]}");
            }
        }

        // An off-spec bitrate only warns and is still returned; the run goes ahead with it.
        if (opts.Bitrate != 500_000 && opts.Bitrate != 1_000_000)
        {
            Console.Error.WriteLine(
                $"[warn] bitrate {opts.Bitrate} is outside the spec's {{500000, 1000000}}.");
        }

        return opts;
    }

    private static void PrintHelp(string role)
    {
        // Picks the example interface shown in help; any role other than "Master" gets the slave's
        // example.
        var iface = role == "Master" ? "can_com3" : "can_com4";
        Console.WriteLine($"""
Can{role} — CAN max-bandwidth benchmark ({role.ToLower()})

  --interface, -i  NAME    SocketCAN interface (e.g. can_com3)
  --bitrate,   -b  N       500000 or 1000000  (default 500000)
  --duration,  -d  SECS    benchmark length    (default 60)
  --results        DIR     log output dir       (default results)
  --configure              set interface bitrate via `ip link` first (needs sudo)
  --batch          N       frames per sendmmsg syscall (master, default 64; 1 = write() each)
  --rt-prio        N       SCHED_FIFO priority to request (default 80)
  --no-rt                  do not attempt real-time scheduling
  --help,      -h          this help

Example:
  Can{role} --interface {iface} --bitrate 500000 --duration 60
""");
    }
}
