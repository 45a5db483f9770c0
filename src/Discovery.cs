/*
 * Builds a JSON report of every toy in the initialised DirectOutput cabinet and prints it as one
 * DISCOVERY line, or DISCOVERY_ERROR if the cabinet cannot be read. Device starts each entry as
 * unsupported and unverified, then upgrades it step by step: an RGBLed becomes a single rgb pixel,
 * while an RGBA LedStrip matrix is checked for sane dimensions, a matching output controller
 * implementing ISupportsSetValues, and existing output numbers for three channels per pixel. Only
 * an entry passing every check gets supportsPixelFrames true and an empty issue. All reads go
 * through reflection, and missing properties read as null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Script.Serialization;

// Reads only initialised DOF model objects. It never assumes hardware support.
internal static class Discovery {
    /// <summary>
    /// Returns null for a null target or a missing property instead of throwing, so later checks
    /// see absent data.
    /// </summary>
    private static object Get(object target, string name) {
        if (target == null) return null;
        PropertyInfo property = target.GetType().GetProperty(name);
        return property == null ? null : property.GetValue(target, null);
    }
    /// <summary>
    /// A null value becomes an empty string.
    /// </summary>
    private static string Text(object target, string name) { return Convert.ToString(Get(target, name)); }
    /// <summary>
    /// Only a boxed int counts; any other type, including long, gives null.
    /// </summary>
    private static int? Number(object target, string name) { object value = Get(target, name); return value is int ? (int?)value : null; }
    internal static Dictionary<string, object> Device(object toy, object cabinet, Assembly assembly) {
        string name = Text(toy, "Name"), type = toy.GetType().FullName;
        // Every key is present from the start, so each early return still yields the same shape
        // with its own issue text.
        Dictionary<string, object> entry = new Dictionary<string, object> { { "id", name }, { "name", name }, { "type", type }, { "kind", "unsupported" }, { "width", null }, { "height", null }, { "pixelCount", null }, { "controller", Text(toy, "OutputControllerName") }, { "controllerType", "" }, { "controllerOutputCount", null }, { "firstLedNumber", Number(toy, "FirstLedNumber") }, { "arrangement", Text(toy, "LedStripArrangement") }, { "colorOrder", Text(toy, "ColorOrder") }, { "brightness", Number(toy, "Brightness") }, { "capabilities", new string[0] }, { "supportsPixelFrames", false }, { "availability", "unknown" }, { "connection", "unverified" }, { "issue", "Toy has no verified RGB pixel capability." } };
        Type rgba = assembly.GetType("DirectOutput.General.Color.RGBAColor");
        Type matrix = assembly.GetType("DirectOutput.Cab.Toys.IMatrixToy`1");
        // Requires both the exact LedStrip type name and an IMatrixToy of RGBAColor; a missing
        // type in the assembly means not a matrix.
        bool isMatrix = type == "DirectOutput.Cab.Toys.Hardware.LedStrip" && rgba != null && matrix != null && matrix.MakeGenericType(rgba).IsInstanceOfType(toy);
        Type rgbaToy = assembly.GetType("DirectOutput.Cab.Toys.IRGBAToy");
        if (!isMatrix) {
            if (type == "DirectOutput.Cab.Toys.Hardware.RGBLed" && rgbaToy != null && rgbaToy.IsInstanceOfType(toy)) {
                entry["kind"] = "rgb"; entry["width"] = 1; entry["height"] = 1; entry["pixelCount"] = 1;
                entry["capabilities"] = new[] { "rgba" }; entry["issue"] = "Single RGB toy recognised; its separate output bindings and pixel-frame routing are not verified.";
            }
            return entry;
        }
        int? width = Number(toy, "Width"), height = Number(toy, "Height");
        entry["width"] = width; entry["height"] = height; entry["capabilities"] = new[] { "rgba-matrix" }; entry["availability"] = "unavailable";
        // 715827882 is int.MaxValue divided by 3, so three channels per pixel still fit in an int.
        if (width == null || height == null || width <= 0 || height <= 0 || (long)width.Value * height.Value > 715827882L) { entry["issue"] = "Invalid dimensions or RGB output size exceeds DOF's integer range."; return entry; }
        int pixels = width.Value * height.Value; entry["pixelCount"] = pixels;
        // For example 8 by 4 is a matrix, 1 by 1 is rgb, and 1 by 60 or 60 by 1 is a strip.
        entry["kind"] = width.Value > 1 && height.Value > 1 ? "matrix" : pixels <= 1 ? "rgb" : "strip";
        // The controller is matched by the name read from the toy's OutputControllerName.
        string controllerName = (string)entry["controller"]; object controller = null; IEnumerable controllers = Get(cabinet, "OutputControllers") as IEnumerable;
        if (controllers != null) foreach (object candidate in controllers) if (Text(candidate, "Name") == controllerName) { controller = candidate; break; }
        if (controller == null) { entry["issue"] = "Configured output controller was not found in the initialised cabinet."; return entry; }
        entry["controllerType"] = controller.GetType().FullName;
        Type supports = assembly.GetType("DirectOutput.Cab.Out.ISupportsSetValues");
        if (supports == null || !supports.IsInstanceOfType(controller)) { entry["issue"] = "Controller does not implement DOF ISupportsSetValues."; return entry; }
        IEnumerable outputs = Get(controller, "Outputs") as IEnumerable;
        if (outputs == null) { entry["issue"] = "Controller output capacity is unavailable."; entry["availability"] = "unknown"; return entry; }
        HashSet<int> available = new HashSet<int>();
        // Outputs without an int Number are skipped, and duplicate numbers count once.
        foreach (object output in outputs) { int? number = Number(output, "Number"); if (number != null) available.Add(number.Value); }
        entry["controllerOutputCount"] = available.Count;
        int? firstLed = Number(toy, "FirstLedNumber");
        // LED n starts at channel (n-1)*3+1; a missing FirstLedNumber gives 0, which the next
        // check rejects. Example: FirstLedNumber 11 with 256 pixels covers channels 31 to 798.
        long first = firstLed == null ? 0 : ((long)firstLed.Value - 1) * 3 + 1;
        long last = first + (long)pixels * 3 - 1;
        // Also fails when the pixels need more channels than the controller has distinct outputs.
        if (first <= 0 || last > int.MaxValue || (long)pixels * 3 > available.Count) { entry["issue"] = "Configured RGB pixel range exceeds the controller's initialised output capacity."; return entry; }
        // Each channel in the range must exist as an output number; one gap rejects the device.
        for (long channel = first; channel <= last; channel++) if (!available.Contains((int)channel)) { entry["issue"] = "Configured RGB pixel range contains missing controller outputs."; return entry; }
        entry["supportsPixelFrames"] = true; entry["availability"] = "initialised"; entry["issue"] = "";
        return entry;
    }

    /// <summary>
    /// Null toys are skipped, and a toy that throws during inspection becomes an unsupported entry
    /// carrying the error message, so one bad toy does not lose the whole report.
    /// </summary>
    public static void Write(object pinball, string globalPath) {
        try {
            object cabinet = Get(pinball, "Cabinet");
            IEnumerable toys = Get(cabinet, "Toys") as IEnumerable;
            if (toys == null) throw new NotSupportedException("Initialised cabinet toy enumeration is unavailable.");
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            foreach (object toy in toys) {
                if (toy == null) continue;
                try { result.Add(Device(toy, cabinet, pinball.GetType().Assembly)); }
                catch (Exception entryError) { result.Add(new Dictionary<string, object> { { "id", Text(toy, "Name") }, { "name", Text(toy, "Name") }, { "type", toy.GetType().FullName }, { "kind", "unsupported" }, { "width", null }, { "height", null }, { "pixelCount", null }, { "controller", "" }, { "controllerType", "" }, { "controllerOutputCount", null }, { "firstLedNumber", null }, { "arrangement", "" }, { "colorOrder", "" }, { "brightness", null }, { "capabilities", new string[0] }, { "supportsPixelFrames", false }, { "availability", "unknown" }, { "connection", "unverified" }, { "issue", "Could not inspect toy: " + (entryError.InnerException ?? entryError).Message } }); }
            }
            Dictionary<string, object> report = new Dictionary<string, object> { { "version", 1 }, { "source", "initialised" }, { "dofVersion", pinball.GetType().Assembly.FullName }, { "globalConfig", globalPath }, { "cabinetConfig", Text(cabinet, "CabinetConfigurationFilename") }, { "devices", result } };
            // The serializer is limited to 1 MiB of JSON; a larger report throws and is printed as
            // DISCOVERY_ERROR, with line breaks flattened so the reply stays on one line.
            Console.WriteLine("DISCOVERY\t" + new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 }.Serialize(report));
        } catch (Exception error) { Console.WriteLine("DISCOVERY_ERROR\t" + (error.InnerException ?? error).Message.Replace('\r', ' ').Replace('\n', ' ')); }
    }
}
