using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

/// <summary>
/// One test for each job of shared/JOBS.md (job 9, the named mutex, cannot run under mono), then
/// the rules and error paths the jobs rest on. Every test drives the built helper as its users do.
/// </summary>
public class HelperTests {
    /// <summary>
    /// Frame lines name a toy by the Base64 of its UTF-8 name, not by the name itself.
    /// </summary>
    private static string Id(string toy) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(toy)); }
    /// <summary>
    /// The field after FRAME_START is the protocol version, which the version case of
    /// Frames_BadLine sets to 2 to have it refused. A mode, when given, becomes an eighth field.
    /// </summary>
    private static string Start(string toy, int width, int height, string mode = null) { return "FRAME_START\t1\t" + Id(toy) + "\t" + width + "\t" + height + "\t20\t1" + (mode == null ? "" : "\t" + mode); }
    /// <summary>
    /// The payload is width * height * 3 bytes, with pixel (x, y) starting at byte (y * width + x)
    /// * 3, as the matrix tests rely on. A flag, when given, becomes a trailing field.
    /// </summary>
    private static string Frame(string toy, int width, int height, byte[] rgb, string flag = null) { return "FRAME\t1\t" + Id(toy) + "\t" + width + "\t" + height + "\trgb24\t1\t1\t" + Convert.ToBase64String(rgb) + (flag == null ? "" : "\t" + flag); }
    /// <summary>
    /// ToDictionary throws if two devices share a name, so a duplicate in the report fails the test
    /// here.
    /// </summary>
    private static Dictionary<string, JsonElement> Devices(string line) {
        return JsonDocument.Parse(line.Substring("DISCOVERY\t".Length)).RootElement.GetProperty("devices").EnumerateArray().ToDictionary(device => device.GetProperty("name").GetString());
    }
    private static string Temp(string name, string text) {
        // Each call makes a fresh folder, so Custom's Cabinet.xml sits beside its own
        // GlobalConfig.xml, which is where Pinball.Setup resolves CabinetConfigFilePattern.
        string folder = Directory.CreateTempSubdirectory("dof").FullName;
        File.WriteAllText(Path.Combine(folder, name), text);
        return Path.Combine(folder, name);
    }
    /// <summary>
    /// Makes a 1-wide strip on controller Small. Per Cabinet.Update its pixels start at output
    /// (first - 1) * 3 + 1.
    /// </summary>
    private static string Strip(string name, int height, int first) { return "<LedStrip><Name>" + name + "</Name><Width>1</Width><Height>" + height + "</Height><FirstLedNumber>" + first + "</FirstLedNumber><OutputControllerName>Small</OutputControllerName></LedStrip>"; }
    /// <summary>
    /// A 30-output LED controller with strips A (LEDs 1-4) and B (3-6) overlapping, Gap (10-11,
    /// outputs 28-33), Big (11 LEDs, 33 outputs) and Lost on a controller that does not exist.
    /// </summary>
    private static Helper Custom() {
        string global = Temp("GlobalConfig.xml", "<GlobalConfig><CabinetConfigFilePattern>Cabinet.xml</CabinetConfigFilePattern></GlobalConfig>");
        // Worked through Cabinet.Update: Gap starts at (10 - 1) * 3 + 1 = 28 and needs 6 outputs,
        // and Big starts at 1 and needs 33, so both run past output 30. Lost has no FirstLedNumber
        // and keeps the default 1.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(global), "Cabinet.xml"), "<Cabinet><OutputControllers><LedStripController><Name>Small</Name><NumberOfOutputs>30</NumberOfOutputs></LedStripController></OutputControllers><Toys>"
            + Strip("A", 4, 1) + Strip("B", 4, 3) + Strip("Gap", 2, 10) + Strip("Big", 11, 1) + "<LedStrip><Name>Lost</Name><Width>2</Width><Height>2</Height><OutputControllerName>Nowhere</OutputControllerName></LedStrip></Toys></Cabinet>");
        // Ready waits for READY, so the DISCOVERY line before it is already consumed when a test
        // begins.
        return new Helper(Helper.Dll, global, Helper.Sample("Table.xml")).Ready();
    }

    [Fact]
    public void Start_PrintsDiscoveryThenReady() {
        using Helper helper = new Helper();
        // Line("") matches any line, so these two calls require DISCOVERY to be the very first
        // protocol line and READY the second.
        string discovery = helper.Line("");
        Assert.StartsWith("DISCOVERY\t", discovery);
        Assert.Contains("\"cabinetConfig\":\"" + Helper.Sample("Cabinet.xml") + "\"", discovery);
        Assert.Equal("READY", helper.Line(""));
        helper.Send("STOP");
        Assert.Equal(0, helper.Exit());
    }

    [Theory]
    [InlineData("count")]
    [InlineData("missing")]
    [InlineData("root")]
    [InlineData("malformed")]
    [InlineData("table")]
    public void Start_Mistake_PrintsOneErrorAndExits1(string mistake) {
        // The cases are: count passes no table argument, missing names a table file that does not
        // exist, root gives a global config without CabinetConfigFilePattern, and malformed and
        // table give XML with an unclosed root element.
        string global = Helper.Sample("GlobalConfig.xml"), table = Helper.Sample("Table.xml");
        if (mistake == "missing") table = Path.Combine(Path.GetTempPath(), "no-such-table.xml");
        if (mistake == "root") global = Temp("GlobalConfig.xml", "<Config />");
        if (mistake == "malformed") global = Temp("GlobalConfig.xml", "<GlobalConfig>");
        if (mistake == "table") table = Temp("Table.xml", "<Table>");
        using Helper helper = mistake == "count" ? new Helper(Helper.Dll, global) : new Helper(Helper.Dll, global, table);
        // Rest waits for exit, so Single proves the helper printed the error and nothing else, not
        // even DISCOVERY.
        List<string> lines = helper.Rest();
        Assert.Single(lines);
        Assert.StartsWith("ERROR\t", lines[0]);
        Assert.Equal(1, helper.Exit());
    }

    [Fact]
    public void SetAndPulse_ReachDof_PulseGoesDarkAfterHalfASecond() {
        using Helper helper = new Helper().Ready();
        helper.Send("SET\t5\t200");
        helper.Error("DOF\tL5=200");
        Stopwatch clock = Stopwatch.StartNew();
        helper.Send("PULSE\t7\t255");
        helper.Error("DOF\tL7=255");
        helper.Error("DOF\tL7=0");
        // The pulse's own 0 must come about half a second after the pulse. The upper bound leaves
        // room for a slow machine.
        Assert.InRange(clock.ElapsedMilliseconds, 450, 3000);
        // A SET within the half second replaces the pulse, so the output keeps the set value.
        helper.Send("PULSE\t8\t255", "SET\t8\t100");
        helper.Error("DOF\tL8=100");
        // Waiting past the half second and then sending a marker SET lets ErrorsUntil collect
        // every standard error line up to that marker, so a late 0 for output 8 would show up in
        // the list.
        Thread.Sleep(700);
        helper.Send("SET\t6\t1");
        Assert.DoesNotContain("DOF\tL8=0", helper.ErrorsUntil("DOF\tL6=1"));
    }

    [Theory]
    [InlineData("SET\t10000\t1")]
    [InlineData("PULSE\t1\t256")]
    [InlineData("SET\tx\t1")]
    [InlineData("BLINK\t1\t1")]
    public void BadCommand_PrintsErrorClearsOutputsAndExits1(string command) {
        using Helper helper = new Helper().Ready();
        // Output 5 is set first so the error path can be seen clearing it. Each case is refused:
        // output number 10000, value 256, a non-numeric number, and an unknown verb.
        helper.Send("SET\t5\t200", command);
        // ERROR arrives on standard output and the reset of output 5 on standard error. The exit
        // code is 1, unlike STOP's 0.
        helper.Line("ERROR\t");
        helper.Error("DOF\tL5=200", "DOF\tL5=0");
        Assert.Equal(1, helper.Exit());
    }

    [Fact]
    public void Clear_SendsZeroToEveryOutputSet() {
        using Helper helper = new Helper().Ready();
        helper.Send("SET\t3\t10", "SET\t4\t20", "CLEAR");
        // Error accepts the two zeros in either order.
        helper.Error("DOF\tL3=0", "DOF\tL4=0");
    }

    [Fact]
    public void Discover_RepeatsTheReportWithEachToysKindAndReason() {
        using Helper helper = new Helper().Ready();
        helper.Send("DISCOVER");
        Dictionary<string, JsonElement> devices = Devices(helper.Line("DISCOVERY\t"));
        Assert.Equal("matrix", devices["Matrix"].GetProperty("kind").GetString());
        Assert.Equal("LedController", devices["Matrix"].GetProperty("controller").GetString());
        Assert.True(devices["Matrix"].GetProperty("supportsPixelFrames").GetBoolean());
        Assert.Equal("strip", devices["Strip"].GetProperty("kind").GetString());
        Assert.True(devices["Strip"].GetProperty("supportsPixelFrames").GetBoolean());
        Assert.Equal("rgb", devices["Button"].GetProperty("kind").GetString());
        Assert.False(devices["Button"].GetProperty("supportsPixelFrames").GetBoolean());
        Assert.StartsWith("Single RGB toy", devices["Button"].GetProperty("issue").GetString());
        // The issue names ISupportsSetValues, which in the stubs LedStripController implements and
        // plain OutputController does not.
        Assert.Equal("Controller does not implement DOF ISupportsSetValues.", devices["Undercab"].GetProperty("issue").GetString());
    }

    [Fact]
    public void Discovery_RejectsLedRangesTheControllerCannotHold() {
        using Helper helper = Custom();
        helper.Send("DISCOVER");
        Dictionary<string, JsonElement> devices = Devices(helper.Line("DISCOVERY\t"));
        Assert.Equal("Configured RGB pixel range contains missing controller outputs.", devices["Gap"].GetProperty("issue").GetString());
        Assert.Equal("Configured RGB pixel range exceeds the controller's initialised output capacity.", devices["Big"].GetProperty("issue").GetString());
        Assert.Equal("Configured output controller was not found in the initialised cabinet.", devices["Lost"].GetProperty("issue").GetString());
        Assert.All(new[] { "Gap", "Big", "Lost" }, name => Assert.False(devices[name].GetProperty("supportsPixelFrames").GetBoolean()));
    }

    [Fact]
    public void MatrixPoc_MovesAColumnOverTheMatrixThenGoesDark() {
        using Helper helper = new Helper().Ready();
        helper.Send("MATRIX-POC\tMatrix");
        Assert.Equal("POC_CABINET\t" + Helper.Sample("Cabinet.xml"), helper.Line("POC_CABINET"));
        // The sample matrix is 8 by 4, so at three outputs per pixel it spans outputs 1-96.
        Assert.StartsWith("POC_STARTED\tMatrix\t8\t4\t", helper.Line("POC_STARTED"));
        HashSet<int> columns = new HashSet<int>();
        // Until rechecks after every standard error line. Cabinet.Update sends a strip's whole
        // render in one SetValues call, and Write puts that call's changes on one OUT line, so
        // each check sees a complete render.
        helper.Until(() => {
            // Output n belongs to LED (n - 1) / 3, at x = LED % 8; 64 at brightness 50 gives 32.
            List<KeyValuePair<int, int>> lit = helper.Leds.Where(output => output.Value != 0).ToList();
            Assert.All(lit, output => Assert.Equal(32, output.Value));
            List<int> x = lit.Select(output => (output.Key - 1) / 3 % 8).Distinct().ToList();
            Assert.True(x.Count <= 1, "more than one column is lit");
            // Only a state with exactly four lit outputs counts as a column, and seeing three
            // distinct x values proves the column moved.
            if (lit.Count == 4) columns.Add(x[0]);
            return columns.Count >= 3;
        });
        helper.Send("MATRIX-STOP");
        // The second field of POC_STOPPED must be positive, and afterwards all 96 matrix outputs
        // must return to 0.
        Assert.True(int.Parse(helper.Line("POC_STOPPED\t").Split('\t')[1]) > 0);
        helper.Until(() => helper.Dark(1, 96));
    }

    [Theory]
    [InlineData("Strip")]
    [InlineData("Button")]
    public void MatrixPoc_OnAToyThatIsNotAnRgbaMatrix_PrintsErrorAndExits1(string toy) {
        using Helper helper = new Helper().Ready();
        // Neither toy is accepted as the RGBA matrix MATRIX-POC needs. Unlike a FRAME_ERROR, this
        // ends the helper with code 1.
        helper.Send("MATRIX-POC\t" + toy);
        helper.Line("ERROR\t");
        Assert.Equal(1, helper.Exit());
    }

    [Fact]
    public void Frames_PaintThePayloadThenStopDark() {
        using Helper helper = new Helper().Ready();
        byte[] rgb = new byte[8 * 4 * 3];
        // Through LedStrip.Scale, 10, 20 and 30 at brightness 50 become 5, 10 and 15 on outputs
        // 1-3.
        rgb[0] = 10; rgb[1] = 20; rgb[2] = 30;
        // Pixel (1, 1) is pixel 9, on outputs 28-30.
        rgb[27] = 64; rgb[29] = 2;
        // Red 64 of pixel 9 becomes 32 on output 28, and blue 2 becomes Math.Round(2 * 50 / 100) =
        // 1 on output 30. The zero green on output 29 is never written.
        helper.Send(Start("Matrix", 8, 4));
        // FRAME_START is answered by a FRAME_STATUS whose state is active before any FRAME is
        // sent.
        helper.Line("FRAME_STATUS\t", "\"state\":\"active\"");
        helper.Send(Frame("Matrix", 8, 4, rgb));
        // The sample matrix has brightness 50.
        helper.Until(() => helper.Leds.GetValueOrDefault(1) == 5 && helper.Leds.GetValueOrDefault(2) == 10 && helper.Leds.GetValueOrDefault(3) == 15 && helper.Leds.GetValueOrDefault(28) == 32 && helper.Leds.GetValueOrDefault(30) == 1);
        // Write reports only changed values, so outputs that were never lit are absent from Leds,
        // and exactly the five non-zero payload bytes show.
        Assert.Equal(5, helper.Leds.Count(output => output.Value != 0));
        helper.Send("FRAME_STOP\t1\t" + Id("Matrix") + "\t1");
        helper.Line("FRAME_STATUS\t", "\"state\":\"stopped\"");
        // The stop is acknowledged as stopped, and all 96 matrix outputs are cleared.
        helper.Until(() => helper.Dark(1, 96));
    }

    [Theory]
    [InlineData("playback", null, 50)]
    [InlineData("ambient-override", null, 100)]
    [InlineData("ambient-preview", "1", 100)]
    public void Frames_BrightnessAndCapByMode(string mode, string flag, int shown) {
        using Helper helper = new Helper().Ready();
        byte[] rgb = new byte[8 * 4 * 3];
        // Only red of pixel 0 is set, so output 1 alone shows the mode's effect. Playback scales
        // 100 by the sample matrix's brightness 50, while both ambient modes show 100 unscaled.
        // None of these modes refuses 100, unlike a frame reserved without a mode in
        // Frames_BadLine.
        rgb[0] = 100;
        helper.Send(Start("Matrix", 8, 4, mode), Frame("Matrix", 8, 4, rgb, flag));
        helper.Until(() => helper.Leds.GetValueOrDefault(1) == shown);
    }

    [Theory]
    [InlineData("preview", "RGB24 frame exceeds dimensions or the preview component limit of 64.")]
    [InlineData("unreserved", "No active frame reservation for this device.")]
    [InlineData("unknown", "Frame target was not found.")]
    [InlineData("unsupported", "Frame target is not a compatible initialised RGB toy with matching dimensions.")]
    [InlineData("version", "Unsupported frame protocol version.")]
    public void Frames_BadLine_PrintsFrameError(string mistake, string error) {
        using Helper helper = new Helper().Ready();
        byte[] rgb = new byte[8 * 4 * 3];
        // Byte 5 at 65 is one over the preview limit of 64 that applies to a frame reserved
        // without a mode. Only the preview case sends this payload.
        rgb[5] = 65;
        if (mistake == "preview") helper.Send(Start("Matrix", 8, 4), Frame("Matrix", 8, 4, rgb));
        if (mistake == "unreserved") helper.Send(Frame("Matrix", 8, 4, new byte[8 * 4 * 3]));
        if (mistake == "unknown") helper.Send(Start("Nothing", 8, 4));
        if (mistake == "unsupported") helper.Send(Start("Undercab", 8, 2));
        if (mistake == "version") helper.Send("FRAME_START\t2\t" + Id("Matrix") + "\t8\t4\t20\t1");
        Assert.Contains("\"error\":\"" + error + "\"", helper.Line("FRAME_ERROR\t"));
        // A FRAME_ERROR leaves the helper running, so a later STOP still exits 0.
        helper.Send("STOP");
        Assert.Equal(0, helper.Exit());
    }

    [Fact]
    public void Frames_OnAStripOverlappingAnotherStrip_PrintsFrameError() {
        using Helper helper = Custom();
        // A covers LEDs 1-4, or outputs 1-12. B shares LEDs 3 and 4 with it, and Big shares all
        // four.
        helper.Send(Start("A", 1, 4));
        Assert.Contains("Another LedStrip toy overlaps this device", helper.Line("FRAME_ERROR\t"));
    }

    [Fact]
    public void Frames_OnAToyWithEffectLayers_StopWithError() {
        using Helper helper = new Helper().Ready();
        helper.Send("MATRIX-POC\tMatrix");
        helper.Line("POC_STARTED");
        helper.Send(Start("Matrix", 8, 4));
        // While MATRIX-POC runs, the matrix has effect layers. The refusal comes as a FRAME_STATUS
        // line, not as FRAME_ERROR.
        helper.Line("FRAME_STATUS\t", "Toy already has effect layers.");
    }

    [Fact]
    public void Frames_WithoutAFrameForOneSecond_StopWithTimeout() {
        using Helper helper = new Helper().Ready();
        helper.Send(Start("Strip", 1, 10));
        string status = helper.Line("FRAME_STATUS\t", "Frame timeout; output cleared.");
        // The status must report at least the one second timeout as elapsedMs, with slack up to
        // five seconds.
        Assert.InRange(JsonDocument.Parse(status.Substring("FRAME_STATUS\t".Length)).RootElement.GetProperty("elapsedMs").GetInt64(), 1000, 5000);
    }

    [Fact]
    public void Heartbeat_FiveSecondsWithoutPing_ClearsAndExits0() {
        using Helper helper = new Helper().Ready();
        helper.Send("SET\t5\t200");
        Thread.Sleep(3000);
        helper.Send("PING");
        Stopwatch sincePing = Stopwatch.StartNew();
        Assert.Equal(0, helper.Exit());
        // The exit must come at least 5 s after the PING, which shows the PING restarted the
        // heartbeat wait. Had it not, a wait counted from before the 3 s sleep would end about 2 s
        // after the PING.
        Assert.True(sincePing.ElapsedMilliseconds >= 5000, "exited " + sincePing.ElapsedMilliseconds + " ms after PING");
        // Standard error lines stay queued in Helper after exit, so the clearing of output 5 can
        // still be checked.
        helper.Error("DOF\tL5=200", "DOF\tL5=0");
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Stop_ClearsFramesPatternAndOutputsThenExits0(bool endOfInput) {
        using Helper helper = new Helper().Ready();
        helper.Send("MATRIX-POC\tMatrix");
        helper.Line("POC_STARTED");
        // A pattern on the matrix, a playback frame of 30 bytes of 200 on the strip and a SET are
        // all live at once. The wait on output 97, the first past the matrix's 96, shows the frame
        // has been painted.
        helper.Send(Start("Strip", 1, 10, "playback"), Frame("Strip", 1, 10, Enumerable.Repeat((byte)200, 30).ToArray()), "SET\t5\t200");
        helper.Error("DOF\tL5=200");
        helper.Until(() => helper.Leds.GetValueOrDefault(97) == 200);
        // Closing standard input must act like STOP: both variants stop the frame and the pattern,
        // exit 0, and leave outputs 1-128 dark.
        if (endOfInput) helper.CloseInput(); else helper.Send("STOP");
        helper.Line("FRAME_STATUS\t", "\"state\":\"stopped\"");
        helper.Line("POC_STOPPED\t");
        Assert.Equal(0, helper.Exit());
        helper.Error("DOF\tL5=0");
        helper.Until(() => helper.Dark(1, 128));
    }
}
