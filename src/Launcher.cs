/*
 * Installs a game from a ZIP, brings its .pck up to a target version by chaining binary patches,
 * and starts it. Run drives each action: it reads and validates a JSON manifest on a worker
 * thread, then downloads or imports the base ZIP, unpacks and moves it into place, and applies
 * patches matched by hash until the target hash is reached. Every downloaded or rebuilt file is
 * checked against a SHA-256 hash from the manifest before it replaces anything. The busy and ready
 * flags, shared by Run, SetBusy and the click handlers, block overlapping work and gate launching.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal class Launcher : Form {
    const string Site = "https://game-site.example/";
    const string GameExe = "O Resgate dos Oblevex.exe";
    const string GamePck = "O Resgate dos Oblevex.pck";
    /// <summary>
    /// Home sits under the per-user local application data folder. Game holds the installed files,
    /// and Cache holds the downloaded ZIP and patches, with patches named by their hash.
    /// </summary>
    readonly static string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OblevexAssault");
    readonly static string Game = Path.Combine(Home, "Jogo");
    readonly static string Cache = Path.Combine(Home, "Downloads");
    /// <summary>
    /// These are the exact entry names a base ZIP may contain. Extract rejects any other name,
    /// including names with folder parts, and rejects duplicates.
    /// </summary>
    readonly static string[] Allowed = new string[] { GameExe, GamePck, "libik.dll", "CREDITOS_WARLORD.txt", "LEIA-ME-BETA.txt" };
    Label status, version; ProgressBar progress;
    Button install, import, check, play;
    /// <summary>
    /// busy is true while Run works and makes further Run calls return at once. ready is set after
    /// a Run ends with the game installed, and play starts the game only when ready is true.
    /// </summary>
    bool busy, ready;
    /// <summary>
    /// Holds the last manifest Run read, so the failure handler can open its baseUrl.
    /// </summary>
    Manifest manifest;

    /// <summary>
    /// Returns the lowercase hex SHA-256 of the whole file, 64 characters. Results are compared
    /// through Eq, so the letter case used in the manifest does not matter.
    /// </summary>
    static string Hash(string p) {
        using (FileStream f = File.OpenRead(p))
        using (SHA256 h = SHA256.Create())
            return BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
    }
    static bool Eq(string a, string b) { return String.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Throws unless the file exists, matches the hash and, when size is positive, has that exact
    /// length. Callers pass 0 to skip the length check, as for the files taken from the ZIP.
    /// </summary>
    static void Verify(string p, string hash, long size = 0) {
        if (!File.Exists(p) || (size > 0 && new FileInfo(p).Length != size) || !Eq(Hash(p), hash)) throw new Exception("Arquivo nao confere com a versao oficial: " + Path.GetFileName(p));
    }
    /// <summary>
    /// Accepts exactly 64 hex digits of either case, the length of a hex SHA-256 digest. A null
    /// string fails.
    /// </summary>
    static bool IsHash(string s) { return s != null && Regex.IsMatch(s, "^[a-fA-F0-9]{64}$"); }
    /// <summary>
    /// Throws unless s is an absolute https URL on one of the two game hosts. The two Drive hosts
    /// are accepted only when drive is true, which callers pass for the base ZIP links but not for
    /// patch URLs.
    /// </summary>
    static void Trusted(string s, bool drive) {
        Uri u; if (!Uri.TryCreate(s, UriKind.Absolute, out u) || u.Scheme != "https" ||
            (u.Host != "game-site.example" && u.Host != "game-mirror.example" && !(drive && (
             u.Host == "drive.google.com" || u.Host == "drive.usercontent.google.com")))) throw new Exception("Endereco de download invalido.");
    }
    static Manifest ReadManifest() {
        using (WebClient c = new WebClient()) {
            c.Encoding = System.Text.Encoding.UTF8;
            c.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            // The tick count in the query string, together with the no-cache header, makes every
            // request distinct so an earlier cached manifest is not returned.
            var m = new JavaScriptSerializer().Deserialize<Manifest>(c.DownloadString(Site + "updates/manifest.json?t=" + DateTime.UtcNow.Ticks));
            // Every hash must be well formed and the sizes positive. patches may be an empty array
            // but not null, and version is not checked here.
            if (m == null || !IsHash(m.targetPckSha) || !IsHash(m.basePckSha) || !IsHash(m.baseZipSha) || !IsHash(m.exeSha) || !IsHash(m.dllSha) ||
                m.targetPckSize <= 0 || m.baseZipSize <= 0 || m.patches == null) throw new Exception("Manifesto invalido.");
            Trusted(m.baseUrl, true); Trusted(m.baseDirect, true);
            // Each patch needs a game-host URL, plus hashes for the source .pck (from), the
            // rebuilt .pck (to) and the patch file itself (sha).
            foreach (Patch p in m.patches) { Trusted(p.url, false); if (!IsHash(p.from) || !IsHash(p.to) || !IsHash(p.sha) || p.size <= 0) throw new Exception("Patch invalido."); }
            return m;
        }
    }
    /// <summary>
    /// Copies exactly count bytes, reading at most one buffer at a time, and throws if the source
    /// ends early. For count 5,000,000 and a 4 MiB buffer, the first read asks for 4,194,304 bytes
    /// and the next for the remaining 805,696.
    /// </summary>
    static void CopyBytes(Stream src, Stream dst, long count, byte[] buf) {
        while (count > 0) { int n = src.Read(buf, 0, (int)Math.Min(buf.Length, count)); if (n <= 0) throw new EndOfStreamException(); dst.Write(buf, 0, n); count -= n; }
    }
    /// <summary>
    /// The patch is an 8-byte ASCII tag and the output length, then ops. Op 0 copies a position and
    /// length range from old, op 1 copies the literal bytes that follow in the patch, and op 255
    /// ends the list. The output must end at exactly size bytes, use up the whole patch and hash to
    /// target.
    /// </summary>
    static void Rebuild(string old, string patch, string output, string target, long size) {
        using (FileStream source = File.OpenRead(old))
        using (BinaryReader r = new BinaryReader(File.OpenRead(patch)))
        using (FileStream o = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None)) {
            // The length stored in the header must equal the size the caller passed in.
            if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(8)) != "MCPATCH1" || r.ReadInt64() != size) throw new Exception("Formato de patch invalido.");
            byte[] b = new byte[1 << 22];
            // BinaryReader.ReadByte throws at the end of the stream, so a patch with no 255
            // terminator fails instead of looping.
            for (;;) { int t = r.ReadByte(); if (t == 255) break;
                // The range test is written as len > Length - pos so that pos + len cannot
                // overflow. The second test keeps any op from writing past size: with size 100 and
                // 90 bytes written, an op with len 20 is rejected.
                if (t == 0) { long pos = r.ReadInt64(), len = r.ReadInt64(); if (pos < 0 || len < 0 || pos > source.Length || len > source.Length - pos) throw new Exception("Intervalo invalido."); source.Position = pos; if (len > size - o.Position) throw new Exception("Tamanho invalido."); CopyBytes(source, o, len, b); }
                else if (t == 1) { long len = r.ReadInt64(); if (len < 0 || len > size - o.Position) throw new Exception("Tamanho invalido."); CopyBytes(r.BaseStream, o, len, b); }
                else throw new Exception("Operacao invalida."); }
            // Output shorter than size, or bytes left over after the terminator, both count as an
            // incomplete patch.
            if (o.Length != size || r.BaseStream.Position != r.BaseStream.Length) throw new Exception("Patch incompleto.");
        }
        // Verify runs after the using block has closed output, so the hash reads the finished
        // file.
        Verify(output, target, size);
    }
    static void CheckGameClosed() {
        // Throws if any process named like the game executable, without its extension, is still
        // running. Each Process object is disposed.
        foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(GameExe))) using (p) if (!p.HasExited) throw new Exception("Feche o jogo antes de atualizar.");
    }
    static void ReplaceVerified(string temp, string dest) {
        // Any backup left from an earlier run is deleted first. When dest exists, File.Replace
        // swaps temp in and keeps the old file as the backup, which is then deleted on a
        // best-effort basis.
        string backup = dest + ".launcher-backup";
        if (File.Exists(backup)) File.Delete(backup);
        if (File.Exists(dest)) { File.Replace(temp, dest, backup); try { File.Delete(backup); } catch {} }
        else File.Move(temp, dest);
    }
    /// <summary>
    /// Can be called from worker threads: it queues the update on the UI thread with BeginInvoke
    /// and does not wait. A negative percent switches the bar to marquee; other values are clamped,
    /// so 130 shows as 100.
    /// </summary>
    void Report(string text, int percent = -1) {
        if (IsDisposed) return;
        BeginInvoke(new Action(delegate { status.Text = text; progress.Style = percent < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous; if (percent >= 0) progress.Value = Math.Min(100, Math.Max(0, percent)); }));
    }
    /// <summary>
    /// Writes to dest + ".part" and replaces dest only after the whole file passes Verify. The
    /// finally block removes the partial file on any failure.
    /// </summary>
    void Fetch(string url, string dest, long expected, string sha, bool drive) {
        Trusted(url, drive);
        Directory.CreateDirectory(Path.GetDirectoryName(dest));
        string tmp = dest + ".part";
        try {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url); req.UserAgent = "OblevexAssaultLauncher/1.0"; req.Timeout = 30000; req.ReadWriteTimeout = 60000;
            using (HttpWebResponse res = (HttpWebResponse)req.GetResponse()) {
                // Redirects can change the host, so the final response URL is checked as well as
                // the requested one.
                Trusted(res.ResponseUri.AbsoluteUri, drive);
                // An HTML response means a page came back instead of the file, which is reported
                // as needing confirmation in a browser.
                if (res.ContentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase)) throw new Exception("O Google Drive exige confirmacao no navegador.");
                // A length header of 0 or -1 skips this check. The read loop below still stops the
                // body from exceeding expected bytes.
                if (res.ContentLength > 0 && res.ContentLength != expected) throw new Exception("Tamanho de download inesperado.");
                using (Stream s = res.GetResponseStream()) using (FileStream f = new FileStream(tmp, FileMode.Create)) {
                    byte[] b = new byte[1 << 20]; int n; long total = 0; int last = -1;
                    while ((n = s.Read(b, 0, b.Length)) > 0) { total += n; if (total > expected) throw new Exception("Download excedeu tamanho esperado.");
                        // Progress is reported only when the whole percent changes. For example,
                        // 50 MB of an expected 200 MB gives 25. The manifest checks keep expected
                        // positive, so the division is defined.
                        f.Write(b, 0, n); int pct = (int)(100.0 * total / expected); if (pct != last) { last = pct; Report("Baixando arquivos... " + pct + "%", pct); } }
                }
            }
            Report("Verificando integridade do download...", -1);
            Verify(tmp, sha, expected);
            // File.Move fails if the destination exists, so any old dest is deleted first.
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(tmp, dest);
        } finally { if (File.Exists(tmp)) try { File.Delete(tmp); } catch {} }
    }
    /// <summary>
    /// Treats the game as present when the executable, the .pck and the dll exist. Hashes are not
    /// checked here.
    /// </summary>
    bool Installed() { return File.Exists(Path.Combine(Game, GameExe)) && File.Exists(Path.Combine(Game, GamePck)) && File.Exists(Path.Combine(Game, "libik.dll")); }
    /// <summary>
    /// Verifies the ZIP and unpacks it into a new uniquely named sibling folder of Game. It then
    /// checks the three main files and moves the folder into place with a single Directory.Move. An
    /// existing game folder is never overwritten, and the temporary folder is deleted if any step
    /// fails.
    /// </summary>
    void Extract(string zip, Manifest m) {
        CheckGameClosed();
        Report("Verificando pacote inicial...", -1); Verify(zip, m.baseZipSha, m.baseZipSize);
        string tmp = Game + ".install-" + Guid.NewGuid().ToString("N"); Directory.CreateDirectory(tmp);
        try {
            using (ZipArchive a = ZipFile.OpenRead(zip)) {
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ZipArchiveEntry e in a.Entries) {
                    if (Array.IndexOf(Allowed, e.FullName) < 0 || !seen.Add(e.FullName)) throw new Exception("Conteudo inesperado no ZIP.");
                    Report("Instalando " + e.Name + "...", -1);
                    // Copies exactly the entry's declared uncompressed length, using a 4 MiB
                    // buffer.
                    using (Stream s = e.Open()) using (FileStream f = File.Create(Path.Combine(tmp, e.FullName))) CopyBytes(s, f, e.Length, new byte[1 << 22]);
                }
            }
            // The ZIP must carry the base .pck, not the target one; UpdateGame then patches it
            // forward. The text files are not hash-checked.
            Verify(Path.Combine(tmp, GamePck), m.basePckSha, 0); Verify(Path.Combine(tmp, GameExe), m.exeSha, 0); Verify(Path.Combine(tmp, "libik.dll"), m.dllSha, 0);
            if (Directory.Exists(Game)) throw new Exception("Ja existe uma pasta de jogo. Nao foi sobrescrita.");
            Directory.Move(tmp, Game);
        } finally { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); }
    }
    /// <summary>
    /// Each step picks the patch whose from hash equals the current .pck hash, takes it from Cache
    /// or downloads it, rebuilds into pck + ".new" and swaps it in. current then becomes the
    /// patch's to hash, which Rebuild has already verified. The guard stops after 100 steps, so a
    /// cycle in the manifest cannot loop forever.
    /// </summary>
    void UpdateGame(Manifest m) {
        CheckGameClosed();
        string pck = Path.Combine(Game, GamePck);
        Report("Verificando arquivos instalados...", -1);
        string current = Hash(pck);
        int guard = 0;
        while (!Eq(current, m.targetPckSha)) {
            if (++guard > 100) throw new Exception("Cadeia de atualizacoes invalida.");
            // Array.Find returns the first match, so when two patches share a from hash the
            // earlier one is used.
            Patch p = Array.Find(m.patches, delegate(Patch x) { return Eq(x.from, current); });
            if (p == null) throw new Exception("Versao nao reconhecida. Nao foi feita nenhuma alteracao.");
            string local = Path.Combine(Cache, p.sha + ".patch");
            // A cached patch is reused only if its length and hash still match. Otherwise it is
            // downloaded again, with drive false, so only game hosts are accepted.
            if (!File.Exists(local) || new FileInfo(local).Length != p.size || !Eq(Hash(local), p.sha)) Fetch(p.url, local, p.size, p.sha, false);
            string tmp = pck + ".new";
            try {
                Report("Aplicando atualizacao. Nao feche o launcher...", -1);
                long total;
                using (BinaryReader r = new BinaryReader(File.OpenRead(local))) { if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(8)) != "MCPATCH1") throw new Exception("Patch invalido."); total = r.ReadInt64(); }
                // Rejects a declared output size of zero, a negative size, or a size over
                // 107,374,182,400 bytes (100 GiB) before rebuilding starts.
                if (total <= 0 || total > 107374182400L) throw new Exception("Tamanho de patch invalido.");
                Rebuild(pck, local, tmp, p.to, total);
                // The game is checked again just before the swap, since a rebuild can take a long
                // time.
                CheckGameClosed();
                ReplaceVerified(tmp, pck);
                current = p.to;
            } finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
        // The final check covers the .pck against its target size, plus the exe and dll, which the
        // patch steps do not change.
        Verify(pck, m.targetPckSha, m.targetPckSize); Verify(Path.Combine(Game, GameExe), m.exeSha, 0); Verify(Path.Combine(Game, "libik.dll"), m.dllSha, 0);
        Report("Tudo pronto! Clique em JOGAR.", 100);
    }
    /// <summary>
    /// Install and import are enabled only when idle and the game is missing. Play is enabled when
    /// idle and the game is either ready or not installed, so clicking play can offer an install.
    /// </summary>
    void SetBusy(bool v) { busy = v; install.Enabled = !v && !Installed(); import.Enabled = !v && !Installed(); check.Enabled = !v; play.Enabled = !v && (ready || !Installed()); play.Text = "JOGAR"; play.Invalidate(); }
    /// <summary>
    /// Handles the "check", "install" and "import" modes, and every mode ends by patching if the
    /// game is installed. The manifest read and file work run on thread-pool threads. Code after
    /// each await resumes on the UI thread, so controls are set directly there.
    /// </summary>
    async void Run(string mode, string zip = null) {
        if (busy) return; ready = false; SetBusy(true);
        try {
            var m = await System.Threading.Tasks.Task.Run(() => ReadManifest()); manifest = m; version.Text = "BETA " + m.version;
            await System.Threading.Tasks.Task.Run(() => {
                if (mode == "install") {
                    string cached = Path.Combine(Cache, "Oblevex-Assault-Beta-PC.zip");
                    // The cached ZIP is reused when its size and hash match. Otherwise it is
                    // fetched from baseDirect, where Drive hosts are allowed.
                    if (!File.Exists(cached) || new FileInfo(cached).Length != m.baseZipSize || !Eq(Hash(cached), m.baseZipSha)) Fetch(m.baseDirect, cached, m.baseZipSize, m.baseZipSha, true);
                    Extract(cached, m);
                    try { File.Delete(cached); } catch { }
                } else if (mode == "import") Extract(zip, m);
                if (Installed()) UpdateGame(m);
            });
            ready = Installed();
            if (!ready) { status.Text = "Instale o beta ou importe o ZIP baixado pelo site."; progress.Style = ProgressBarStyle.Continuous; progress.Value = 0; }
        } catch (Exception ex) { status.Text = ex.Message; progress.Style = ProgressBarStyle.Continuous; progress.Value = 0;
            // If an install fails while the game is missing and a manifest was read, a box
            // explains the manual route. Because the box has only an OK button, baseUrl then opens
            // in the browser.
            if (mode == "install" && !Installed() && manifest != null && MessageBox.Show("O download automatico nao foi concluido. Baixe o ZIP no navegador e use IMPORTAR ZIP.\n\n" + ex.Message, "Oblevex", MessageBoxButtons.OK, MessageBoxIcon.Information) == DialogResult.OK) Process.Start(manifest.baseUrl);
        } finally { SetBusy(false); }
    }
    /// <summary>
    /// Text is dark on the orange background and white on any other colour.
    /// </summary>
    Button Btn(string t, int x, int y, int w, Color bg) { Button b = new Button { Text = t, Location = new Point(x, y), Size = new Size(w, 48), BackColor = bg, ForeColor = bg == Color.FromArgb(255, 177, 42) ? Color.FromArgb(20, 18, 12) : Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 11, FontStyle.Bold), Cursor = Cursors.Hand }; b.FlatAppearance.BorderSize = 0; Controls.Add(b); return b; }
    Label TextLabel(string t, int x, int y, int w, int h, float f, Color c, FontStyle s = FontStyle.Regular) { Label l = new Label { Text = t, Location = new Point(x, y), Size = new Size(w, h), Font = new Font("Segoe UI", f, s), ForeColor = c }; Controls.Add(l); return l; }
    /// <summary>
    /// Sets Art to the form's background, which the constructor scales to the client size, and sets
    /// Crop to the button's own bounds in form coordinates, so the two line up.
    /// </summary>
    Button ArtCrop(string caption, int x, int y, int w, int h) {
        ImageAction b = new ImageAction { Text = caption, AccessibleName = caption, Location = new Point(x, y), Size = new Size(w, h), Cursor = Cursors.Hand, Art = BackgroundImage, UseArt = true, Accent = Color.White };
        b.Crop = new Rectangle(x, y, w, h); Controls.Add(b); b.BringToFront(); return b;
    }
    /// <summary>
    /// Takes coordinates as x,y pairs in form coordinates and shifts each into button coordinates.
    /// For example, inicio at (9,113) turns point (10,114) into (1,1). A trailing odd value is
    /// dropped by the integer division.
    /// </summary>
    void MaskButton(Button button, params int[] coordinates) {
        Point[] shape = new Point[coordinates.Length / 2];
        for (int i = 0; i < shape.Length; i++) shape[i] = new Point(coordinates[i * 2] - button.Left, coordinates[i * 2 + 1] - button.Top);
        ((ImageAction)button).Shape(shape);
    }
    Label ArtText(string caption, int x, int y, int w, int h, float font, Color color, bool bold = false) {
        Label l = new Label { Text = caption, Location = new Point(x, y), Size = new Size(w, h), ForeColor = color, BackColor = Color.FromArgb(13, 22, 29), Font = new Font("Segoe UI", font, bold ? FontStyle.Bold : FontStyle.Regular), TextAlign = ContentAlignment.MiddleLeft };
        Controls.Add(l); l.BringToFront(); return l;
    }
    void Options() {
        using (Form d = new Form()) {
            d.Text = "Configurações do launcher"; d.ClientSize = new Size(410, 190); d.StartPosition = FormStartPosition.CenterParent;
            d.FormBorderStyle = FormBorderStyle.FixedDialog; d.MaximizeBox = false; d.MinimizeBox = false; d.BackColor = Color.FromArgb(13, 22, 29); d.ForeColor = Color.White;
            Label title = new Label { Text = "INSTALAÇÃO DO BETA", Location = new Point(20, 15), Size = new Size(365, 30), Font = new Font("Segoe UI", 14, FontStyle.Bold) };
            d.Controls.Add(title);
            Button importAction = new Button { Text = "Importar ZIP baixado", Location = new Point(20, 58), Size = new Size(365, 42), Enabled = !busy && !Installed(), FlatStyle = FlatStyle.Flat };
            // The dialog is closed first. The file picker is then owned by the launcher window,
            // and its result starts an import Run.
            d.Controls.Add(importAction); importAction.Click += delegate { d.Close(); using (OpenFileDialog o = new OpenFileDialog { Filter = "Pacote do beta (*.zip)|*.zip", Title = "Selecione o ZIP do Oblevex" }) if (o.ShowDialog(this) == DialogResult.OK) Run("import", o.FileName); };
            Button folder = new Button { Text = "Abrir pasta de instalação", Location = new Point(20, 112), Size = new Size(365, 42), FlatStyle = FlatStyle.Flat };
            d.Controls.Add(folder); folder.Click += delegate { Directory.CreateDirectory(Home); Process.Start("explorer.exe", Home); };
            d.ShowDialog(this);
        }
    }
    /// <summary>
    /// The embedded launcher.png is scaled once to the 1254×706 client area, so every fixed pixel
    /// position below refers to that bitmap. AutoScaleMode.None keeps DPI scaling from moving
    /// controls off the art.
    /// </summary>
    private Launcher() {
        Text = "Mercenários Assault — Launcher";
        ClientSize = new Size(1254, 706); FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;
        DoubleBuffered = true; BackColor = Color.FromArgb(10, 17, 24); ForeColor = Color.White;
        using (Stream art = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher.png"))
        using (Image source = Image.FromStream(art)) {
            Bitmap fitted = new Bitmap(ClientSize.Width, ClientSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(fitted)) {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(source, new Rectangle(0, 0, fitted.Width, fitted.Height));
            }
            BackgroundImage = fitted;
        }
        BackgroundImageLayout = ImageLayout.None;
        Color aqua = Color.FromArgb(78, 222, 242), paper = Color.FromArgb(242, 246, 248), muted = Color.FromArgb(190, 207, 215);
        Button inicio = ArtCrop("Início", 9, 113, 146, 42); MaskButton(inicio, 10, 114, 154, 114, 151, 153, 10, 153); inicio.Click += (s, e) => { if (!busy) Run("check"); };
        Button atualizacoes = ArtCrop("Atualizações", 10, 155, 136, 49); MaskButton(atualizacoes, 10, 157, 146, 157, 141, 202, 10, 202); atualizacoes.Click += (s, e) => { if (!busy) Run("check"); };
        Button settings = ArtCrop("Configurações", 10, 204, 130, 49); MaskButton(settings, 10, 205, 140, 205, 135, 252, 10, 252); settings.Click += (s, e) => Options();
        Button support = ArtCrop("Suporte", 10, 254, 121, 46); MaskButton(support, 10, 254, 131, 254, 125, 299, 10, 299); support.Click += (s, e) => Process.Start(Site + "#como-jogar");
        // install and import stay hidden; only their Enabled state is kept by SetBusy, and users
        // import through Options.
        install = new Button { Text = "INSTALAR BETA", Visible = false }; Controls.Add(install);
        import = new Button { Text = "IMPORTAR ZIP", Visible = false }; Controls.Add(import);
        play = ArtCrop("JOGAR", 395, 369, 318, 89); MaskButton(play, 400, 434, 434, 375, 687, 375, 708, 399, 678, 452, 417, 452);
        check = ArtCrop("ATUALIZAR", 702, 388, 229, 70); MaskButton(check, 706, 434, 731, 394, 913, 394, 926, 409, 923, 437, 910, 452, 720, 452);
        ArtText("Conexão online pré-configurada.\nEntre no cooperativo sem digitar IP.", 979, 305, 262, 63, 10.5f, paper);
        ArtText("Atualizações pelo launcher.\nArquivos verificados com SHA-256.", 979, 371, 262, 49, 10.5f, paper);
        ArtText("Importe o ZIP nas configurações.", 979, 421, 262, 45, 10.5f, paper);
        status = ArtText("Verificando versão...", 362, 481, 493, 32, 14, paper, true);
        Label percent = ArtText("", 855, 481, 68, 32, 14, aqua, true); percent.TextAlign = ContentAlignment.MiddleRight;
        progress = new ArtProgress { Location = new Point(307, 515), Size = new Size(615, 24), Style = ProgressBarStyle.Marquee }; Controls.Add(progress); progress.BringToFront();
        ArtText("Atualizações verificadas automaticamente ao abrir o launcher.", 313, 541, 610, 26, 10, muted);
        ArtText("BETA PARA PC", 278, 592, 193, 32, 12, aqua, true);
        version = ArtText("Verificando versão", 557, 594, 181, 28, 11, paper, true);
        ArtText("COOPERATIVO EM TESTE", 774, 592, 215, 32, 11, muted, true);
        // Every 150 ms the timer copies the bar value into the percent label, which stays blank in
        // marquee mode. The timer is disposed when the form closes.
        System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer { Interval = 150 }; tick.Tick += (s,e)=>percent.Text = progress.Style == ProgressBarStyle.Marquee ? "" : progress.Value + "%"; tick.Start(); FormClosed += (s,e)=>tick.Dispose();
        Button min = ArtCrop("Minimizar", 1115, 0, 40, 36); min.Click += (s, e) => WindowState = FormWindowState.Minimized;
        Button max = ArtCrop("Tamanho da janela", 1157, 0, 43, 36); max.Click += (s, e) => MessageBox.Show("O launcher usa a proporção da arte original.", "Mercenários Assault");
        Button close = ArtCrop("Fechar", 1202, 0, 52, 36);
        close.Click += (s, e) => Close();
        // The window has no border, so a left-button drag on the form background moves it by the
        // offset from where the press began.
        Point drag = Point.Empty;
        MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) drag = e.Location; };
        MouseMove += (s, e) => { if (e.Button == MouseButtons.Left) Location = new Point(Location.X + e.X - drag.X, Location.Y + e.Y - drag.Y); };
        install.Click += delegate { Run("install"); };
        import.Click += delegate { using (OpenFileDialog o = new OpenFileDialog { Filter = "Pacote do beta (*.zip)|*.zip", Title = "Selecione o ZIP do Oblevex" }) if (o.ShowDialog() == DialogResult.OK) Run("import", o.FileName); };
        check.Click += delegate { Run("check"); };
        // If the game is not installed, Yes starts an install and No opens Options. When it is
        // installed but not ready, nothing happens until a Run completes. The game starts with its
        // own folder as the working directory.
        play.Click += delegate { try { if (!Installed()) { if (MessageBox.Show("O beta ainda nao esta instalado. Deseja instalar agora?", "Oblevex Assault", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) Run("install"); else Options(); return; } if (!ready) return; Process.Start(new ProcessStartInfo(Path.Combine(Game, GameExe)) { WorkingDirectory = Game, UseShellExecute = true }); } catch (Exception e) { MessageBox.Show(e.Message); } };
        // Closing while busy asks for confirmation, and any answer other than Yes cancels the
        // close.
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy && MessageBox.Show("Uma operacao esta em andamento. Deseja sair?", "Oblevex", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) e.Cancel = true; };
        // The automatic check on first show is skipped in visual-test mode.
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "--visual-test") < 0) Shown += delegate { Run("check"); };
        SetBusy(false);
    }
    [STAThread]
    static void Main(string[] args) {
        // Sets the protocol for this process's web requests to TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // The test modes run before the mutex is taken and report through exit codes. The manifest
        // test exits 0 when version is "0.1.3", 2 for any other version and 1 on error. The patch
        // test runs Rebuild with its arguments and exits 0 or 1.
        if (args.Length == 1 && args[0] == "--test-manifest") { try { Manifest m = ReadManifest(); Environment.Exit(m.version == "0.1.3" ? 0 : 2); } catch { Environment.Exit(1); } return; }
        if (args.Length == 6 && args[0] == "--test-patch") { try { Rebuild(args[1], args[2], args[3], args[4], long.Parse(args[5])); Environment.Exit(0); } catch { Environment.Exit(1); } return; }
        // A named mutex allows one launcher at a time, and a second copy returns without showing
        // anything.
        bool created; using (Mutex mutex = new Mutex(true, "OblevexAssaultLauncher", out created)) { if (!created) return;
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            // Renders the window to a PNG in the temp folder and exits without entering the
            // message loop.
            if (Array.IndexOf(args, "--visual-test") >= 0) {
                using (Launcher capture = new Launcher()) {
                    capture.Show(); Application.DoEvents();
                    using (Bitmap image = new Bitmap(capture.Width, capture.Height)) {
                        capture.DrawToBitmap(image, new Rectangle(0, 0, image.Width, image.Height));
                        image.Save(Path.Combine(Path.GetTempPath(), "merc-launcher-arte-preview.png"), System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                return;
            }
            Directory.CreateDirectory(Home); Directory.CreateDirectory(Cache);
            // When not already running from Home, and without --preview, the launcher copies
            // itself to Home and makes a desktop shortcut through the WScript.Shell COM object. It
            // then releases the mutex so the new copy can take it, starts that copy and returns. A
            // failure shows a message and this copy carries on.
            try { string me = Path.Combine(Home, "Oblevex Launcher.exe"), current = Application.ExecutablePath; if (!Eq(current, me) && Array.IndexOf(args, "--preview") < 0) { File.Copy(current, me, true); var t = Type.GetTypeFromProgID("WScript.Shell"); dynamic sh = Activator.CreateInstance(t); var s = sh.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Oblevex Assault.lnk")); s.TargetPath = me; s.WorkingDirectory = Home; s.Save(); mutex.ReleaseMutex(); Process.Start(me); return; } }
            catch (Exception e) { MessageBox.Show("Nao foi possivel criar o atalho: " + e.Message); }
            Application.Run(new Launcher());
        }
    }
}
