/*
 * Runs a frameless installer window that fetches a release archive, verifies it and installs
 * either the user or the operations edition. The constructor builds a fixed 96-DPI layout and
 * picks the install folder. Install then runs the pipeline under a per-product named mutex.
 * Download calls Resolve to check the manifest on every attempt and hashes the finished file.
 * Extract checks every entry before writing any of them. The user edition then launches the
 * package's entry program, and the operations edition is staged and swapped into place. The shared
 * flags busy, activated and done, together with the stop token, decide whether the window may
 * close and what the action button does.
 */
using Microsoft.Win32;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Linq;
/// <summary>
/// All UI work, network access and file operations share the one stop token and the state flags
/// declared below.
/// </summary>
class InstallerForm : Form
{
    /// <summary>
    /// One client is shared by every request. It is built through CreateHttp, so the TLS setting is
    /// applied before the first call.
    /// </summary>
    static readonly HttpClient http = CreateHttp();
    readonly ReleaseConfig config;
    readonly Image hero, brand;
    readonly Label status = new Label();
    readonly BrandProgress progress = new BrandProgress();
    readonly Button action = new BrandButton();
    readonly TextBox installPath = new TextBox();
    readonly Button browse = new Button();
    readonly CheckBox shortcut = new BrandCheckBox();
    readonly ToolTip pathTip = new ToolTip();
    /// <summary>
    /// Cancelled only from FormClosing while busy and not yet activated. Manifest requests, chunk
    /// reads and writes, retry delays and the extract loop all observe it.
    /// </summary>
    readonly CancellationTokenSource stop = new CancellationTokenSource();
    /// <summary>
    /// busy covers the whole of Install, activated marks the point after which closing is refused,
    /// and done turns the action button into a close button.
    /// </summary>
    bool busy, activated, done;
    readonly bool automatic;
    readonly bool canChangeInstallPath;
    string cacheDirectory;
    public InstallerForm(ReleaseConfig c, bool auto)
    {
        config = c; automatic = auto;
        // The decoded image is copied into a new Bitmap, because an image from Image.FromStream
        // needs its stream to stay open and this stream is disposed at once.
        using (var stream = typeof(Program).Assembly.GetManifestResourceStream("iceblue-wings.jpg"))
        using (var image = Image.FromStream(stream))
            hero = new Bitmap(image);
        using (var stream = typeof(Program).Assembly.GetManifestResourceStream("brand.png"))
        using (var image = Image.FromStream(stream))
            brand = ValriVexPalette.BrandImage(image);

        Text = "工某" + (c.product == "operations" ? "运维端" : "用户端") + "安装";
        Font = new Font("Microsoft YaHei UI", 12.5f, FontStyle.Regular, GraphicsUnit.Pixel);
        ForeColor = ValriVexPalette.Ink;
        AutoScaleDimensions = new SizeF(96f, 96f);
        // Automatic scaling is off because the Load handler scales the design coordinates by
        // CurrentDpi itself.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(960, 640);
        FormBorderStyle = FormBorderStyle.None;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        DoubleBuffered = true;
        BackColor = ValriVexPalette.Board;
        BackgroundImageLayout = ImageLayout.Stretch;
        var title = new PictureBox { Left = 12, Top = 7, Width = 80, Height = 18, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
        using (var stream = typeof(Program).Assembly.GetManifestResourceStream("brand.png"))
            if (stream != null)
                using (var image = Image.FromStream(stream))
                    title.Image = ValriVexPalette.BrandImage(image);
        var minimize = new Button { Text = "—", Left = 892, Top = 2, Width = 28, Height = 28, FlatStyle = FlatStyle.Flat, BackColor = Color.Transparent, AccessibleName = "最小化" };
        var close = new Button { Text = "×", Left = 924, Top = 2, Width = 28, Height = 28, FlatStyle = FlatStyle.Flat, BackColor = Color.Transparent, Font = new Font("Segoe UI", 16f, FontStyle.Regular, GraphicsUnit.Pixel), AccessibleName = "关闭" };
        minimize.FlatAppearance.BorderSize = 0; close.FlatAppearance.BorderSize = 0;
        minimize.Click += (sender, e) => WindowState = FormWindowState.Minimized;
        close.Click += (sender, e) => Close();
        var product = new Label { Text = "安装工某", Left = 568, Top = 166, Width = 350, Height = 44, Font = new Font("Microsoft YaHei UI", 28f, FontStyle.Bold, GraphicsUnit.Pixel), BackColor = Color.Transparent };
        var edition = new Label { Text = (c.product == "operations" ? "运维端" : "用户端") + " · " + c.version, Left = 568, Top = 216, Width = 350, Height = 20, Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Regular, GraphicsUnit.Pixel), ForeColor = ValriVexPalette.Muted, BackColor = Color.Transparent };
        status.SetBounds(568, 462, 350, 52); status.Text = ""; status.BackColor = ValriVexPalette.Panel; status.ForeColor = ValriVexPalette.Muted;
        progress.SetBounds(568, 450, 350, 4); progress.Visible = false;
        action.SetBounds(568, 536, 350, 44);
        action.Text = "下载安装"; action.FlatStyle = FlatStyle.Flat; action.FlatAppearance.BorderSize = 0;
        action.BackColor = ValriVexPalette.Accent; action.ForeColor = Color.White; action.Font = new Font("Microsoft YaHei UI", 12.5f, FontStyle.Regular, GraphicsUnit.Pixel); action.Cursor = Cursors.Hand;
        // The rounded region is rebuilt on every resize. Its radius is 6 px at 96 DPI and grows
        // with DPI, for example 9 px at 144 DPI.
        action.Resize += (sender, e) => { using (var path = BrandButton.Rounded(new RectangleF(0, 0, action.Width, action.Height), 6f * CurrentDpi / 96f)) action.Region = new Region(path); };
        AcceptButton = action;
        minimize.TabStop = close.TabStop = false;
        // The same button starts the install and, once done is set, closes the window.
        action.Click += async (sender, e) => { if (done) Close(); else await Install(); };
        string existing = null;
        // Reads the install location already registered under the edition's per-user uninstall
        // key. It becomes the default path and, for operations, locks the path.
        using (var key = Registry.CurrentUser.OpenSubKey(c.product == "operations" ? OperationsKey : @"Software\Microsoft\Windows\CurrentVersion\Uninstall\6cfea8b6-f1a0-5857-841f-08d06fe5b00b"))
            if (key != null) existing = key.GetValue("InstallLocation") as string;
        // Precedence: an acceptance root first (operations uses it directly, user nests three
        // folders below it), then the registered location, then Programs under
        // LocalApplicationData with the edition folder name.
        installPath.Text = c.acceptanceRoot != null
            ? (c.product == "operations" ? c.acceptanceRoot : Path.Combine(c.acceptanceRoot, "veldaro-windows-client-acceptance", "online-bootstrap", "install"))
            : existing ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", c.product == "operations" ? "工某运维端" : "工某");
        var pathLabel = new Label { Text = "安装位置", Left = 568, Top = 274, Width = 350, Height = 24, BackColor = Color.Transparent };
        installPath.SetBounds(580, 318, 260, 24); installPath.ReadOnly = true;
        installPath.BorderStyle = BorderStyle.None;
        installPath.BackColor = ValriVexPalette.Hover;
        installPath.ForeColor = ValriVexPalette.Muted;
        var folderIcon = new PictureBox { Left = 544, Top = 319, Width = 14, Height = 14, Visible = false, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
        using (var icon = typeof(Program).Assembly.GetManifestResourceStream("folder.png"))
        using (var source = Image.FromStream(icon))
            folderIcon.Image = new Bitmap(source);
        browse.SetBounds(850, 308, 64, 44);
        browse.Text = "更改"; browse.FlatStyle = FlatStyle.Flat; browse.FlatAppearance.BorderSize = 0;
        browse.BackColor = Color.Transparent; browse.Cursor = Cursors.Hand;
        // The path can be changed only without an acceptance root. For operations it also requires
        // that no registered install exists, so an upgrade keeps its folder.
        canChangeInstallPath = c.acceptanceRoot == null && (c.product != "operations" || existing == null);
        browse.Enabled = canChangeInstallPath;
        installPath.TextChanged += (sender, e) => pathTip.SetToolTip(installPath, installPath.Text);
        pathTip.SetToolTip(installPath, installPath.Text);
        browse.Click += (sender, e) =>
        {
            using (var dialog = new FolderBrowserDialog { Description = "选择工某安装位置", SelectedPath = installPath.Text })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    var folder = c.product == "operations" ? "工某运维端" : "工某";
                    // If the chosen folder already ends in the edition folder name (ignoring case
                    // and a trailing separator), it is used as is. Otherwise that name is
                    // appended, so D:\Apps becomes D:\Apps plus the name.
                    installPath.Text = string.Equals(Path.GetFileName(dialog.SelectedPath.TrimEnd(Path.DirectorySeparatorChar)), folder, StringComparison.OrdinalIgnoreCase)
                        ? dialog.SelectedPath : Path.Combine(dialog.SelectedPath, folder);
                }
        };
        shortcut.SetBounds(568, 386, 350, 26); shortcut.Text = "创建桌面快捷方式";
        shortcut.Checked = true;
        shortcut.BackColor = ValriVexPalette.Panel;
        var footer = new Label { Text = "工某桌面端", Left = 568, Top = 610, Width = 350, Height = 20, ForeColor = ValriVexPalette.Muted, BackColor = Color.Transparent };
        Controls.AddRange(new Control[] { title, minimize, close, product, edition, pathLabel, folderIcon, installPath, browse, shortcut, status, progress, action, footer });
        // Closing is always cancelled while busy. Before activation it also cancels stop, so
        // Install unwinds and its finally block closes the window once stop is set.
        FormClosing += (s, e) => { if (busy) { if (activated) e.Cancel = true; else { stop.Cancel(); e.Cancel = true; } } };
        Load += (sender, e) =>
        {
            // Scale multiplies every control's bounds. ClientSize is then set from the design
            // size, so at 144 DPI the window becomes 1440×960.
            var scale = CurrentDpi / 96f;
            Scale(new SizeF(scale, scale));
            ClientSize = new Size((int)(960f * scale), (int)(640f * scale));
            CenterToScreen();
        };
        // Automatic runs start installing as soon as the window first appears.
        Shown += async (s, e) => { if (automatic) await Install(); };
    }
    /// <summary>
    /// Reads the horizontal DPI from a fresh Graphics on every call.
    /// </summary>
    float CurrentDpi { get { using (var graphics = CreateGraphics()) return graphics.DpiX; } }
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // After default handling, a hit-test message that reports the client area over the top 32
        // design pixels is changed to report the caption instead. This lets the borderless window
        // be dragged by its title strip.
        if (m.Msg == 0x84 && (int)m.Result == 1 && PointToClient(new Point(unchecked((int)m.LParam.ToInt64()))).Y < 32f * CurrentDpi / 96f) m.Result = new IntPtr(2);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var scale = CurrentDpi / 96f;
        // Everything is painted with the panel colour first; the hero image is then drawn on the
        // left part of the window.
        using (var panel = new SolidBrush(ValriVexPalette.Panel)) e.Graphics.FillRectangle(panel, e.ClipRectangle);
        var rect = new RectangleF(0, 36f * scale, 528f * scale, 604f * scale);
        // Cover scaling uses the larger ratio so the image fills the 528×604 area and the overflow
        // is clipped. A 1000×800 image at 96 DPI gives max(0.528, 0.755) = 0.755, so it is drawn
        // 755×604 at x = -113.5. Horizontal overflow is centred, and vertical overflow is shifted
        // 60% upward.
        var imageScale = Math.Max(rect.Width / hero.Width, rect.Height / hero.Height);
        // Saving and restoring the graphics state removes the clip again, so the brand, text and
        // lines drawn afterwards are not limited to the hero area.
        var state = e.Graphics.Save();
        e.Graphics.SetClip(rect);
        e.Graphics.DrawImage(hero, rect.X + (rect.Width - hero.Width * imageScale) / 2f,
            rect.Y + (rect.Height - hero.Height * imageScale) * .6f,
            hero.Width * imageScale, hero.Height * imageScale);
        e.Graphics.Restore(state);
        e.Graphics.DrawImage(brand, 40f * scale, 76f * scale, 140f * scale, 32f * scale);
        using (var font = new Font("Microsoft YaHei UI", 16f * scale, FontStyle.Regular, GraphicsUnit.Pixel))
        using (var text = new SolidBrush(Color.FromArgb(193, 198, 205))) e.Graphics.DrawString("短视频工业化系统", font, text, 40f * scale, 123f * scale);
        using (var line = new Pen(ValriVexPalette.Line))
        {
            e.Graphics.DrawLine(line, 0, 36f * scale, ClientSize.Width, 36f * scale);
            e.Graphics.DrawRectangle(line, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            // Draws the rounded field behind the path box and the browse button. It uses the same
            // top and 44 px height as browse, scaled.
            using (var field = BrandButton.Rounded(new RectangleF(568 * scale, 308 * scale, 350 * scale, 44 * scale), 5f * scale))
            using (var fieldBrush = new SolidBrush(ValriVexPalette.Hover))
            {
                e.Graphics.FillPath(fieldBrush, field);
                e.Graphics.DrawPath(line, field);
            }
        }
    }
    protected override void Dispose(bool disposing)
    {
        // Releases the two bitmaps this form created for its own painting.
        if (disposing) { if (hero != null) hero.Dispose(); if (brand != null) brand.Dispose(); }
        base.Dispose(disposing);
    }
    /// <summary>
    /// Clamps the value to 0–100 before it reaches the progress control.
    /// </summary>
    void Report(int value, string message) { progress.Visible = true; progress.Value = Math.Max(0, Math.Min(100, value)); status.Text = message; }
    public async Task Install()
    {
        // Re-entrancy guard: a second click, or Shown in automatic mode, does nothing while an
        // install is running.
        if (busy) return;
        busy = true; action.Text = "正在下载"; action.Enabled = false; browse.Enabled = false; shortcut.Enabled = false;
        // Outcomes: cancellation sets exit code 2. Any other failure sets exit code 1, records the
        // error, shows the window, re-enables retry and shows a dialog unless this is an automatic
        // acceptance run. The finally block closes the window after cancellation and after every
        // automatic acceptance run.
        try
        {
            // The cache directory comes from InstallerStorage using the install path, product,
            // version and expected hash.
            cacheDirectory = InstallerStorage.CacheDirectory(installPath.Text, config.product, config.version, config.sha256);
            Directory.CreateDirectory(cacheDirectory);
            // The Local\ prefix scopes the mutex to the session. WaitOne(0) does not wait, so a
            // second installer for the same product fails at once.
            using (var mutex = new Mutex(false, @"Local\VeldaroInstaller-" + config.product))
            {
                if (!mutex.WaitOne(0)) throw new Exception("另一个安装程序正在运行");
                try
                {
                // The archive stays in the cache after a failure, so a retry can reuse it when
                // Download finds its size and hash still match.
                string archive = Path.Combine(cacheDirectory, "package.zip");
                await Download(archive);
                stop.Token.ThrowIfCancellationRequested();
                Report(77, "正在准备安装"); string extracted = Path.Combine(cacheDirectory, "payload");
                await Task.Run(() => Extract(archive, extracted), stop.Token);
                stop.Token.ThrowIfCancellationRequested();
                // An interactive user install hands off to the package's own setup program and
                // mirrors its exit code. It then closes the window without reaching the done or
                // Record steps.
                if (config.product == "user" && !automatic)
                {
                    activated = true;
                    Report(82, "正在打开安装程序"); action.Text = "正在安装";
                    // The shortcut choice is passed only as an opt-out flag when the box is
                    // unchecked.
                    var arguments = "--install-on-ready --install-dir=\"" + installPath.Text + "\"" + (shortcut.Checked ? "" : " --no-desktop-shortcut");
                    if (config.acceptanceRoot != null)
                        arguments += " --acceptance-profile=online-bootstrap --acceptance-root=\"" + config.acceptanceRoot + "\"";
                    // The debug port is forwarded only in acceptance mode and only when it is
                    // between 1 and 65535.
                    if (config.acceptanceRoot != null && config.acceptanceDebugPort > 0 && config.acceptanceDebugPort < 65536)
                        arguments += " --remote-debugging-port=" + config.acceptanceDebugPort;
                    var wizardInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(extracted, config.entry), arguments);
                    wizardInfo.WorkingDirectory = extracted; wizardInfo.UseShellExecute = false;
                    // The child process gets a temporary directory inside the cache directory.
                    InstallerStorage.ConfigureTemporaryDirectory(wizardInfo, InstallerStorage.TemporaryDirectory(cacheDirectory));
                    using (var wizard = System.Diagnostics.Process.Start(wizardInfo))
                    {
                        await Task.Run(() => wizard.WaitForExit());
                        Environment.ExitCode = wizard.ExitCode;
                    }
                    // busy is cleared before Close, so FormClosing does not cancel the close.
                    busy = false; Close();
                    return;
                }
                activated = true;
                Report(85, "正在安装");
                // Automatic user installs run silently. The operations install is synchronous file
                // work, so it runs on a worker thread to keep the UI responsive.
                if (config.product == "user")
                    await InstallUser(extracted);
                else
                { var destination = installPath.Text; var desktop = shortcut.Checked; await Task.Run(() => InstallOperations(extracted, destination, desktop)); }
                Report(100, "安装完成"); done = true; action.Text = "完成"; action.Enabled = true;
                // The cache is removed only after success, and errors are ignored. A failed run
                // keeps the verified archive for the next retry.
                try { Directory.Delete(cacheDirectory, true); } catch { }
                Environment.ExitCode = 0; Record(true, null);
                // Both flags are cleared first so that FormClosing lets the automatic close
                // through.
                if (automatic) { activated = false; busy = false; Close(); }
                }
                finally { mutex.ReleaseMutex(); }
            }
        }
        catch (OperationCanceledException) { status.Text = "安装已取消"; Environment.ExitCode = 2; }
        catch (Exception error) { Show(); status.Text = "安装未完成"; Environment.ExitCode = 1; Record(false, error.Message); action.Text = "重试"; action.Enabled = true; shortcut.Enabled = true; browse.Enabled = canChangeInstallPath; if (!automatic || config.acceptanceRoot == null) BrandDialog.Show(this, error.Message, "工某安装", MessageBoxButtons.OK); }
        finally { activated = false; busy = false; if (!done) browse.Enabled = canChangeInstallPath; if (stop.IsCancellationRequested || (automatic && config.acceptanceRoot != null)) Close(); }
    }
    /// <summary>
    /// Does nothing without an acceptance root. Otherwise it writes the result JSON next to that
    /// root. temporaryDirectory is null when the failure happened before the cache directory was
    /// computed.
    /// </summary>
    void Record(bool passed, string error)
    {
        if (config.acceptanceRoot == null) return;
        File.WriteAllText(config.acceptanceRoot + ".result.json", new JavaScriptSerializer().Serialize(new { passed, error, installDirectory = installPath.Text, cacheDirectory, temporaryDirectory = cacheDirectory == null ? null : InstallerStorage.TemporaryDirectory(cacheDirectory) }), System.Text.Encoding.UTF8);
    }
    /// <summary>
    /// Sets TLS 1.2 for the whole process. The 90-second Timeout covers SendAsync only up to the
    /// response headers in Download, which is why each body read has its own timeout there.
    /// </summary>
    static HttpClient CreateHttp() { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; return new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = TimeSpan.FromSeconds(90) }; }
    /// <summary>
    /// Fetches the release manifest. It requires HTTPS unless an acceptance run targets a loopback
    /// address.
    /// </summary>
    async Task<Manifest> Resolve()
    {
        var manifestUri = new Uri(config.manifestUrl);
        if (manifestUri.Scheme != Uri.UriSchemeHttps && !(config.acceptanceRoot != null && manifestUri.IsLoopback)) throw new IntegrityException("安装服务地址无效");
        using (var request = new HttpRequestMessage(HttpMethod.Get, manifestUri))
        {
            // The ticket header is sent only when a ticket is configured.
            if (!string.IsNullOrEmpty(config.ticket)) request.Headers.Add("X-Installer-Ticket", config.ticket);
            using (var response = await http.SendAsync(request, stop.Token))
            {
                response.EnsureSuccessStatusCode();
                var body = await response.Content.ReadAsStringAsync();
                // The limit counts characters of the fully read body, not bytes.
                if (body.Length > 65536) throw new IntegrityException("安装清单异常");
                var serializer = new JavaScriptSerializer();
                // The response must be a JSON object with a data property; ConvertToType maps that
                // value onto Manifest.
                var wrapper = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(body);
                if (!wrapper.ContainsKey("data")) throw new IntegrityException("无法取得安装清单");
                var value = serializer.ConvertToType<Manifest>(wrapper["data"]);
                // Product, version, size and hash must all equal the values built into this
                // installer (the hash ignoring case). A manifest for any other release is rejected
                // before its download URL is used.
                if (value.product != config.product || value.version != config.version ||
                    value.fileSize != config.fileSize ||
                    !string.Equals(value.checksumSha256, config.sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IntegrityException("安装版本与发布清单不一致，请重新获取安装程序");
                var downloadUri = new Uri(value.downloadUrl);
                if (downloadUri.Scheme != Uri.UriSchemeHttps && !(config.acceptanceRoot != null && downloadUri.IsLoopback)) throw new IntegrityException("下载地址无效");
                return value;
            }
        }
    }
    /// <summary>
    /// Returns the SHA-256 as lowercase hex with no separators; for example, bytes AB 01 become
    /// "ab01".
    /// </summary>
    static string Hash(string file)
    {
        using (var stream = File.OpenRead(file))
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Up to three attempts, each resuming from the .download file. Integrity failures end the loop
    /// at once. Other errors wait 1 s and then 2 s between attempts, and the third failure is
    /// wrapped in a message for the user.
    /// </summary>
    async Task Download(string target)
    {
        if (File.Exists(target))
        {
            // A finished archive from an earlier run is reused only when both its size and hash
            // match; otherwise it is deleted.
            if (new FileInfo(target).Length == config.fileSize && string.Equals(Hash(target), config.sha256, StringComparison.OrdinalIgnoreCase)) return;
            File.Delete(target);
        }
        var partial = target + ".download";
        // A same-length file may already be complete; it must pass the final
        // cryptographic check rather than be skipped on size alone.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // A partial file larger than the expected size cannot be resumed, so it is
                // discarded and the download starts over.
                var existing = File.Exists(partial) ? new FileInfo(partial).Length : 0L;
                if (existing > config.fileSize) { File.Delete(partial); existing = 0; }
                // The space check is based on the full size and the bytes already on disk.
                InstallerStorage.RequireSpace(Path.GetDirectoryName(target), InstallerStorage.DownloadBytesRequired(config.fileSize, existing), "下载磁盘");
                Report(2, "正在连接下载服务");
                // The manifest is fetched again on every attempt, so each retry checks the release
                // and URL again.
                var manifest = await Resolve();
                // A partial file already at full length skips the network and goes straight to
                // hashing.
                if (existing < config.fileSize)
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Get, manifest.downloadUrl))
                    {
                    // Requests from the current length to the end, for example bytes=4000- after
                    // 4000 bytes.
                    if (existing > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existing, null);
                    using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stop.Token))
                    {
                    response.EnsureSuccessStatusCode();
                    // A 206 reply must echo the requested start and the full file size. A 200
                    // reply restarts at zero, and the output file is then created fresh instead of
                    // appended.
                    if (response.StatusCode == HttpStatusCode.PartialContent)
                    {
                        var range = response.Content.Headers.ContentRange;
                        if (range == null || range.From != existing || range.Length != config.fileSize) throw new IntegrityException("下载分段校验失败");
                    }
                    else if (response.StatusCode == HttpStatusCode.OK) existing = 0;
                    else throw new IntegrityException("下载响应异常");
                    using (var source = await response.Content.ReadAsStreamAsync())
                    {
                        using (var output = new FileStream(partial, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            byte[] buffer = new byte[256 * 1024]; long written = existing;
                            while (true)
                            {
                                int count;
                                // Each read gets a 90-second timer linked to stop. A stalled
                                // connection raises a cancellation that the generic catch retries,
                                // because stop itself is not cancelled.
                                using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                                {
                                    cancel.CancelAfter(TimeSpan.FromSeconds(90));
                                    count = await source.ReadAsync(buffer, 0, buffer.Length, cancel.Token);
                                }
                                if (count == 0) break;
                                written += count;
                                // Stops a server from sending more bytes than the release size.
                                if (written > config.fileSize) throw new IntegrityException("下载文件大小异常");
                                await output.WriteAsync(buffer, 0, count, stop.Token);
                                // Maps download progress onto 3–72. Half of 100 MB gives 3 + 34 =
                                // 37 and "50%". The long arithmetic avoids overflow on large
                                // files.
                                Report(3 + (int)(written * 69 / config.fileSize), "正在下载 " + (written * 100 / config.fileSize) + "%");
                            }
                            // A stream that ends early raises IOException, so the next attempt
                            // resumes from the bytes already written.
                            if (written != config.fileSize) throw new IOException("下载中断");
                        }
                    }
                    }
                    }
                }
                // The whole partial file is hashed, so bad bytes anywhere in a resumed download
                // are caught. A mismatch deletes the file and is not retried.
                Report(74, "正在校验文件");
                var observed = await Task.Run(() => Hash(partial)); // keep the loading animation rendering
                if (!string.Equals(observed, config.sha256, StringComparison.OrdinalIgnoreCase)) { File.Delete(partial); throw new IntegrityException("安装包校验失败，请重新下载"); }
                // The target name is assigned only after the hash has matched.
                File.Move(partial, target);
                return;
            }
            catch (IntegrityException) { throw; }
            catch (Exception error)
            {
                // Any failure after cancellation surfaces as OperationCanceledException, so
                // Install reports a cancellation rather than an error.
                if (stop.IsCancellationRequested) throw new OperationCanceledException();
                if (attempt == 2) throw new Exception("下载未完成，请检查网络后重试。", error);
                await Task.Delay(1000 * (attempt + 1), stop.Token);
            }
        }
    }
    /// <summary>
    /// First pass validates every entry without writing. Only then is the old payload deleted,
    /// space checked and the archive written out. config.entry must exist afterwards.
    /// </summary>
    void Extract(string archive, string destination)
    {
        // The trailing separator stops a sibling such as payload2 from passing the prefix test.
        string root = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        using (var zip = ZipFile.OpenRead(archive))
        {
            if (zip.Entries.Count < 1 || zip.Entries.Count > 100000) throw new IntegrityException("安装包文件数量异常");
            long uncompressed = 0;
            foreach (var entry in zip.Entries)
            {
                string name = entry.FullName.Replace('/', Path.DirectorySeparatorChar), output = Path.GetFullPath(Path.Combine(destination, name));
                // Rejects entries that resolve outside the destination, names containing a colon,
                // and entries whose Unix file-type bits in the high word mark a symbolic link.
                if (!output.StartsWith(root, StringComparison.OrdinalIgnoreCase) || name.Contains(":") || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new IntegrityException("安装包包含无效路径");
                // Declared sizes are summed with overflow checking and capped at 12 GiB in total.
                uncompressed = checked(uncompressed + entry.Length);
                if (uncompressed > 12L * 1024 * 1024 * 1024) throw new IntegrityException("安装包解压大小异常");
            }
            if (Directory.Exists(destination)) Directory.Delete(destination, true);
            // Requires the total uncompressed size plus a 64 MiB margin on the parent of the
            // destination.
            InstallerStorage.RequireSpace(Path.GetDirectoryName(destination), checked(uncompressed + InstallerStorage.Margin), "解压磁盘");
            Directory.CreateDirectory(destination);
            foreach (var entry in zip.Entries)
            {
                string output = Path.GetFullPath(Path.Combine(destination, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                stop.Token.ThrowIfCancellationRequested();
                // Entries with an empty Name are directory entries and only create the folder.
                if (entry.Name.Length == 0) { Directory.CreateDirectory(output); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(output));
                entry.ExtractToFile(output, true);
            }
        }
        if (!File.Exists(Path.Combine(destination, config.entry))) throw new IntegrityException("安装包缺少主程序");
    }
    /// <summary>
    /// Runs the package's setup program silently. In acceptance mode it also passes the profile and
    /// the same nested install folder the constructor uses. A nonzero exit code counts as failure.
    /// </summary>
    async Task InstallUser(string extracted)
    {
        var arguments = "--silent";
        if (config.acceptanceRoot != null)
            arguments += " --acceptance-profile=online-bootstrap --acceptance-root=\"" + config.acceptanceRoot + "\" --install-dir=\"" + Path.Combine(config.acceptanceRoot, "veldaro-windows-client-acceptance", "online-bootstrap", "install") + "\"";
        var info = new System.Diagnostics.ProcessStartInfo(Path.Combine(extracted, config.entry), arguments);
        info.WorkingDirectory = extracted; info.UseShellExecute = false;
        // The parent of the extracted folder is the cache directory, so the temporary directory
        // matches the one used by the interactive hand-off.
        InstallerStorage.ConfigureTemporaryDirectory(info, InstallerStorage.TemporaryDirectory(Path.GetDirectoryName(extracted)));
        using (var p = System.Diagnostics.Process.Start(info)) { await Task.Run(() => p.WaitForExit());
        if (p.ExitCode != 0) throw new Exception("安装未完成，可重新运行安装程序重试"); }
        // Outside acceptance mode, the location the setup program registered must contain the main
        // executable. Start Menu and Desktop shortcuts are then created and the program is
        // started.
        if (config.acceptanceRoot == null)
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\6cfea8b6-f1a0-5857-841f-08d06fe5b00b"))
            {
                string location = key == null ? null : key.GetValue("InstallLocation") as string;
                if (location == null || !File.Exists(Path.Combine(location, "客小工.exe"))) throw new Exception("未找到已安装的工某程序");
                Shortcuts(Path.Combine(location, "客小工.exe"), "工某", location, true);
                System.Diagnostics.Process.Start(Path.Combine(location, "客小工.exe"))?.Dispose();
            }
    }
    /// <summary>
    /// The uninstall key, marker file and display and shortcut name that InstallOperations writes and
    /// UninstallOperations removes.
    /// </summary>
    const string OperationsKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VeldaroOperations", OperationsMarker = ".veldaro-operations", OperationsName = "工某运维端";
    /// <summary>
    /// Replaces the installed operations edition by building a complete staged copy, then swapping
    /// it in with two directory moves. The previous copy is restored if the swap fails.
    /// </summary>
    void InstallOperations(string extracted, string chosenDestination, bool desktop)
    {
        // An acceptance root overrides the folder chosen in the window.
        string destination = Path.GetFullPath(config.acceptanceRoot ?? chosenDestination);
        string drive = Path.GetPathRoot(destination);
        // Refuses a drive root, for example D:\, after trimming trailing separators from both
        // sides.
        if (destination.TrimEnd(Path.DirectorySeparatorChar) == drive.TrimEnd(Path.DirectorySeparatorChar)) throw new Exception("请选择独立的程序安装目录");
        // The GUID suffix gives each run its own staging and backup folders beside the
        // destination.
        string generation = Guid.NewGuid().ToString("N"), staged = destination + ".staging-" + generation, previous = destination + ".previous-" + generation;
        // A non-empty destination is accepted only if it holds the marker file written by an
        // earlier install.
        if (Directory.Exists(destination) && Directory.GetFileSystemEntries(destination).Length > 0 && !File.Exists(Path.Combine(destination, OperationsMarker))) throw new Exception("安装目录包含其他文件，请先移走这些文件后重试");
        long required = 0;
        foreach (var file in Directory.GetFiles(extracted, "*", SearchOption.AllDirectories)) required = checked(required + new FileInfo(file).Length);
        // Space needed is the payload size plus this executable plus a 64 MiB margin.
        required = checked(required + new FileInfo(Application.ExecutablePath).Length + InstallerStorage.Margin);
        InstallerStorage.RequireSpace(Path.GetDirectoryName(destination), required, "安装磁盘");
        // Any running copy of the installed entry program is asked to exit before files are
        // touched.
        CloseInstalledOperations(Path.Combine(destination, config.entry));
        if (Directory.Exists(staged)) Directory.Delete(staged, true);
        // Verify and stage the complete release before changing the current files.
        Directory.CreateDirectory(staged);
        // Relative paths are taken by cutting the extracted prefix and one separator, so extracted
        // must have no trailing separator.
        foreach (var folder in Directory.GetDirectories(extracted, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(Path.Combine(staged, folder.Substring(extracted.Length + 1)));
        foreach (var file in Directory.GetFiles(extracted, "*", SearchOption.AllDirectories)) File.Copy(file, Path.Combine(staged, file.Substring(extracted.Length + 1)), true);
        // This installer copies itself into the release as its uninstaller, which the registered
        // UninstallString runs with --uninstall.
        File.Copy(Application.ExecutablePath, Path.Combine(staged, "卸载工某运维端.exe"), true);
        // The marker holds the installed version and allows this folder to be reused next time.
        File.WriteAllText(Path.Combine(staged, OperationsMarker), config.version);
        if (Directory.Exists(previous)) Directory.Delete(previous, true);
        bool moved = false;
        try
        {
            if (Directory.Exists(destination)) { Directory.Move(destination, previous); moved = true; }
            Directory.Move(staged, destination);
        }
        catch
        {
            // The old copy is moved back only if it had been moved aside and nothing took its
            // place.
            if (moved && !Directory.Exists(destination)) Directory.Move(previous, destination);
            throw new Exception("运维端正在运行或安装目录不可写，请关闭后重试");
        }
        // Registration, shortcuts and launch are skipped in acceptance mode.
        if (config.acceptanceRoot == null)
        using (var key = Registry.CurrentUser.CreateSubKey(OperationsKey))
        {
            key.SetValue("DisplayName", OperationsName); key.SetValue("DisplayVersion", config.version); key.SetValue("Publisher", "Veldaro");
            key.SetValue("InstallLocation", destination); key.SetValue("UninstallString", "\"" + Path.Combine(destination, "卸载工某运维端.exe") + "\" --uninstall");
            key.SetValue("NoModify", 1); key.SetValue("NoRepair", 1);
            Shortcuts(Path.Combine(destination, config.entry), OperationsName, destination, desktop);
            System.Diagnostics.Process.Start(Path.Combine(destination, config.entry));
        }
        // Removing the previous copy is best-effort; a leftover backup does not fail the install.
        try { if (Directory.Exists(previous)) Directory.Delete(previous, true); } catch { }
    }
    /// <summary>
    /// Removes the registered operations edition (--uninstall): closes its running entry program as the
    /// installer does, then removes its shortcuts, the folder that holds the marker and the key.
    /// </summary>
    public static void UninstallOperations(string entry)
    {
        string location;
        using (var key = Registry.CurrentUser.OpenSubKey(OperationsKey)) location = key == null ? null : key.GetValue("InstallLocation") as string;
        if (location == null || !File.Exists(Path.Combine(location, OperationsMarker))) throw new Exception("未找到已安装的工某运维端");
        CloseInstalledOperations(Path.Combine(location, entry));
        foreach (var link in ShortcutRoots().Select(root => Path.Combine(root, OperationsName + ".lnk")))
            if (File.Exists(link)) File.Delete(link);
        // Windows keeps the running uninstaller's own file locked, so there a command started as it
        // exits removes the rest of the folder.
        try { Directory.Delete(location, true); }
        catch (Exception) when (Environment.OSVersion.Platform == PlatformID.Win32NT)
        { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c ping -n 3 localhost >nul & rmdir /s /q \"" + location + "\"") { CreateNoWindow = true, UseShellExecute = false }); }
        Registry.CurrentUser.DeleteSubKeyTree(OperationsKey, false);
    }
    /// <summary>
    /// Finds processes with the same name whose main module path equals the executable. Processes
    /// it cannot inspect count as unmatched. It asks the matches to close their main windows and
    /// waits, never killing them. Any that remain cause an exception asking the user to quit.
    /// </summary>
    static void CloseInstalledOperations(string executable)
    {
        var installed = new System.Collections.Generic.List<System.Diagnostics.Process>();
        try
        {
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
            {
                bool matched = false;
                try { matched = !process.HasExited && string.Equals(Path.GetFullPath(process.MainModule.FileName), Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase); }
                catch { }
                if (matched) installed.Add(process); else process.Dispose();
            }
            foreach (var process in installed)
                try { if (!process.HasExited && process.MainWindowHandle != IntPtr.Zero) process.CloseMainWindow(); } catch { }
            // One 30-second deadline is shared by all matches, so the total wait never exceeds 30
            // seconds.
            var limit = DateTime.UtcNow.AddSeconds(30);
            foreach (var process in installed)
            {
                int remaining = Math.Max(0, (int)(limit - DateTime.UtcNow).TotalMilliseconds);
                if (!process.HasExited && !process.WaitForExit(remaining)) throw new Exception("请先退出工某运维端，再点击重试。本地任务和账号记录会保留。");
            }
        }
        finally { foreach (var process in installed) process.Dispose(); }
    }
    /// <summary>
    /// Uses the WScript.Shell COM object through dynamic to write name.lnk files, overwriting any
    /// existing shortcut of that name.
    /// </summary>
    static void Shortcuts(string executable, string name, string directory, bool desktop)
    {
        // Start Menu and optional Desktop shortcuts are best-effort.
        try { Type type = Type.GetTypeFromProgID("WScript.Shell"); dynamic shell = Activator.CreateInstance(type);
        // The Start Menu Programs folder is always used. The Desktop entry is skipped by comparing
        // paths when desktop is false.
        foreach (var root in ShortcutRoots()) { if (!desktop && root == Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)) continue; dynamic link = shell.CreateShortcut(Path.Combine(root, name + ".lnk")); link.TargetPath = executable; link.WorkingDirectory = directory; link.Save(); } } catch { }
    }
    /// <summary>
    /// The folders that Shortcuts writes to and the uninstall clears: the Start Menu's Programs folder
    /// and the Desktop.
    /// </summary>
    static string[] ShortcutRoots() { return new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs"), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) }; }
}
