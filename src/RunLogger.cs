namespace CanCommon;

/// <summary>
/// Mirrors console output to results/can_&lt;role&gt;_&lt;iface&gt;_&lt;bitrate&gt;_&lt;timestamp&gt;.log
/// as-it-goes, so a run leaves a record even if the terminal scrolls off.
///
/// `can_Master_can_com3_500k_20260720-193703.log` is greppable per field of interest
/// (direction/interface/bitrate); the timestamp keeps repeat runs of
/// the same config from clobbering each other.
/// </summary>
public sealed class RunLogger : IDisposable
{
    private readonly StreamWriter _file;

    public string Path { get; }

    public RunLogger(string path)
    {
        Path = path;
        // GetFullPath makes a bare filename resolve to the current directory, so GetDirectoryName
        // never returns null here.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        // append: false truncates any file already at that path. AutoFlush puts each line on disk
        // right away, so the log survives an abrupt exit.
        _file = new StreamWriter(path, append: false) { AutoFlush = true };
    }

    /// <summary>Write to the console and the log file.</summary>
    public void Line(string text = "")
    {
        Console.WriteLine(text);
        _file.WriteLine(text);
    }

    /// <summary>Write to the log file only (keeps the console a live progress view).</summary>
    public void FileOnly(string text) => _file.WriteLine(text);

    public void Summary(IReadOnlyDictionary<string, string> kv)
    {
        var sb = new System.Text.StringBuilder("SUMMARY");
        foreach (var (key, value) in kv)
            sb.Append(' ').Append(key).Append('=').Append(value);
        Line(sb.ToString());
    }

    public void Dispose() => _file.Dispose();

    /// <summary>
    /// `can_&lt;role&gt;_&lt;iface&gt;_&lt;bitrate&gt;_&lt;timestamp&gt;.log`: e.g.
    /// `can_Master_can_com3_500k_20260720-193703.log` for Master,
    /// `can_Slave_can_com4_1m_…` for Slave.
    /// </summary>
    public static string BuildPath(string dir, string role, string iface, int bitrate)
    {
        // Labels other bitrates in whole kbit/s, e.g. 250000 gives "250k"; the remainder is
        // truncated.
        string rateLabel = bitrate == 500_000 ? "500k" : bitrate == 1_000_000 ? "1m" : $"{bitrate / 1000}k";
        // The stamp has one-second resolution, so two runs of the same config started within the
        // same second write to the same path.
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");

        return System.IO.Path.Combine(dir, $"can_{role}_{iface}_{rateLabel}_{stamp}.log");
    }
}
