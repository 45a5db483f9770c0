/*
 * Hosts the DirectOutput pinball object in its own process and drives it from line commands on
 * standard input. Main takes a named mutex, checks the three file arguments, loads the
 * DirectOutput assembly by reflection, sets up the pinball with the global and table
 * configuration, then prints READY and reads commands until STOP or end of input. The command
 * loop, the 50 ms watchdog timer and the final shutdown all run under Gate, so Active, Pulses,
 * pattern and frames are touched by one thread at a time. Stop tears down frame output, the matrix
 * pattern, lit outputs and then the pinball, in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml;

internal static class Program {
    /// <summary>
    /// Lock shared by the command loop, the watchdog and the finally block; Set, Clear and Stop
    /// rely on the caller holding it.
    /// </summary>
    private static readonly object Gate = new object();
    /// <summary>
    /// Output numbers last set to a non-zero value, so Clear knows which ones to switch off.
    /// </summary>
    private static readonly HashSet<int> Active = new HashSet<int>();
    /// <summary>
    /// Output number mapped to the UTC time after which the watchdog sets it back to 0.
    /// </summary>
    private static readonly Dictionary<int, DateTime> Pulses = new Dictionary<int, DateTime>();
    private static object pinball;
    private static MethodInfo receive;
    /// <summary>
    /// Once true, Stop does nothing more and watchdog ticks return at once.
    /// </summary>
    private static bool stopped;
    private static DateTime heartbeat = DateTime.UtcNow;
    private static MatrixPattern pattern;
    private static FrameOutput frames;

    /// <summary>
    /// Sends an 'L' event through ReceiveData, then records the output as lit or dark; a value of 0
    /// removes it from Active and any other value adds it.
    /// </summary>
    private static void Set(int number, int value) {
        receive.Invoke(pinball, new object[] { 'L', number, value });
        if (value == 0) Active.Remove(number); else Active.Add(number);
    }

    private static void Clear() {
        // Iterates a copy because Set removes entries from Active during the loop.
        foreach (int number in new List<int>(Active)) Set(number, 0);
        Pulses.Clear();
    }

    /// <summary>
    /// The nested finally blocks make each later teardown step run even when an earlier one throws,
    /// and Finish is always attempted last once a pinball exists; the first exception still
    /// propagates afterwards.
    /// </summary>
    private static void Stop() {
        if (stopped) return;
        stopped = true;
        try {
            if (frames != null) frames.Stop();
        } finally {
            try {
                if (pattern != null) pattern.Stop();
            } finally {
                try {
                    // With no ReceiveData handle no output can have been set, so there is nothing
                    // to clear.
                    if (receive != null) Clear();
                } finally { if (pinball != null) pinball.GetType().GetMethod("Finish").Invoke(pinball, null); }
            }
        }
    }

    public static int Main(string[] args) {
        Mutex mutex = new Mutex(false, @"Local\RetroPinJuke.DOF");
        bool owned = false;
        Timer watchdog = null;
        try {
            // Waits up to 3 seconds; a mutex abandoned by a helper that exited while holding it
            // counts as acquired.
            try { owned = mutex.WaitOne(3000); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned) throw new InvalidOperationException("Another RetroPinJuke DOF helper is still releasing the controller.");
            if (args.Length != 3) throw new ArgumentException("DOF DLL, global XML and table XML are required.");
            foreach (string path in args) if (!File.Exists(path)) throw new FileNotFoundException("DOF file not found", path);
            // Paths are made absolute before the working directory changes below, so relative
            // arguments keep their meaning.
            for (int i = 0; i < args.Length; i++) args[i] = Path.GetFullPath(args[i]);
            // Reads the whole global XML with DTDs prohibited and no resolver, failing on
            // malformed files or a root other than GlobalConfig.
            using (XmlReader xml = XmlReader.Create(args[1], new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) { xml.MoveToContent(); if (xml.LocalName != "GlobalConfig") throw new ArgumentException("Selected global XML must have a GlobalConfig root."); while (xml.Read()) { } }

            string dll = args[0];
            // Dependencies of the DirectOutput assembly are resolved from the DLL's own folder;
            // anything not found there falls back to normal resolution.
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs e) {
                string candidate = Path.Combine(Path.GetDirectoryName(dll), new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            };
            Directory.SetCurrentDirectory(Path.GetDirectoryName(dll));
            Assembly assembly = Assembly.LoadFrom(dll);
            Type pinballType = assembly.GetType("DirectOutput.Pinball", true);
            pinball = Activator.CreateInstance(pinballType);
            receive = pinballType.GetMethod("ReceiveData", new[] { typeof(char), typeof(int), typeof(int) });
            pinballType.GetMethod("Setup").Invoke(pinball, new object[] { args[1], "", "" });
            Type tableType = pinballType.Assembly.GetType("DirectOutput.Table.Table", true);
            MethodInfo tableLoad = tableType.GetMethod("GetTableFromConfigXmlFile", new[] { typeof(string) });
            object table = tableLoad.Invoke(null, new object[] { args[2] });
            // The table loaded from the table XML gets its filename set and is attached to the
            // pinball before Init.
            tableType.GetProperty("TableConfigurationFilename").SetValue(table, args[2], null);
            pinballType.GetProperty("Table").SetValue(pinball, table, null);
            pinballType.GetMethod("Init").Invoke(pinball, null);
            // Restarts the heartbeat after loading so setup time does not count against the
            // 5-second window.
            heartbeat = DateTime.UtcNow;
            // Every 50 ms: more than 5 seconds without PING stops everything and exits with code
            // 0; otherwise expired pulses are switched off. Any exception stops and exits with
            // code 1. Example: PULSE at t=0 expires at t=500 ms and goes dark on the first tick
            // after, about 500–550 ms.
            watchdog = new Timer(delegate {
                lock (Gate) {
                    if (stopped) return;
                    try {
                        if ((DateTime.UtcNow - heartbeat).TotalSeconds > 5) { Stop(); Environment.Exit(0); }
                        foreach (int number in new List<int>(Pulses.Keys)) if (Pulses[number] <= DateTime.UtcNow) { Set(number, 0); Pulses.Remove(number); }
                    } catch { try { Stop(); } finally { Environment.Exit(1); } }
                }
            }, null, 50, 50);
            // The discovery report is written once before READY; DISCOVER repeats it on request.
            Discovery.Write(pinball, args[1]);
            Console.WriteLine("READY");
            string line;
            while ((line = Console.ReadLine()) != null) {
                // Any exception thrown here ends the helper: the outer catch prints one ERROR line
                // and the finally block shuts down.
                lock (Gate) {
                    if (line == "STOP") break;
                    if (line == "PING") { heartbeat = DateTime.UtcNow; continue; }
                    if (line == "CLEAR") { Clear(); continue; }
                    if (line == "DISCOVER") { Discovery.Write(pinball, args[1]); continue; }
                    // Frame output is created on the first FRAME line and reused for later ones.
                    if (line.StartsWith("FRAME")) { if (frames == null) frames = new FrameOutput(pinball); frames.Handle(line); continue; }
                    string[] fields = line.Split('\t');
                    if (fields.Length == 2 && fields[0] == "MATRIX-POC") {
                        if (pattern != null) throw new InvalidOperationException("Matrix proof of concept already started.");
                        pattern = new MatrixPattern(pinball, fields[1]);
                        pattern.Start();
                        continue;
                    }
                    if (line == "MATRIX-STOP") {
                        if (pattern != null) { pattern.Stop(); pattern = null; }
                        continue;
                    }
                    int number, value;
                    // Accepted form is command, number and value separated by tabs, number 1..9999
                    // and value 0..255; for example PULSE, 12, 255 lights output 12 at 255 and
                    // schedules it dark 500 ms later.
                    if (fields.Length != 3 || !int.TryParse(fields[1], out number) || !int.TryParse(fields[2], out value) || number < 1 || number > 9999 || value < 0 || value > 255) throw new ArgumentException("Invalid DOF command.");
                    if (fields[0] != "SET" && fields[0] != "PULSE") throw new ArgumentException("Unknown DOF command.");
                    Set(number, value);
                    if (fields[0] == "PULSE") Pulses[number] = DateTime.UtcNow.AddMilliseconds(500); else Pulses.Remove(number);
                }
            }
            return 0;
        } catch (Exception error) { Console.WriteLine("ERROR\t" + (error.InnerException ?? error).Message.Replace('\r', ' ').Replace('\n', ' ')); return 1; }
        finally {
            // Disposing the timer first stops new ticks from starting; a tick already running is
            // serialised with shutdown by Gate.
            if (watchdog != null) watchdog.Dispose();
            // The mutex remains owned until every output has been cleared.
            try { lock (Gate) Stop(); } finally { if (owned) mutex.ReleaseMutex(); mutex.Dispose(); }
        }
    }
}
