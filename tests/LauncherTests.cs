// Tests of the launcher's jobs through its own code: the command-line modes run the built Launcher.exe as
// Main takes them; the window's jobs make the Launcher as Main does (its Shown runs the check) and drive its
// private members by reflection. They need a display and the site stand-in (stubs/site.py) running.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every test starts the launcher's own work and checks its result on disk, in its labels or in the
/// exit code. Tests run one at a time, because they share the Data folder, the launcher's Home and
/// a single UI thread.
/// </summary>
public class LauncherTests {
    /// <summary>
    /// Covers static and instance members, public and non-public alike, so one lookup finds the
    /// launcher's private fields and methods.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    /// <summary>
    /// The status text the launcher leaves once the game is in place and up to date. Several tests
    /// wait for it.
    /// </summary>
    const string Ready = "Tudo pronto! Clique em JOGAR.";
    static readonly Type L = typeof(Launcher);
    static readonly string Data = Path.Combine(Path.GetTempPath(), "oblevex-tests");
    // LocalApplicationData follows XDG_DATA_HOME under Mono, so Home lies apart from the user's; each test empties it.
    static LauncherTests() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data); }
    /// <summary>
    /// Pass null as the object to read a static field, as Home and Game do.
    /// </summary>
    static object Get(object o, string name) { return L.GetField(name, Any).GetValue(o); }
    static object Call(object o, string name, params object[] args) {
        // Invoke wraps whatever the method throws. Rethrowing the inner exception lets
        // Assert.Throws see the launcher's own exception and message.
        try { return L.GetMethod(name, Any).Invoke(o, args); } catch (TargetInvocationException e) { throw e.InnerException; }
    }
    static string Home { get { return (string)Get(null, "Home"); } }
    static string Game { get { return (string)Get(null, "Game"); } }
    static string Pck { get { return Path.Combine(Game, "O Resgate dos Oblevex.pck"); } }
    static Manifest Read() { return (Manifest)Call(null, "ReadManifest"); }
    static string Sha(string p) { return (string)Call(null, "Hash", p); }
    /// <summary>
    /// Downloads whatever the manifest's baseDirect points to into Data. The package is then
    /// imported or extracted exactly as a user's download would be.
    /// </summary>
    static string Package(Manifest m) {
        string zip = Path.Combine(Data, "baixado.zip");
        using (var c = new WebClient()) c.DownloadFile(m.baseDirect, zip);
        return zip;
    }
    /// <summary>
    /// Deleting Home and recreating only Downloads means each window test starts with no game
    /// folder and no earlier patches.
    /// </summary>
    static void Reset() { if (Directory.Exists(Home)) Directory.Delete(Home, true); Directory.CreateDirectory(Path.Combine(Home, "Downloads")); }
    static int Exe(params string[] args) {
        // Each argument is wrapped in double quotes, so paths with spaces reach Main as one
        // argument each. An argument that holds a quote itself would break this.
        using (Process p = Process.Start(new ProcessStartInfo(L.Assembly.Location, string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""))) { UseShellExecute = false })) {
            // Fails the test if the process takes longer than 60 seconds. Otherwise the result is
            // Main's exit code, which tests compare with 0 or 1.
            Assert.True(p.WaitForExit(60000)); return p.ExitCode;
        }
    }

    // One UI thread for the run (Mono's Windows Forms hangs on a second one); each window is made and shown on it.
    static readonly Control Ui = StartUi();
    static Control StartUi() {
        Control c = null; var started = new ManualResetEvent(false);
        // Reading Handle creates the control's window handle before Application.Run starts. That
        // lets Invoke marshal onto this thread as soon as started is set. The thread is a
        // background thread, so the test process can exit while the loop is still running.
        var t = new Thread(() => { c = new Control(); IntPtr handle = c.Handle; started.Set(); Application.Run(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA); t.Start(); started.WaitOne(); return c;
    }
    sealed class Window : IDisposable {
        public Form Form;
        public Window() {
            var shown = new ManualResetEvent(false);
            // The launcher is built through its non-public constructor, as Main builds it. The
            // Shown handler is attached before Show so the event cannot be missed.
            Ui.Invoke(new Action(() => { Form = (Form)Activator.CreateInstance(L, true); Form.Shown += delegate { shown.Set(); }; Form.Show(); }));
            Assert.True(shown.WaitOne(30000));
        }
        public object On(Func<object> f) { return Form.Invoke(f); }
        public void Run(string mode, string zip = null) { On(() => Call(Form, "Run", mode, zip)); }
        // Waits until the running operation ends and returns the status it left.
        public string Status() {
            // Polls busy every 100 ms, reading it on the UI thread, for up to 600 rounds (60
            // seconds). After that the label is read whether or not the operation has finished.
            for (int i = 0; i < 600 && (bool)On(() => Get(Form, "busy")); i++) Thread.Sleep(100);
            return (string)On(() => ((Label)Get(Form, "status")).Text);
        }
        public void Dispose() { On(() => { Form.Close(); return null; }); }
    }
    /// <summary>
    /// Puts the base package straight into Game, bypassing the launcher, so the window's own check
    /// finds an outdated install to patch.
    /// </summary>
    static Manifest InstallBase() { Manifest m = Read(); ZipFile.ExtractToDirectory(Package(m), Game); return m; }

    [Fact]
    public void CheckBringsInstalledBaseToTargetThroughPatchChain() {
        Reset(); Manifest m = InstallBase();
        Assert.Equal(m.basePckSha, Sha(Pck));
        using (var w = new Window()) {
            Assert.Equal(Ready, w.Status());
            Assert.Equal("BETA 0.1.3", w.On(() => ((Label)Get(w.Form, "version")).Text));
        }
        Assert.Equal(m.targetPckSha, Sha(Pck));
        // After the check, the two patch files of the chain remain in Downloads.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(Home, "Downloads"), "*.patch").Length);
    }

    [Fact]
    public void InstallFetchesPackageExtractsUpdatesAndDeletesIt() {
        Reset();
        using (var w = new Window()) {
            Assert.Equal("Instale o beta ou importe o ZIP baixado pelo site.", w.Status());
            w.Run("install");
            Assert.Equal(Ready, w.Status());
        }
        Assert.Equal(Read().targetPckSha, Sha(Pck));
        // The downloaded package is gone once installation succeeds.
        Assert.False(File.Exists(Path.Combine(Home, "Downloads", "Oblevex-Assault-Beta-PC.zip")));
    }

    [Fact]
    public void ImportTakesOnlyTheOfficialPackageIntoANewFolder() {
        Reset(); Manifest m = Read(); string zip = Package(m), other = Path.Combine(Data, "outro.zip");
        using (var w = new Window()) {
            w.Status();
            // Packages whose hash is the manifest's but hold an entry with a folder part, or one entry twice.
            foreach (string[] entries in new[] { new[] { "pasta/libik.dll" }, new[] { "libik.dll", "libik.dll" } }) {
                File.Delete(other);
                using (ZipArchive a = ZipFile.Open(other, ZipArchiveMode.Create)) foreach (string e in entries) using (var s = new StreamWriter(a.CreateEntry(e).Open())) s.Write("x");
                // The fake manifest carries the real hash and size of the crafted zip. Extract
                // therefore gets past its package check and fails only on the entry names.
                var fake = new Manifest { baseZipSha = Sha(other), baseZipSize = new FileInfo(other).Length };
                Assert.Equal("Conteudo inesperado no ZIP.", Assert.Throws<Exception>(() => Call(w.Form, "Extract", other, fake)).Message);
            }
            w.Run("import", other);
            // The real manifest does not match the crafted zip, so import refuses it before any
            // game folder exists.
            Assert.Equal("Arquivo nao confere com a versao oficial: outro.zip", w.Status());
            Assert.False(Directory.Exists(Game));
            w.Run("import", zip);
            Assert.Equal(Ready, w.Status());
            w.Run("import", zip);
            // A second import of the valid package leaves the existing game folder untouched.
            Assert.Equal("Ja existe uma pasta de jogo. Nao foi sobrescrita.", w.Status());
        }
        Assert.Equal(m.targetPckSha, Sha(Pck));
    }

    [Fact]
    public void PlayStartsTheUpdatedGameInJogo() {
        Reset(); Manifest m = InstallBase(); string log = Path.Combine(Game, "jogo-stand-in.log");
        using (var w = new Window()) {
            Assert.Equal(Ready, w.Status());
            w.On(() => { ((Button)Get(w.Form, "play")).PerformClick(); return null; });
            // The game writes its log after starting, so the test waits up to 30 seconds for a
            // non-empty log before reading it.
            for (int i = 0; i < 300 && !(File.Exists(log) && new FileInfo(log).Length > 0); i++) Thread.Sleep(100);
        }
        Assert.Contains("pasta: " + Game + "; pck: " + m.targetPckSha, File.ReadAllText(log));
    }

    [Fact]
    public void TestManifestReadsVersion() { Assert.Equal(0, Exe("--test-manifest")); }

    static byte[] Patch(long size, params object[] ops) {
        var s = new MemoryStream(); var b = new BinaryWriter(s);
        // Header: the ASCII magic, then the target size as an 8-byte little-endian Int64.
        b.Write(System.Text.Encoding.ASCII.GetBytes("MCPATCH1")); b.Write(size);
        // A long becomes 8 little-endian bytes, a byte array is written raw, and an int becomes a
        // single opcode byte.
        foreach (object o in ops) if (o is long) b.Write((long)o); else if (o is byte[]) b.Write((byte[])o); else b.Write((byte)(int)o);
        return s.ToArray();
    }
    [Fact]
    public void TestPatchRebuildsTargetFromCopiesAndLiterals() {
        // old is 0..99; the patch copies old[10..50), adds 3 literal bytes, then copies old[0..10).
        Directory.CreateDirectory(Data);
        string old = Path.Combine(Data, "old"), patch = Path.Combine(Data, "patch"), output = Path.Combine(Data, "out"), target = Path.Combine(Data, "target");
        byte[] o = new byte[100]; for (int i = 0; i < o.Length; i++) o[i] = (byte)i; File.WriteAllBytes(old, o);
        byte[] lit = { 200, 201, 202 }, t = new byte[53];
        Array.Copy(o, 10, t, 0, 40); lit.CopyTo(t, 40); Array.Copy(o, 0, t, 43, 10); File.WriteAllBytes(target, t);
        // Op 0 copies (offset 10, length 40). Op 1 adds 3 literal bytes. Op 0 copies (0, 10). 255
        // ends the patch. The total is 40 + 3 + 10 = 53 bytes, the declared size.
        File.WriteAllBytes(patch, Patch(53, 0, 10L, 40L, 1, 3L, lit, 0, 0L, 10L, 255));
        Assert.Equal(0, Exe("--test-patch", old, patch, output, Sha(target), "53"));
        Assert.Equal(t, File.ReadAllBytes(output));
    }
    [Fact]
    public void TestPatchRefusesDamagedPatchesAndWrongHash() {
        Directory.CreateDirectory(Data);
        string old = Path.Combine(Data, "old"), patch = Path.Combine(Data, "patch"), output = Path.Combine(Data, "out");
        File.WriteAllBytes(old, new byte[100]);
        File.WriteAllBytes(output, new byte[20]); string zeros = Sha(output);
        // Copying 20 bytes from offset 90 would read past the 100-byte old file, so the patch is
        // refused.
        File.WriteAllBytes(patch, Patch(20, 0, 90L, 20L, 255));
        Assert.Equal(1, Exe("--test-patch", old, patch, output, zeros, "20"));
        // The same kind of patch with a byte after the 255 end mark is refused too.
        File.WriteAllBytes(patch, Patch(20, 0, 0L, 20L, 255, 7));
        Assert.Equal(1, Exe("--test-patch", old, patch, output, zeros, "20"));
        File.WriteAllBytes(patch, Patch(20, 0, 0L, 20L, 255));
        // This patch is valid, but the expected hash does not match, so the command exits with 1.
        Assert.Equal(1, Exe("--test-patch", old, patch, output, new string('0', 64), "20"));
        // Twenty zero bytes copied from the all-zero old file match the hash taken of the 20-byte
        // output earlier, so the command succeeds.
        Assert.Equal(0, Exe("--test-patch", old, patch, output, zeros, "20"));
    }

    [Fact]
    public void VisualTestWritesPreview() {
        string png = Path.Combine(Path.GetTempPath(), "merc-launcher-arte-preview.png");
        File.Delete(png);
        Assert.Equal(0, Exe("--visual-test"));
        // The preview image must come out 1254 pixels wide.
        Assert.Equal(1254, new System.Drawing.Bitmap(png).Width);
    }
}
