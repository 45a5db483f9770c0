/*
 * Draws a moving test column on one named RGBA LED strip matrix through its own DirectOutput
 * layer. The constructor resolves the toy and reflection handles; Start registers Tick as a 50 ms
 * interval alarm and signals the main thread, so Tick runs on DirectOutput's thread, not the
 * caller's. Tick claims the layer on its first run and repaints each frame; Stop sets stopping,
 * signals, and waits up to 1.5 s for Tick to paint black, remove the layer and set cleared. The
 * volatile stopping flag and the cleared event are the only links between the two threads.
 */
using System;
using System.Reflection;
using System.Threading;

internal sealed class MatrixPattern {
    /// <summary>
    /// Layer key used both to claim and to remove the pattern's layer; if the toy already has a
    /// layer under this key, Tick refuses to draw.
    /// </summary>
    private const int LayerNumber = int.MaxValue;
    private readonly object pinball, cabinet, toy, alarms;
    private readonly MethodInfo register, unregister, signal;
    private readonly Action tick;
    /// <summary>
    /// Set once the layer is removed or was never created; after that Tick does nothing.
    /// </summary>
    private readonly ManualResetEvent cleared = new ManualResetEvent(false);
    private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    private volatile bool stopping;
    private Array layer;
    private object layers;
    private object[] palette;
    private int width, height, frames;
    private bool started;

    private static object Get(object target, string name) { return target.GetType().GetProperty(name).GetValue(target, null); }
    public MatrixPattern(object pinball, string name) {
        this.pinball = pinball;
        cabinet = Get(pinball, "Cabinet");
        foreach (object candidate in (System.Collections.IEnumerable)Get(cabinet, "Toys")) {
            if ((string)Get(candidate, "Name") == name) { toy = candidate; break; }
        }
        Type rgba = pinball.GetType().Assembly.GetType("DirectOutput.General.Color.RGBAColor", true);
        Type matrix = pinball.GetType().Assembly.GetType("DirectOutput.Cab.Toys.IMatrixToy`1", true).MakeGenericType(rgba);
        if (toy == null || toy.GetType().FullName != "DirectOutput.Cab.Toys.Hardware.LedStrip" || !matrix.IsInstanceOfType(toy)) throw new InvalidOperationException("Choose an initialised DOF RGBA LedStrip matrix toy.");
        width = (int)Get(toy, "Width");
        height = (int)Get(toy, "Height");
        // Example: 32 by 8 gives 256 pixels and passes; 1 by 100 fails because one dimension is 1.
        if (width < 2 || height < 2 || (long)width * height > 65536) throw new InvalidOperationException("Phase 0 requires a matrix of 2..65536 pixels with both dimensions >1.");
        // Index 0 is black; indexes 1 to 3 each put 64 into one of the first three components, all
        // with alpha 255.
        palette = new[] { Activator.CreateInstance(rgba, 0, 0, 0, 255), Activator.CreateInstance(rgba, 64, 0, 0, 255), Activator.CreateInstance(rgba, 0, 64, 0, 255), Activator.CreateInstance(rgba, 0, 0, 64, 255) };
        alarms = Get(pinball, "Alarms"); register = alarms.GetType().GetMethod("RegisterIntervalAlarm", new[] { typeof(int), typeof(Action) }); unregister = alarms.GetType().GetMethod("UnregisterIntervalAlarm", new[] { typeof(Action) });
        signal = pinball.GetType().GetMethod("MainThreadSignal", Type.EmptyTypes);
        if (register == null || unregister == null || signal == null) throw new NotSupportedException("DOF alarm API unavailable.");
        // One delegate instance is kept so UnregisterIntervalAlarm receives the same Action that
        // was registered.
        tick = Tick;
    }
    public void Start() { register.Invoke(alarms, new object[] { 50, tick }); started = true; signal.Invoke(pinball, null); }
    private void Tick() {
        if (cleared.WaitOne(0)) return;
        try {
            // Stop path: paint the whole layer black, push it with Cabinet Update, then remove the
            // layer before signalling cleared.
            if (stopping) {
                if (layer != null) {
                    for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) layer.SetValue(palette[0], x, y);
                    cabinet.GetType().GetMethod("Update", Type.EmptyTypes).Invoke(cabinet, null);
                    layers.GetType().GetMethod("Remove", new[] { typeof(int) }).Invoke(layers, new object[] { LayerNumber });
                    layer = null;
                }
                Console.WriteLine("POC_STOPPED\t" + frames);
                cleared.Set();
                return;
            }
            // First drawing tick claims the layer and reports the cabinet file and matrix size.
            if (layer == null) {
                layers = Get(toy, "Layers");
                if ((bool)layers.GetType().GetMethod("ContainsKey").Invoke(layers, new object[] { LayerNumber })) throw new InvalidOperationException("Proof-of-concept layer is already in use.");
                layer = (Array)toy.GetType().GetMethod("GetLayer").Invoke(toy, new object[] { LayerNumber });
                Console.WriteLine("POC_CABINET\t" + Get(cabinet, "CabinetConfigurationFilename"));
                Console.WriteLine("POC_STARTED\t" + Get(toy, "Name") + "\t" + width + "\t" + height + "\t20 FPS\tRGB maximum 64\t" + pinball.GetType().Assembly.FullName);
            }
            // Advances 20 columns per second and wraps; for width 32 at 2.5 s, 50 % 32 gives
            // column 18.
            int column = (int)(clock.Elapsed.TotalSeconds * 20) % width;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    layer.SetValue(x == column ? palette[1 + y * 3 / height] : palette[0], x, y);
            frames++;
        } catch (Exception error) {
            Console.WriteLine("ERROR\tMatrix pattern: " + (error.InnerException ?? error).Message.Replace('\r', ' ').Replace('\n', ' '));
            // An error turns into a stop: a claimed layer is cleared on the next tick, and without
            // one cleared is set now so Stop need not wait.
            stopping = true;
            if (layer == null) cleared.Set();
        }
    }
    /// <summary>
    /// Does nothing unless started; the alarm is unregistered whether or not the clear finished
    /// within 1500 ms, and a timeout is reported as an ERROR line.
    /// </summary>
    public void Stop() {
        if (!started) return;
        stopping = true;
        // DOF's own dispatcher executes the requested black frame and Remove.
        signal.Invoke(pinball, null);
        bool cleared = this.cleared.WaitOne(1500);
        unregister.Invoke(alarms, new object[] { tick });
        started = false;
        if (!cleared) Console.WriteLine("ERROR\tMatrix clear timed out; DOF Finish is still required.");
    }
}
