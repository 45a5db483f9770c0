using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// The built DofHelper.exe under mono, started as the README says. Standard output carries the
/// protocol; standard error the stand-ins' DOF and OUT lines, whose OUT values for LedController
/// are kept in Leds.
/// </summary>
internal sealed class Helper : IDisposable {
    internal static readonly string Root = FindRoot();
    private static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)));
    internal static readonly string Dll = Path.Combine(Root, "stubs", "DirectOutput", "bin", Configuration, "net48", "DirectOutput.dll");
    internal static string Sample(string name) { return Path.Combine(Root, "stubs", "DirectOutput", name); }
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);

    private readonly Process process;
    private readonly BlockingCollection<string> output = new BlockingCollection<string>(), errors = new BlockingCollection<string>();
    internal readonly Dictionary<int, int> Leds = new Dictionary<int, int>();

    internal Helper() : this(Dll, Sample("GlobalConfig.xml"), Sample("Table.xml")) { }
    internal Helper(params string[] args) {
        ProcessStartInfo start = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(Root, "src", "bin", Configuration, "net48", "DofHelper.exe"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        process = new Process { StartInfo = start };
        process.OutputDataReceived += (sender, e) => { if (e.Data == null) output.CompleteAdding(); else output.Add(e.Data); };
        process.ErrorDataReceived += (sender, e) => { if (e.Data == null) errors.CompleteAdding(); else errors.Add(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }
    private static string FindRoot() {
        DirectoryInfo folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "src", "DofHelper.csproj"))) folder = folder.Parent;
        return folder.FullName;
    }

    internal void Send(params string[] lines) { foreach (string line in lines) process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }
    internal void CloseInput() { process.StandardInput.Close(); }
    internal Helper Ready() { Line("READY"); return this; }

    /// <summary>
    /// The next protocol line that starts with prefix and holds text; earlier lines are skipped.
    /// </summary>
    internal string Line(string prefix, string text = "") {
        string line;
        for (DateTime end = DateTime.UtcNow + Limit; output.TryTake(out line, Remaining(end));) if (line.StartsWith(prefix) && line.Contains(text)) return line;
        throw new Xunit.Sdk.XunitException("No line starting with " + prefix + " and holding " + text);
    }
    /// <summary>
    /// The protocol lines not yet read, once the helper has exited.
    /// </summary>
    internal List<string> Rest() { Exit(); return output.ToList(); }
    internal int Exit() { Assert.True(process.WaitForExit(15000), "the helper did not exit"); process.WaitForExit(); return process.ExitCode; }

    /// <summary>
    /// Reads standard error until every expected line has come, in any order.
    /// </summary>
    internal void Error(params string[] expected) {
        HashSet<string> missing = new HashSet<string>(expected);
        if (!Wait(line => missing.Remove(line) && missing.Count == 0)) throw new Xunit.Sdk.XunitException("No error lines " + string.Join(", ", missing));
    }
    /// <summary>
    /// The standard error lines read up to and including last.
    /// </summary>
    internal List<string> ErrorsUntil(string last) {
        List<string> lines = new List<string>();
        if (!Wait(line => { lines.Add(line); return line == last; })) throw new Xunit.Sdk.XunitException("No error line " + last);
        return lines;
    }
    /// <summary>
    /// Reads standard error until the LED outputs satisfy done.
    /// </summary>
    internal void Until(Func<bool> done) { if (!done() && !Wait(line => done())) throw new Xunit.Sdk.XunitException("The LED outputs never reached the expected state"); }
    private bool Wait(Func<string, bool> done) {
        string line;
        for (DateTime end = DateTime.UtcNow + Limit; errors.TryTake(out line, Remaining(end));) {
            if (line.StartsWith("OUT\tLedController\t")) foreach (string pair in line.Split('\t')[2].Split(' ')) { string[] parts = pair.Split('='); Leds[int.Parse(parts[0])] = int.Parse(parts[1]); }
            if (done(line)) return true;
        }
        return false;
    }
    internal bool Dark(int first, int last) { return Enumerable.Range(first, last - first + 1).All(number => Leds.GetValueOrDefault(number) == 0); }
    private static TimeSpan Remaining(DateTime end) { TimeSpan left = end - DateTime.UtcNow; return left > TimeSpan.Zero ? left : TimeSpan.Zero; }

    public void Dispose() { if (!process.HasExited) process.Kill(); process.Dispose(); }
}
