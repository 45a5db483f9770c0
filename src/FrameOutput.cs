/*
 * Takes tab-separated frame commands, checks them, and paints the RGB payloads onto reserved LED
 * toys through reflection into DirectOutput. Handle parses each line. Start reserves a toy after
 * checking its size and that no other strip on the same controller shares its LED range. Incoming
 * frames are parked as Pending in a shared Output record under sync, and an interval alarm runs
 * Tick. Tick takes the top layer, copies due payloads into cached color objects, and reports
 * status. Stop, a timeout or any error marks the record as Stopping, and the next Tick blanks the
 * layer, restores brightness and releases the record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;

internal sealed class FrameOutput
{
    /// <summary>
    /// The highest int value, used as the key of the layer this class takes on each toy, so that
    /// the layer sorts above any other.
    /// </summary>
    private const int LayerNumber = int.MaxValue;
    /// <summary>
    /// The pinball, cabinet and alarm objects are reached only by reflection, so every call made on
    /// them is late-bound.
    /// </summary>
    private readonly object pinball;
    private readonly object cabinet;
    private readonly object alarms;
    private readonly Action tick;
    private readonly MethodInfo register;
    private readonly MethodInfo unregister;
    private readonly MethodInfo signal;
    private readonly MethodInfo update;
    private readonly Action<object, int> red;
    private readonly Action<object, int> green;
    private readonly Action<object, int> blue;
    private readonly Action<object, int> alpha;
    /// <summary>
    /// Guards the outputs dictionary and the Output fields that Handle and Tick both touch.
    /// </summary>
    private readonly object sync = new object();
    private readonly Dictionary<string, Output> outputs = new Dictionary<string, Output>();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Set while no output is reserved. Stop waits on it to learn that every toy has been cleared.
    /// </summary>
    private readonly ManualResetEvent empty = new ManualResetEvent(true);
    /// <summary>
    /// The current alarm period in ms, where 0 means no alarm is registered. Schedule compares
    /// against it so the alarm is only re-registered when the period changes.
    /// </summary>
    private int interval;
    private bool closing;
    private bool preciseTimer;
    [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint period);
    [DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint period);
    /// <summary>
    /// A late-bound property read. A missing property fails here with an exception instead of
    /// returning null.
    /// </summary>
    private static object Get(object target, string name) { return target.GetType().GetProperty(name).GetValue(target, null); }
    // Generated once per output color type. Invoke repeats no member or parameter reflection
    // while every rendered LED is being copied.
    private static Action<object, int> Setter(Type type, string name)
    {
        ParameterExpression target = Expression.Parameter(typeof(object), "target");
        ParameterExpression value = Expression.Parameter(typeof(int), "value");
        // Casts the untyped target to the color type and calls its property setter, so the
        // compiled delegate takes any boxed color object.
        MethodCallExpression call = Expression.Call(Expression.Convert(target, type), type.GetProperty(name).GetSetMethod(), value);
        return Expression.Lambda<Action<object, int>>(call, target, value).Compile();
    }
    public FrameOutput(object pinball)
    {
        this.pinball = pinball;
        cabinet = Get(pinball, "Cabinet");
        alarms = Get(pinball, "Alarms");
        // The delegate is created once, so register and unregister are always given the same
        // Action instance.
        tick = Tick;
        register = alarms.GetType().GetMethod("RegisterIntervalAlarm", new[] { typeof(int), typeof(Action) });
        unregister = alarms.GetType().GetMethod("UnregisterIntervalAlarm", new[] { typeof(Action) });
        signal = pinball.GetType().GetMethod("MainThreadSignal", Type.EmptyTypes);
        update = cabinet.GetType().GetMethod("Update", Type.EmptyTypes);
        Type color = pinball.GetType().Assembly.GetType("DirectOutput.General.Color.RGBAColor", true);
        red = Setter(color, "Red"); green = Setter(color, "Green");
        blue = Setter(color, "Blue"); alpha = Setter(color, "Alpha");
    }
    /// <summary>
    /// The id arrives as Base64 text. The strict UTF-8 decoder throws on invalid byte sequences, so
    /// an undecodable id is reported as an error.
    /// </summary>
    private static string DecodeId(string text)
    {
        if (text.Length > 4096) throw new ArgumentException("Device id is too long.");
        string id = new System.Text.UTF8Encoding(false, true).GetString(Convert.FromBase64String(text));
        if (id.Length == 0 || id.Length > 1024) throw new ArgumentException("Invalid device id.");
        return id;
    }
    public void Handle(string line)
    {
        // Both values keep their defaults until parsing reaches them, so the catch block can tell
        // how far the line got. A session of 0 means no session was parsed.
        string id = "";
        long session = 0;
        try
        {
            if (line.Length > 270000) throw new ArgumentException("Frame message exceeds the size limit.");
            string[] fields = line.Split('\t');
            // Field 0 is the command, field 1 must be protocol version "1", and field 2 is the
            // Base64 device id.
            if (fields.Length < 3 || fields[1] != "1") throw new ArgumentException("Unsupported frame protocol version.");
            id = DecodeId(fields[2]);
            if (fields[0] == "FRAME_START" && (fields.Length == 7 || fields.Length == 8))
            {
                session = long.Parse(fields[6]);
                // The fields are width, height, fps and session, plus an optional mode that
                // defaults to "preview". Only "preview" enforces the component cap of 64. Only
                // "ambient-preview" allows a per-frame brightness flag, and "ambient-override"
                // forces brightness for the whole session.
                string mode = fields.Length == 8 ? fields[7] : "preview";
                if (mode != "preview" && mode != "ambient-preview" && mode != "playback" && mode != "ambient-override") throw new ArgumentException("Invalid frame output mode.");
                Start(id, int.Parse(fields[3]), int.Parse(fields[4]), int.Parse(fields[5]), session, mode == "preview", mode == "ambient-preview", mode == "ambient-override");
            }
            else if (fields[0] == "FRAME_STOP" && fields.Length == 4)
            {
                session = long.Parse(fields[3]);
                // The stop only applies to the current session; a stale stop is ignored. Release
                // itself happens later, on Tick.
                lock (sync) { Output output; if (outputs.TryGetValue(id, out output) && session == output.Session) output.Stopping = true; }
                signal.Invoke(pinball, null);
            }
            else if (fields[0] == "FRAME" && (fields.Length == 9 || fields.Length == 10))
            {
                int width = int.Parse(fields[3]), height = int.Parse(fields[4]);
                long sequence = long.Parse(fields[6]); session = long.Parse(fields[7]);
                lock (sync)
                {
                    Output output;
                    if (!outputs.TryGetValue(id, out output)) throw new ArgumentException("No active frame reservation for this device.");
                    // Frames for an old session, or for one already stopping, are counted as
                    // dropped without raising an error.
                    if (session != output.Session || output.Stopping) { output.Dropped++; return; }
                    if (width != output.Width || height != output.Height || fields[5] != "rgb24" || sequence < 0 || sequence > 9007199254740991) throw new ArgumentException("Invalid frame dimensions, format or sequence.");
                    // A tenth field, the brightness flag "0" or "1", is only allowed in
                    // ambient-preview mode.
                    if (fields.Length == 10 && (!output.AmbientPreview || (fields[9] != "0" && fields[9] != "1"))) throw new ArgumentException("Invalid ambient preview brightness override.");
                    // Each pixel's 3 bytes take 4 Base64 characters. For example, 2×2 pixels need
                    // 16 characters, which decode to 12 bytes. Checking the length first rejects a
                    // bad size before any decoding.
                    if (fields[8].Length != width * height * 4) throw new ArgumentException("Invalid RGB24 payload length.");
                    byte[] payload = Convert.FromBase64String(fields[8]);
                    if (payload.Length != width * height * 3 || (output.LimitedPreview && payload.Any(value => value > 64))) throw new ArgumentException("RGB24 frame exceeds dimensions or the preview component limit of 64.");
                    // Frames that are stale or duplicated by sequence are dropped. A newer frame
                    // replaces an unpainted pending one, which is also counted as dropped, so only
                    // the latest frame is kept.
                    if (sequence <= output.Sequence) { output.Dropped++; return; }
                    if (output.Pending != null) output.Dropped++;
                    output.PendingBrightnessOverride = fields.Length == 10 && fields[9] == "1";
                    output.Pending = payload; output.Sequence = sequence; output.Received = clock.Elapsed.TotalMilliseconds;
                }
            }
            else throw new ArgumentException("Invalid frame command.");
        }
        catch (Exception exception)
        {
            // Any failure that belongs to the current output, or to any output for this id when no
            // session was parsed, marks that output as Stopping. released then reports false
            // because Tick still has to clear it. Without a matching output, nothing is held and
            // released stays true.
            string error = (exception.InnerException ?? exception).Message; bool released = true;
            lock (sync) { Output output; if (outputs.TryGetValue(id, out output) && (session == 0 || session == output.Session)) { output.Error = error; output.Stopping = true; released = false; } }
            Console.WriteLine("FRAME_ERROR\t" + new JavaScriptSerializer().Serialize(new { version = 1, deviceId = id, session = session, error = error, released = released }));
        }
    }
    private void Start(string id, int width, int height, int fps, long session, bool limitedPreview, bool ambientPreview, bool overrideBrightness)
    {
        // The pixel count is capped at 65536 and only 10, 20, 30 or 60 fps are accepted. The
        // product is computed in long so it cannot overflow.
        if (session < 1 || session > 9007199254740991 || width < 1 || height < 1
                || (long)width * height > 65536 || (fps != 10 && fps != 20 && fps != 30 && fps != 60))
            throw new ArgumentException("Invalid output dimensions, session or FPS.");
        // The target is the cabinet toy whose Name equals the decoded id.
        object toy = ((System.Collections.IEnumerable)Get(cabinet, "Toys")).Cast<object>().FirstOrDefault(candidate => (string)Get(candidate, "Name") == id);
        if (toy == null) throw new ArgumentException("Frame target was not found.");
        var data = Discovery.Device(toy, cabinet, pinball.GetType().Assembly);
        if (!(bool)data["supportsPixelFrames"] || (int)data["width"] != width || (int)data["height"] != height)
            throw new ArgumentException("Frame target is not a compatible initialised RGB toy with matching dimensions.");
        long firstLed = (int)data["firstLedNumber"];
        // The toy owns LEDs firstLed to firstLed + width×height − 1. For example, a first LED of
        // 10 on a 4×2 toy gives 10..17.
        long lastLed = firstLed + (long)width * height - 1;
        foreach (object other in (System.Collections.IEnumerable)Get(cabinet, "Toys"))
        {
            // Only other pixel-capable LedStrip toys on the same output controller can collide
            // with this one.
            if (other == toy || other.GetType().FullName != "DirectOutput.Cab.Toys.Hardware.LedStrip" || (string)Get(other, "OutputControllerName") != (string)data["controller"]) continue;
            var otherData = Discovery.Device(other, cabinet, pinball.GetType().Assembly);
            if (!(bool)otherData["supportsPixelFrames"]) continue;
            long otherFirstLed = (int)Get(other, "FirstLedNumber");
            long otherLastLed = otherFirstLed + (long)(int)Get(other, "Width") * (int)Get(other, "Height") - 1;
            // Two inclusive ranges overlap exactly when each one starts at or before the other's
            // end.
            if (firstLed <= otherLastLed && otherFirstLed <= lastLed) throw new ArgumentException("Another LedStrip toy overlaps this device's configured LED range.");
        }
        // The Brightness property is resolved before the reservation, so an unsupported DOF build
        // rejects the start.
        PropertyInfo brightness = overrideBrightness ? GetBrightnessProperty(toy) : null;
        lock (sync)
        {
            // At most eight devices can be held, one session per id, and no new ones once Stop has
            // begun.
            if (closing || outputs.ContainsKey(id) || outputs.Count >= 8) throw new ArgumentException("Output is closing, already reserved, or the eight-device limit was reached.");
            // Received starts at the start time, so the one-second frame timeout also covers a
            // session that never sends a frame.
            outputs.Add(id, new Output { Id = id, Session = session, Toy = toy, Width = width, Height = height, Fps = fps, LimitedPreview = limitedPreview, AmbientPreview = ambientPreview, OverrideBrightness = overrideBrightness, Brightness = brightness, Started = clock.Elapsed.TotalMilliseconds, Received = clock.Elapsed.TotalMilliseconds });
            empty.Reset();
        }
        Schedule(); signal.Invoke(pinball, null);
    }
    private void Schedule()
    {
        int next;
        lock (sync)
        {
            // The tick period is a quarter of the fastest frame interval, with integer division
            // and at least 1 ms. For example, 60 fps gives 1000/60 = 16, then 16/4 = 4 ms, and 10
            // fps gives 25 ms.
            next = outputs.Count == 0 ? 0 : Math.Max(1, 1000 / outputs.Values.Max(output => output.Fps) / 4);
            if (next == interval) return;
            interval = next;
        }
        // timeBeginPeriod returns 0 on success. preciseTimer is only set then, so timeEndPeriod is
        // paired only with a successful begin.
        if (next == 0) { unregister.Invoke(alarms, new object[] { tick }); if (preciseTimer) { timeEndPeriod(1); preciseTimer = false; } }
        else { if (!preciseTimer) preciseTimer = timeBeginPeriod(1) == 0; register.Invoke(alarms, new object[] { next, tick }); }
        // Start and Tick schedule from different threads, so the other call may have changed the
        // period in between and registered before this call; the current period is applied again.
        lock (sync) { if (next == interval) return; interval = -1; }
        Schedule();
    }
    private void Report(Output output, string state)
    {
        Dictionary<string, object> value;
        lock (sync)
        {
            Output active;
            value = new Dictionary<string, object> { { "version", 1 }, { "deviceId", output.Id }, { "session", output.Session }, { "width", output.Width }, { "height", output.Height },
                { "state", state }, { "targetFps", output.Fps }, { "submitted", output.Submitted }, { "dropped", output.Dropped }, { "lastSequence", output.SubmittedSequence }, { "lastSubmittedUtc", output.LastSubmitted }, { "elapsedMs", (long)(clock.Elapsed.TotalMilliseconds - output.Started) }, { "error", output.Error },
                { "released", !(outputs.TryGetValue(output.Id, out active) && active.Session == output.Session) } };
        }
        Console.WriteLine("FRAME_STATUS\t" + new JavaScriptSerializer().Serialize(value));
    }
    private static PropertyInfo GetBrightnessProperty(object toy)
    {
        PropertyInfo property = toy.GetType().GetProperty("Brightness");
        if (property == null || property.PropertyType != typeof(int) || property.GetGetMethod() == null || property.GetSetMethod() == null)
            throw new InvalidOperationException("This version of DOF does not support overriding cabinet brightness for this device.");
        return property;
    }
    private static void SetBrightnessOverride(Output output, bool enabled)
    {
        // OriginalBrightness holds a value exactly while the override is active, so repeated calls
        // with the same state do nothing.
        if (enabled == output.OriginalBrightness.HasValue) return;
        if (enabled)
        {
            if (output.Brightness == null) output.Brightness = GetBrightnessProperty(output.Toy);
            output.OriginalBrightness = (int)output.Brightness.GetValue(output.Toy, null);
            // The toy's brightness is saved, then forced to 100. Disabling writes the saved value
            // back.
            output.Brightness.SetValue(output.Toy, 100, null);
        }
        else
        {
            output.Brightness.SetValue(output.Toy, output.OriginalBrightness.Value, null);
            output.OriginalBrightness = null;
        }
    }
    private void Release(Output output)
    {
        SetBrightnessOverride(output, false);
        if (output.Layer != null)
        {
            // Check first that the layer is still ours: if it has been replaced,
            // the replacement is no longer ours to blank.
            if (OwnsLayer(output))
            {
                // Colors are blanked with alpha kept opaque, and the cabinet is updated before the
                // layer is removed, so the LEDs are actually driven dark.
                foreach (object color in output.Colors) { red.Invoke(color, 0); green.Invoke(color, 0); blue.Invoke(color, 0); alpha.Invoke(color, 255); }
                update.Invoke(cabinet, null);
                output.Layers.GetType().GetMethod("Remove", new[] { typeof(int) }).Invoke(output.Layers, new object[] { LayerNumber });
            }
            else { output.Error = "Owned layer was replaced; the replacement was not modified."; }
            output.Layer = null;
        }
        // Removing the last output sets the empty event that Stop waits for.
        lock (sync) { outputs.Remove(output.Id); if (outputs.Count == 0) empty.Set(); }
        Report(output, output.Error.Length == 0 ? "stopped" : "error");
    }
    private bool OwnsLayer(Output output)
    {
        // The layer is ours only if the toy still has the key and GetLayer returns the very same
        // array object.
        if (!(bool)output.Layers.GetType().GetMethod("ContainsKey").Invoke(output.Layers, new object[] { LayerNumber })) return false;
        var current = output.Toy.GetType().GetMethod("GetLayer").Invoke(output.Toy, new object[] { LayerNumber });
        return ReferenceEquals(current, output.Layer);
    }
    private void Tick()
    {
        // Tick works on a snapshot, so Handle can add or remove outputs during the loop.
        Output[] active; lock (sync) active = outputs.Values.ToArray();
        foreach (Output output in active)
        {
            try
            {
                double now = clock.Elapsed.TotalMilliseconds;
                // More than 1000 ms without a received frame stops the output and records a
                // timeout error.
                lock (sync) if (now - output.Received > 1000 && !output.Stopping) { output.Error = "Frame timeout; output cleared."; output.Stopping = true; }
                if (output.Stopping) { Release(output); continue; }
                if (output.Layer == null)
                {
                    output.Layers = Get(output.Toy, "Layers");
                    // A toy that already has layers is refused, so table effects are never
                    // overwritten.
                    if ((int)Get(output.Layers, "Count") != 0) throw new InvalidOperationException("Toy already has effect layers. Use a dedicated toy with no table effects.");
                    output.Layer = (Array)output.Toy.GetType().GetMethod("GetLayer").Invoke(output.Toy, new object[] { LayerNumber });
                    output.Colors = new object[output.Width * output.Height];
                    // Colors caches the layer's color objects in row-major order: pixel (x, y) is
                    // at index y × width + x, matching the payload's pixel order. Each starts
                    // fully opaque.
                    for (int y = 0; y < output.Height; y++) for (int x = 0; x < output.Width; x++) { var color = output.Layer.GetValue(x, y); output.Colors[y * output.Width + x] = color; alpha.Invoke(color, 255); }
                    Report(output, "active");
                }
                // Every tick confirms the toy still has exactly one layer and that it is ours.
                // Otherwise the output fails and is released.
                if ((int)Get(output.Layers, "Count") != 1 || !OwnsLayer(output)) throw new InvalidOperationException("Another effect acquired the reserved toy.");
                byte[] payload = null; long sequence = -1; bool overrideBrightness = output.OverrideBrightness;
                // Next moves forward in whole intervals past now, so a late tick skips missed
                // slots instead of bursting. For example, at 30 fps (33.3 ms) with Next = 100 and
                // now = 170, floor(70/33.3) + 1 = 3 gives Next = 200.
                lock (sync) if (now >= output.Next && output.Pending != null) { overrideBrightness |= output.PendingBrightnessOverride; payload = output.Pending; output.Pending = null; sequence = output.Sequence; double frameInterval = 1000.0 / output.Fps; output.Next = output.Next == 0 ? now + frameInterval : output.Next + (Math.Floor((now - output.Next) / frameInterval) + 1) * frameInterval; }
                if (payload != null)
                {
                    // A session-wide override or the frame's own flag enables full brightness.
                    // Otherwise a previous override is undone.
                    SetBrightnessOverride(output, overrideBrightness);
                    for (int index = 0; index < output.Colors.Length; index++) { object color = output.Colors[index]; red.Invoke(color, payload[index * 3]); green.Invoke(color, payload[index * 3 + 1]); blue.Invoke(color, payload[index * 3 + 2]); }
                    output.Submitted++; output.SubmittedSequence = sequence; output.LastSubmitted = DateTime.UtcNow.ToString("o");
                }
                // Status is reported at most once a second per output.
                if (now - output.Report >= 1000) { output.Report = now; Report(output, "active"); }
            }
            catch (Exception exception)
            {
                output.Error = (exception.InnerException ?? exception).Message; output.Stopping = true;
                // When Release itself throws, the output stays registered with Stopping set, so
                // later ticks retry the clear. Meanwhile the failure is reported at most once a
                // second.
                try { Release(output); } catch (Exception clearException) { output.Error = "Clear failed: " + (clearException.InnerException ?? clearException).Message; if (clock.Elapsed.TotalMilliseconds - output.Report >= 1000) { output.Report = clock.Elapsed.TotalMilliseconds; Report(output, "error"); } }
            }
        }
        // Rescheduling after each pass drops the alarm and the timer resolution once no outputs
        // remain.
        Schedule();
    }
    public void Stop()
    {
        // Every output is marked Stopping under the lock, and closing blocks new starts. Clearing
        // itself happens on Tick.
        lock (sync) { closing = true; foreach (Output output in outputs.Values) output.Stopping = true; }
        signal.Invoke(pinball, null);
        // Stop waits up to 1500 ms for all outputs to be released. If they are not, it reports
        // that the clear did not finish.
        if (!empty.WaitOne(1500)) Console.WriteLine("FRAME_ERROR\t" + new JavaScriptSerializer().Serialize(new { version = 1, deviceId = "", session = 0, released = false, error = "Frame clear timed out; DOF Finish is required." }));
    }
    private sealed class Output
    {
        /// <summary>
        /// Sequence is the latest accepted frame and SubmittedSequence the latest painted one,
        /// where -1 means none. A Next of 0 means the frame schedule has not started.
        /// </summary>
        public string Id; public object Toy; public object Layers; public Array Layer; public object[] Colors; public PropertyInfo Brightness; public int? OriginalBrightness; public int Width, Height, Fps; public bool Stopping, LimitedPreview, AmbientPreview, OverrideBrightness, PendingBrightnessOverride; public byte[] Pending; public long Session, Submitted, Dropped; public double Received, Started, Next, Report; public string Error = ""; public long Sequence = -1, SubmittedSequence = -1; public string LastSubmitted = "";
    }
}
