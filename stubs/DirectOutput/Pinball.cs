/*
 * Stand-in for the DirectOutput framework's Pinball object and its alarms. Setup loads the cabinet
 * named by the global config; Init starts DOF's own thread, which runs the due alarms, then
 * Cabinet.Update, then sleeps until the next alarm is due or MainThreadSignal wakes it. ReceiveData
 * stands in for the table's effects and only writes each event to standard error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

namespace DirectOutput {
    public class Pinball {
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private Thread thread;
        private volatile bool finishing;
        public Cab.Cabinet Cabinet { get; private set; }
        public AlarmHandler Alarms { get; } = new AlarmHandler();
        public global::DirectOutput.Table.Table Table { get; set; }

        /// <summary>
        /// CabinetConfigFilePattern names the cabinet config, relative to the global config's folder.
        /// </summary>
        public void Setup(string globalConfigFilename, string tableFilename, string romName) {
            XmlDocument global = new XmlDocument();
            global.Load(globalConfigFilename);
            XmlNode pattern = global.DocumentElement.SelectSingleNode("CabinetConfigFilePattern");
            if (pattern == null) throw new InvalidOperationException("The global config names no CabinetConfigFilePattern.");
            Cabinet = Cab.Cabinet.GetCabinetFromConfigXmlFile(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(globalConfigFilename)), pattern.InnerText.Trim()));
        }
        public void Init() {
            thread = new Thread(Run) { IsBackground = true, Name = "DOF main thread" };
            thread.Start();
        }
        public void MainThreadSignal() { wake.Set(); }
        private void Run() {
            while (!finishing) {
                Alarms.Execute();
                Cabinet.Update();
                wake.WaitOne(Alarms.MillisecondsToNext());
            }
        }
        public void ReceiveData(char type, int number, int value) { Console.Error.WriteLine("DOF\t" + type + number + "=" + value); }
        /// <summary>
        /// Stops DOF's thread, then sets every output of every controller to 0.
        /// </summary>
        public void Finish() {
            finishing = true;
            wake.Set();
            if (thread != null) thread.Join();
            if (Cabinet != null) foreach (Cab.Out.OutputController controller in Cabinet.OutputControllers) controller.Reset();
        }
    }

    public class AlarmHandler {
        private sealed class Alarm { public int Interval; public DateTime Due; }
        private readonly object sync = new object();
        private readonly Dictionary<Action, Alarm> alarms = new Dictionary<Action, Alarm>();

        /// <summary>
        /// Registering an Action that is already registered changes its interval.
        /// </summary>
        public void RegisterIntervalAlarm(int intervalMs, Action alarm) {
            lock (sync) alarms[alarm] = new Alarm { Interval = intervalMs, Due = DateTime.UtcNow.AddMilliseconds(intervalMs) };
        }
        public void UnregisterIntervalAlarm(Action alarm) { lock (sync) alarms.Remove(alarm); }
        /// <summary>
        /// Runs the alarms due now. One may register or unregister alarms while it runs; an alarm
        /// unregistered before its turn is skipped, and an exception is written to standard error.
        /// </summary>
        internal void Execute() {
            DateTime now = DateTime.UtcNow;
            Action[] due;
            lock (sync) due = alarms.Where(alarm => alarm.Value.Due <= now).Select(alarm => alarm.Key).ToArray();
            foreach (Action action in due) {
                lock (sync) {
                    Alarm alarm;
                    if (!alarms.TryGetValue(action, out alarm)) continue;
                    alarm.Due = now.AddMilliseconds(alarm.Interval);
                }
                try { action(); } catch (Exception error) { Console.Error.WriteLine("DOF alarm failed: " + error.Message); }
            }
        }
        /// <summary>
        /// Time until the next alarm is due, or Timeout.Infinite when none is registered.
        /// </summary>
        internal int MillisecondsToNext() {
            lock (sync) {
                if (alarms.Count == 0) return Timeout.Infinite;
                double wait = (alarms.Values.Min(alarm => alarm.Due) - DateTime.UtcNow).TotalMilliseconds;
                return Math.Max(0, (int)Math.Ceiling(wait));
            }
        }
    }
}
