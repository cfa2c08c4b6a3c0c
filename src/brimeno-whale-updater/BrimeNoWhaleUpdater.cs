/*
 * Runs in one of two modes, chosen by the command line. With the single argument --watch it
 * becomes a per-user tray process that calls UpdateEngine.CheckOnce on a timer. With any other
 * arguments it opens an installer window, which runs a check on a worker thread, copies the
 * running executable to a fixed path under local application data, writes or removes a
 * Startup-folder shortcut, and launches that copy as the watcher. Both modes share Program's paths
 * and log file. Both offer a plugin directory only when UpdateEngine.LoadableDirectory returns one
 * without throwing. A per-user named mutex keeps one watcher per user and lets the installer
 * detect it before overwriting the executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal static class Program {
    public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrimeNo", "WhaleLibrary");
    /// <summary>
    /// The installer copies itself to this path, and both the startup shortcut and StartWatch
    /// launch this copy, never the executable that is currently running.
    /// </summary>
    public static readonly string InstalledExe = Path.Combine(Root, "galtanex.exe");
    public static readonly string StartupLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "galtanex.lnk");

    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (args.Length == 1 && args[0] == "--watch") {
            bool created;
            // The mutex is requested as initially owned; created comes back false when another
            // process already made it, so this one exits. The using block keeps the mutex held for
            // the whole Application.Run, which is exactly what WatchIsRunning probes.
            using (new Mutex(true, @"Local\BrimeNoWhaleUpdater-" + Environment.UserName, out created)) {
                if (!created) return 0;
                Application.Run(new WatchContext());
            }
            return 0;
        }
        Application.Run(new InstallerForm(Root));
        return 0;
    }

    /// <summary>
    /// Creates Root on demand and swallows every exception, so a failed log write never interrupts
    /// the check or the install step that called it.
    /// </summary>
    public static void Log(string message) {
        try {
            Directory.CreateDirectory(Root);
            File.AppendAllText(Path.Combine(Root, "updater.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine, Encoding.UTF8);
        } catch { }
    }

    /// <summary>
    /// Starts the installed copy hidden. If a watcher already holds the mutex, the new process
    /// finds created false and exits at once.
    /// </summary>
    public static void StartWatch() {
        Process.Start(new ProcessStartInfo(InstalledExe, "--watch") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = Root });
    }

    /// <summary>
    /// Opens the watcher's mutex and tries to take it with a zero timeout. Failing to open means no
    /// watcher ever created it, so the result is false. A successful wait means nobody holds it, so
    /// the result is false and the mutex is released in finally. A timeout means a live owner, so
    /// the result is true. An abandoned mutex grants ownership to this caller, so it counts as
    /// acquired and not running.
    /// </summary>
    public static bool WatchIsRunning() {
        try {
            using (Mutex existing = Mutex.OpenExisting(@"Local\BrimeNoWhaleUpdater-" + Environment.UserName)) {
                bool acquired = false;
                try {
                    acquired = existing.WaitOne(0);
                    return !acquired;
                } catch (AbandonedMutexException) {
                    acquired = true;
                    return false;
                } finally {
                    if (acquired) existing.ReleaseMutex();
                }
            }
        } catch (WaitHandleCannotBeOpenedException) {
            return false;
        }
    }

    /// <summary>
    /// Creates the shortcut through the late-bound WScript.Shell COM object, setting properties by
    /// reflection and then calling Save. Both COM objects are released in finally even when a
    /// property set throws. The exception still reaches the caller, where Install's catch reports
    /// it.
    /// </summary>
    public static void CreateStartup() {
        object shellObject = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        try {
            object linkObject = shellObject.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shellObject, new object[] { StartupLink });
            try {
                Type t = linkObject.GetType();
                t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, linkObject, new object[] { InstalledExe });
                t.InvokeMember("Arguments", BindingFlags.SetProperty, null, linkObject, new object[] { "--watch" });
                t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, linkObject, new object[] { Root });
                t.InvokeMember("Description", BindingFlags.SetProperty, null, linkObject, new object[] { "从公司服务器检查鲸投插件更新" });
                t.InvokeMember("Save", BindingFlags.InvokeMethod, null, linkObject, null);
            } finally {
                Marshal.ReleaseComObject(linkObject);
            }
        } finally {
            Marshal.ReleaseComObject(shellObject);
        }
    }
}

internal sealed class InstallerForm : Form {
    private readonly string root;
    private readonly Label status = new Label();
    private readonly Label next = new Label();
    private readonly TextBox location = new TextBox();
    private readonly Button install = new Button();
    private readonly Button copy = new Button();
    private readonly Button folder = new Button();
    private readonly Button chrome = new Button();
    private readonly Button dragInstall = new Button();
    private readonly CheckBox autostart = new CheckBox();
    /// <summary>
    /// Only one drag window is kept; it is recreated only after the user has closed and disposed
    /// it.
    /// </summary>
    private DragInstallForm dragWindow;
    /// <summary>
    /// While true, RefreshDirectoryState skips probing the engine, so a directory that is being
    /// rewritten is never offered.
    /// </summary>
    private bool installing;

    /// <summary>
    /// Mirrors copy.Enabled, which only a successful probe in RefreshDirectoryState turns on.
    /// </summary>
    internal bool DirectoryReady { get { return copy.Enabled; } }
    internal string DisplayedDirectory { get { return location.Text; } }

    public InstallerForm(string installRoot) {
        root = installRoot;
        Text = "galtanex 1.0.5";
        Font = new Font("Microsoft YaHei UI", 10F);
        ClientSize = new Size(760, 540);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.White;

        Label title = new Label { Text = "安装完成后，把插件文件夹拖入 Chrome", Font = new Font(Font.FontFamily, 16F, FontStyle.Bold), Location = new Point(24, 22), Size = new Size(712, 42) };
        Label steps = new Label { Text = "1  安装 / 修复插件     →     2  开始拖拽安装     →     3  拖到 Chrome 扩展页\n已有插件也可点修复，保留原目录和浏览器中的设置。", Location = new Point(24, 73), Size = new Size(712, 58) };
        status.Location = new Point(24, 139);
        status.Size = new Size(712, 76);
        status.Padding = new Padding(12);
        status.BackColor = Color.FromArgb(241, 245, 251);
        status.AccessibleRole = AccessibleRole.StaticText;
        Label directoryLabel = new Label { Text = "Chrome 要加载的目录（校验成功后显示这台电脑的完整路径）", Location = new Point(24, 232), Size = new Size(712, 24) };
        location.ReadOnly = true;
        location.Location = new Point(24, 263);
        location.Size = new Size(712, 30);
        location.AccessibleName = "已校验的 Chrome 插件完整目录";
        autostart.Text = "登录 Windows 后自动检查更新";
        // On a first install (no installed executable) the box defaults to checked. Afterwards it
        // reflects whether the shortcut exists, so an earlier opt-out is kept.
        autostart.Checked = File.Exists(Program.InstalledExe) ? File.Exists(Program.StartupLink) : true;
        autostart.Location = new Point(24, 308);
        autostart.Size = new Size(650, 28);
        install.Text = "安装 / 修复插件";
        install.Location = new Point(24, 352);
        install.Size = new Size(220, 44);
        install.Click += Install;
        copy.Text = "备用：复制完整目录";
        copy.Location = new Point(24, 412);
        copy.Size = new Size(220, 44);
        copy.Click += CopyDirectory;
        dragInstall.Text = "开始拖拽安装";
        dragInstall.Location = new Point(256, 352);
        dragInstall.Size = new Size(232, 44);
        dragInstall.BackColor = Color.FromArgb(37, 78, 211);
        dragInstall.ForeColor = Color.White;
        dragInstall.FlatStyle = FlatStyle.Flat;
        dragInstall.Click += OpenDragInstall;
        folder.Text = "打开已校验的插件目录";
        folder.Location = new Point(500, 352);
        folder.Size = new Size(236, 44);
        folder.Click += OpenDirectory;
        next.Location = new Point(256, 412);
        next.Size = new Size(480, 78);
        next.Text = "点击“开始拖拽安装”，会打开 Chrome 和悬浮拖拽框。\n开启开发者模式，把悬浮框里的插件文件夹拖到扩展页。\n看到插件卡片后刷新鲸投网页。";
        Label footer = new Label { Text = "加载成功后刷新鲸投网页。拖拽框只提供已校验的插件目录；复制目录仅作为备用安装方式。", Location = new Point(24, 494), Size = new Size(712, 36), ForeColor = Color.FromArgb(74, 86, 108) };
        Controls.AddRange(new Control[] { title, steps, status, directoryLabel, location, autostart, install, copy, folder, dragInstall, next, footer });
        RefreshDirectoryState();
    }

    private void ShowStatus(string message, bool ready) {
        status.Text = message;
        status.ForeColor = ready ? Color.FromArgb(22, 94, 58) : Color.FromArgb(55, 69, 94);
        status.BackColor = ready ? Color.FromArgb(232, 246, 237) : Color.FromArgb(241, 245, 251);
    }

    /// <summary>
    /// Turns the three directory buttons off first, so every early return or exception leaves them
    /// disabled. They are turned back on only when LoadableDirectory returns. Each button handler
    /// calls this again and stops on false, so the directory is re-validated at click time rather
    /// than trusted from an earlier probe.
    /// </summary>
    internal bool RefreshDirectoryState() {
        copy.Enabled = false;
        folder.Enabled = false;
        dragInstall.Enabled = false;
        if (installing) {
            location.Text = "正在安装和校验，请稍候…";
            return false;
        }
        try {
            // The engine gets nulls where the check runs pass Program.Log; here it is only asked
            // for the directory, and any exception from that means not ready.
            string candidate = new UpdateEngine(root, null, null).LoadableDirectory();
            location.Text = candidate;
            copy.Enabled = true;
            folder.Enabled = true;
            dragInstall.Enabled = true;
            ShowStatus("插件文件完整，请点击“开始拖拽安装”。\n通过悬浮框拖入 Chrome，无需在文件夹窗口里选择目录。", true);
            return true;
        } catch (Exception ex) {
            location.Text = "完成安装 / 修复并校验成功后，这里会显示完整目录";
            ShowStatus("尚未准备好 Chrome 加载目录。\n" + Friendly(ex), false);
            return false;
        }
    }

    /// <summary>
    /// Maps exception types to hints, checked in order. Subclasses follow their base:
    /// FileNotFoundException is an IOException and gets the in-use hint, and ArgumentNullException
    /// gets the damaged-manifest hint. InvalidDataException text is shown as is, the same as the
    /// fallback.
    /// </summary>
    private static string Friendly(Exception error) {
        if (error is InvalidDataException) return error.Message;
        if (error is IOException) return "文件正在被其他更新任务占用，请稍后再点“安装 / 修复插件”。";
        if (error is UnauthorizedAccessException) return "当前账号无法读写安装目录，请确认安全软件未拦截后重试。";
        if (error is ArgumentException) return "插件清单已损坏，请点击“安装 / 修复插件”重新校验。";
        return error.Message;
    }

    /// <summary>
    /// If Chrome cannot be started, only the hint text changes; the drag window still opens.
    /// </summary>
    private void OpenDragInstall(object sender, EventArgs e) {
        if (!RefreshDirectoryState()) return;
        try {
            Process.Start(new ProcessStartInfo("chrome.exe", "chrome://extensions/") { UseShellExecute = true });
        } catch {
            next.Text = "请在 Chrome 手动打开 chrome://extensions/，再使用悬浮框拖入安装。";
        }
        if (dragWindow == null || dragWindow.IsDisposed) {
            dragWindow = new DragInstallForm(root);
            dragWindow.Show(this);
        } else {
            dragWindow.BringToFront();
        }
    }

    private void CopyDirectory(object sender, EventArgs e) {
        if (!RefreshDirectoryState()) return;
        try {
            // Clipboard.SetText throws ExternalException when another process holds the clipboard.
            // The fallback selects the read-only text so the user can copy it by hand.
            Clipboard.SetText(location.Text);
            next.Text = "完整目录已复制。\n在 Chrome 文件夹窗口按 Alt+D、Ctrl+V、回车，进入 extension 后点“选择文件夹”。";
        } catch (ExternalException) {
            next.Text = "剪贴板暂时被占用。请选中上方完整目录，按 Ctrl+A、Ctrl+C 复制后重试。";
            location.Focus();
            location.SelectAll();
        }
    }

    private void OpenDirectory(object sender, EventArgs e) {
        if (!RefreshDirectoryState()) return;
        try {
            // The /select, argument with a quoted path makes Explorer open the parent folder with
            // the plugin directory highlighted.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + location.Text + "\"") { UseShellExecute = true });
        } catch (Exception ex) {
            next.Text = "无法打开文件夹：" + ex.Message + "。可复制上方完整目录打开。";
        }
    }

    /// <summary>
    /// The order of steps matters. installing is set and both controls are disabled before the
    /// await, so a second click or a checkbox change cannot interleave, and the checkbox value is
    /// captured up front. installing must be cleared before the post-check refresh or the refresh
    /// would report not ready. targetWasReady tells a plugin-check failure apart from a later
    /// self-copy or shortcut failure, and the catch picks its message by it.
    /// </summary>
    private async void Install(object sender, EventArgs e) {
        installing = true;
        install.Enabled = false;
        autostart.Enabled = false;
        RefreshDirectoryState();
        bool wantsStartup = autostart.Checked;
        bool targetWasReady = false;
        try {
            ShowStatus("正在下载并校验插件文件…\n校验完成后才会启用目录复制。", false);
            // The check runs on the thread pool so the window stays responsive. The continuation
            // resumes on the UI thread through the Windows Forms synchronization context, so
            // touching controls afterward is valid.
            UpdateResult result = await Task.Run(RunInstallCheck);
            installing = false;
            targetWasReady = RefreshDirectoryState();
            if (!targetWasReady) throw new InvalidDataException("安装后完整性校验未通过，请再次修复");

            string current = Assembly.GetExecutingAssembly().Location;
            // Self-copy is skipped when the installer already runs from the installed path,
            // compared as case-insensitive full paths.
            if (!string.Equals(Path.GetFullPath(current), Path.GetFullPath(Program.InstalledExe), StringComparison.OrdinalIgnoreCase)) {
                // The executable is copied only when the installed copy is missing or its content
                // hash differs. Identical content skips the copy, and with it the running-watcher
                // check.
                if (!File.Exists(Program.InstalledExe) || UpdateEngine.Sha(File.ReadAllBytes(current)) != UpdateEngine.Sha(File.ReadAllBytes(Program.InstalledExe))) {
                    // A running watcher is the installed executable itself, so replacing it is
                    // refused until the user exits the watcher from the tray.
                    if (Program.WatchIsRunning()) throw new InvalidOperationException("旧版助手仍在运行。请右键系统托盘里的鲸投助手，选择“退出助手”，然后再次点击安装。");
                    // The new executable is written to a staging file first and then swapped in
                    // whole with File.Replace (no backup) or File.Move. The target is therefore
                    // never half-written, and the finally block removes any leftover staging file.
                    string staged = Program.InstalledExe + ".installing";
                    try {
                        File.Copy(current, staged, true);
                        if (File.Exists(Program.InstalledExe)) File.Replace(staged, Program.InstalledExe, null);
                        else File.Move(staged, Program.InstalledExe);
                    } finally {
                        if (File.Exists(staged)) File.Delete(staged);
                    }
                }
            }
            // Follows the checkbox value captured before the await; unchecking deletes an existing
            // shortcut rather than just skipping creation.
            if (wantsStartup) Program.CreateStartup();
            else if (File.Exists(Program.StartupLink)) File.Delete(Program.StartupLink);
            // The watcher is started even when autostart is off, so updates run for the current
            // session.
            Program.StartWatch();

            ShowStatus("插件 " + result.Version + " 校验成功，自动更新助手已安装。\n下一步：点击“开始拖拽安装”，把插件文件夹拖入 Chrome。", true);
            install.Text = "再次检查 / 修复";
        } catch (Exception error) {
            // Cleared here as well so the refresh below actually probes the directory instead of
            // showing the in-progress text.
            installing = false;
            RefreshDirectoryState();
            ShowStatus(targetWasReady
                ? "插件文件已校验完整，助手设置尚未完成。\n请从系统托盘退出旧助手后重试。原因：" + error.Message
                : "插件尚未安装完整。\n" + Friendly(error), false);
            Program.Log("安装 / 修复提示：" + error.Message);
        } finally {
            installing = false;
            install.Enabled = true;
            autostart.Enabled = true;
        }
    }

    /// <summary>
    /// Runs on the thread pool; this engine gets Program.Log so check progress and errors reach the
    /// log file.
    /// </summary>
    private UpdateResult RunInstallCheck() {
        return new UpdateEngine(root, null, Program.Log).CheckOnce();
    }
}

/// <summary>
/// Runs the tray-only watcher. The 300000 ms interval gives a check every five minutes, and the
/// constructor also runs one immediately.
/// </summary>
internal sealed class WatchContext : ApplicationContext {
    private readonly NotifyIcon tray = new NotifyIcon { Icon = SystemIcons.Information, Text = "深蓝鲸投插件自动更新", Visible = true };
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300000 };
    /// <summary>
    /// Prevents overlapping checks. Timer ticks, menu clicks, double-clicks and the continuation
    /// after the await all run on the UI thread, so a plain bool suffices.
    /// </summary>
    private bool running;

    public WatchContext() {
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("立即检查更新", null, delegate { Check(true); });
        // Launching the installed executable without arguments opens the installer window from
        // that copy.
        menu.Items.Add("打开插件安装助手", null, delegate { Process.Start(new ProcessStartInfo(Program.InstalledExe) { UseShellExecute = true }); });
        menu.Items.Add("打开插件目录", null, delegate {
            try {
                string usable = new UpdateEngine(Program.Root, null, null).LoadableDirectory();
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + usable + "\"") { UseShellExecute = true });
            } catch (Exception error) { tray.ShowBalloonTip(4000, "请先修复插件", error.Message, ToolTipIcon.Warning); }
        });
        // Only the shortcut is removed; this watcher keeps running until the user exits it.
        menu.Items.Add("关闭开机启动", null, delegate { if (File.Exists(Program.StartupLink)) File.Delete(Program.StartupLink); tray.ShowBalloonTip(3500, "已关闭开机启动", "此次仍运行；可选择退出助手。", ToolTipIcon.Info); });
        // Stops the timer and hides and disposes the icon so it does not linger in the tray.
        // ExitThread ends Application.Run in Main, whose using block then disposes the mutex.
        menu.Items.Add("退出助手", null, delegate { timer.Stop(); tray.Visible = false; tray.Dispose(); ExitThread(); });
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += delegate { Check(true); };
        timer.Tick += delegate { Check(false); };
        timer.Start();
        Check(false);
    }

    /// <summary>
    /// visible is true for user-started checks. A successful result shows a balloon only when
    /// visible or when Status is "updated". Errors are always logged but shown only when visible.
    /// IOException is logged as a postponement, since the timer keeps retrying.
    /// </summary>
    private async void Check(bool visible) {
        if (running) return;
        running = true;
        try {
            UpdateResult result = await Task.Run(delegate { return new UpdateEngine(Program.Root, null, Program.Log).CheckOnce(); });
            tray.Text = "鲸投插件 " + result.Version + " · 自动更新";
            if (visible || result.Status == "updated") tray.ShowBalloonTip(4000, "鲸投插件更新", result.Message, ToolTipIcon.Info);
        } catch (IOException error) {
            Program.Log("暂缓更新：" + error.Message);
            if (visible) tray.ShowBalloonTip(4000, "本次未更新", error.Message + "；稍后自动重试。", ToolTipIcon.Warning);
        } catch (Exception error) {
            Program.Log("更新失败：" + error.Message);
            if (visible) tray.ShowBalloonTip(4000, "本次未更新", error.Message, ToolTipIcon.Warning);
        } finally {
            running = false;
        }
    }
}

/// <summary>
/// Create calls LoadableDirectory, so it throws instead of building a payload for an unverified
/// directory; BeginDrag catches that.
/// </summary>
internal static class DragInstallPayload {
    public static DataObject Create(string root) {
        string path = new UpdateEngine(root, null, null).LoadableDirectory();
        DataObject data = new DataObject();
        data.SetData(DataFormats.FileDrop, true, new string[] { path });
        // The shell's Preferred DropEffect format carries a 4-byte integer stream.
        // DragDropEffects.Copy is 1, so on little-endian Windows the stream holds 01 00 00 00,
        // which asks the drop target to copy rather than move.
        data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes((int)DragDropEffects.Copy)));
        return data;
    }

    /// <summary>
    /// Builds a DragSize rectangle centred on the press point. With a 4x4 drag size and a press at
    /// (100,50), the rectangle spans x 98 to 101. A move to (102,50) falls outside it and returns
    /// true.
    /// </summary>
    public static bool BeyondThreshold(Point start, Point current) {
        Size threshold = SystemInformation.DragSize;
        return !new Rectangle(start.X - threshold.Width / 2, start.Y - threshold.Height / 2, threshold.Width, threshold.Height).Contains(current);
    }
}

internal sealed class DragInstallForm : Form {
    private readonly string root;
    private readonly Label tile = new Label();
    private readonly Label message = new Label();
    /// <summary>
    /// The press point in tile coordinates. It is cleared on mouse-up and when a drag starts, so
    /// one press starts at most one drag.
    /// </summary>
    private Point? pressed;

    public DragInstallForm(string installRoot) {
        root = installRoot;
        Text = "鲸投插件 · 拖入 Chrome";
        ClientSize = new Size(368, 246);
        Font = new Font("Microsoft YaHei UI", 10F);
        BackColor = Color.White;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ShowInTaskbar = true;
        TopMost = true;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.Manual;
        Rectangle area = Screen.PrimaryScreen.WorkingArea;
        // Width and Height are the outer size set from ClientSize, so the window sits 24 pixels
        // inside the bottom-right corner of the primary screen's working area.
        Location = new Point(area.Right - Width - 24, area.Bottom - Height - 24);

        Label instruction = new Label { Text = "在 Chrome 扩展页开启“开发者模式”，\n再按住下方蓝色块，拖到扩展页中间。", Location = new Point(16, 16), Size = new Size(336, 52) };
        tile.Text = "鲸投插件文件夹\n按住这里，拖到 Chrome";
        tile.TextAlign = ContentAlignment.MiddleCenter;
        tile.Font = new Font(Font.FontFamily, 12F, FontStyle.Bold);
        tile.Location = new Point(16, 82);
        tile.Size = new Size(336, 86);
        tile.BackColor = Color.FromArgb(37, 78, 211);
        tile.ForeColor = Color.White;
        tile.Cursor = Cursors.Hand;
        tile.AccessibleName = "拖动已校验的鲸投插件文件夹到 Chrome 扩展管理页";
        message.Location = new Point(16, 182);
        message.Size = new Size(336, 54);
        message.Text = "看到 Chrome 出现鲸投插件卡片后，再刷新鲸投网页。";
        tile.MouseDown += delegate(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left) pressed = e.Location; };
        tile.MouseUp += delegate { pressed = null; };
        tile.MouseMove += delegate(object sender, MouseEventArgs e) {
            if (e.Button == MouseButtons.Left && pressed.HasValue && DragInstallPayload.BeyondThreshold(pressed.Value, e.Location)) {
                pressed = null;
                BeginDrag();
            }
        };
        Controls.AddRange(new Control[] { instruction, tile, message });
    }

    /// <summary>
    /// Builds the payload at drag time, so the directory is re-validated just before the drag.
    /// DoDragDrop blocks until the drop ends and returns the effect the target accepted; None means
    /// nothing took it. Any exception, including a failed validation, shows the repair hint and is
    /// logged.
    /// </summary>
    private void BeginDrag() {
        try {
            DataObject payload = DragInstallPayload.Create(root);
            message.Text = "拖到 Chrome 的扩展管理页中间，然后松开鼠标。";
            DragDropEffects effect = tile.DoDragDrop(payload, DragDropEffects.Copy);
            message.Text = effect == DragDropEffects.None
                ? "此次未完成拖入，可以再次拖动。请先在 Chrome 开启开发者模式。"
                : "目录已交给目标窗口。请确认 Chrome 已出现鲸投插件卡片；未出现时请查看 Chrome 的提示。";
        } catch (Exception error) {
            message.Text = "插件尚未准备好，请回到助手点“安装 / 修复插件”。";
            Program.Log("拖拽前校验失败：" + error.Message);
        }
    }
}
