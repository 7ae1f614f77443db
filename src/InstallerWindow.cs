/*
 * Runs a borderless, scaled installer window that wraps a setup program embedded in this assembly
 * and runs it silently. The window layout is read from an embedded XAML canvas, and its named
 * controls are bound in the constructor. A consent check box gates the install button, and an
 * optional dialog lets the user pick a folder, which is checked by DriveWarning. InstallAsync then
 * hands off to RunInstaller on a worker thread. RunInstaller extracts the payload into a temp
 * folder, checks it against an embedded SHA-256 value, runs it and returns its exit code. The
 * shared flags running and finished, together with status.Tag, decide which controls
 * RefreshActions enables.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace ParaCubeInstaller {
    internal sealed class InstallerWindow : Window {
        private const string AppTitle = "参数魔方云平台";
        /// <summary>
        /// 256 MiB, which is 268,435,456 bytes; DriveWarning rejects drives with less free space
        /// than this.
        /// </summary>
        private const long RecommendedFreeBytes = 256L * 1024 * 1024;

        private readonly Canvas canvas;
        private readonly CheckBox consent;
        private readonly Button install;
        private readonly Button custom;
        private readonly Button close;
        private readonly TextBlock status;
        private readonly ProgressBar progress;

        /// <summary>
        /// Null until the custom-install dialog confirms a folder; while null, no /DIR switch is
        /// passed to the setup program.
        /// </summary>
        private string selectedDirectory;
        /// <summary>
        /// True only while InstallAsync awaits the setup program; it blocks closing, Escape and
        /// every action button.
        /// </summary>
        private bool running;
        /// <summary>
        /// Set once the setup program exits with 0 or 3010; after that the install button closes
        /// the window.
        /// </summary>
        private bool finished;

        internal InstallerWindow() {
            Title = AppTitle + " 安装程序";
            Icon = LoadImage("logo.png");
            FontFamily = new FontFamily("Microsoft YaHei UI");
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brushes.Transparent;
            AllowsTransparency = true;

            var workArea = SystemParameters.WorkArea;
            const double designWidth = 1448, designHeight = 1086;
            // Fits the design size inside the work area with a margin, but never above 80%. For a
            // 1920×1040 work area the ratios are 1.30 and 0.936, so the cap gives 1158.4×868.8.
            // For 1366×728 the height ratio of 0.648 wins, giving about 939×704.
            var scale = Math.Min(0.80, Math.Min((workArea.Width - 32) / designWidth, (workArea.Height - 24) / designHeight));
            Width = designWidth * scale;
            Height = designHeight * scale;
            MaxWidth = workArea.Width;
            MaxHeight = workArea.Height;

            // The XAML must define every name looked up below; Get casts FindName's result, so a
            // missing name gives null and the later member access throws.
            using (var stream = Resource("Window.xaml")) {
                canvas = (Canvas)XamlReader.Load(stream);
            }
            // The Viewbox stretches the fixed-size design canvas uniformly to whatever size the
            // window takes.
            Content = new Viewbox {
                Child = canvas,
                Stretch = Stretch.Uniform
            };

            Get<Image>("Artwork").Source = LoadImage("artwork.png");
            Get<Image>("Logo").Source = Icon;
            consent = Get<CheckBox>("Consent");
            progress = Get<ProgressBar>("Progress");
            status = Get<TextBlock>("Status");
            install = Get<Button>("Install");
            custom = Get<Button>("Custom");
            close = Get<Button>("Exit");

            Get<Border>("TitleBar").MouseLeftButtonDown += (_, e) => {
                if (e.ClickCount == 2) {
                    ToggleMaximize();
                    return;
                }
                // DragMove is skipped when maximized, so a single click on the title bar of a
                // maximized window does nothing.
                if (WindowState == WindowState.Normal)
                    DragMove();
            };
            Get<Button>("Minimize").Click += (_, __) => WindowState = WindowState.Minimized;
            Get<Button>("Maximize").Click += (_, __) => ToggleMaximize();
            close.Click += (_, __) => Close();
            // Cancelling the close while running keeps the window from closing mid-install; this
            // covers every close path, including the system shortcut.
            Closing += (_, e) => { e.Cancel = running; };

            PreviewKeyDown += (_, e) => {
                if (e.Key == Key.Escape && !running)
                    Close();
            };
            consent.Checked += (_, __) => RefreshActions();
            consent.Unchecked += (_, __) => RefreshActions();
            Get<Button>("Agreement").Click += (_, __) => ShowAgreement();
            custom.Click += (_, __) => ShowOptions();
            install.Click += async (_, __) => {
                // After a successful install, the same button acts as a finish button.
                if (finished) { Close(); return; }
                await InstallAsync();
            };

            CheckEnvironment();
            RefreshActions();
        }

        /// <summary>
        /// Returns null when the name is absent, and throws InvalidCastException when the element
        /// has another type.
        /// </summary>
        private T Get<T>(string name) where T : class { return (T)canvas.FindName(name); }

        /// <summary>
        /// The caller owns and must dispose the returned stream. A missing resource throws, so the
        /// window fails to build rather than showing blanks.
        /// </summary>
        internal static Stream Resource(string name) {
            var stream = typeof(InstallerWindow).Assembly.GetManifestResourceStream(name);
            if (stream == null) throw new InvalidDataException("安装程序缺少资源 " + name);
            return stream;
        }

        private static BitmapImage LoadImage(string name) {
            using (var stream = Resource(name)) {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole image at once, so the stream can be disposed right
                // after; Freeze lets the bitmap be shared and used off the UI thread.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        private static readonly Brush Ink = BrushOf(0x10, 0x18, 0x2E);
        private static readonly Brush Blue = BrushOf(0x19, 0x6C, 0xE8);
        private static readonly Brush Paper = BrushOf(0xF0, 0xF6, 0xFF);

        private static Brush BrushOf(byte red, byte green, byte blue) {
            var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
            brush.Freeze();
            return brush;
        }

        private void ToggleMaximize() { WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; }

        /// <summary>
        /// Checks the 32-bit and then the 64-bit registry view for an existing install location,
        /// and returns the first one that names an existing folder, without a trailing backslash.
        /// Otherwise it falls back to a folder under Program Files (x86).
        /// </summary>
        private static string DefaultDirectory() {
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 }) {
                using (var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var key = local.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\123456789_is1")) {
                    var value = key == null ? null : key.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrWhiteSpace(value) && Directory.Exists(value))
                        return value.TrimEnd('\\');
                }
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "参数魔方");
        }

        /// <summary>
        /// Returns null when the location is usable, or else a user-facing message. Paths must be
        /// absolute with a drive letter. For example, "D:relative" fails the third-character test,
        /// "C:\a:b" fails the search for a second colon, and "C:\" passes the format checks but is
        /// rejected as a bare drive root. A non-ready drive or a network drive is refused, and so
        /// is one with less than RecommendedFreeBytes free.
        /// </summary>
        private static string DriveWarning(string location) {
            try {
                if (string.IsNullOrWhiteSpace(location) || location.Length < 3 || location[1] != ':' ||
                    location[2] != '\\' || location.IndexOfAny(Path.GetInvalidPathChars()) >= 0 ||
                    location.IndexOfAny(new[] { '"', '*', '?', '<', '>', '|' }) >= 0 ||
                    location.IndexOf(':', 2) >= 0)
                    return "请选择本地磁盘上的完整文件夹路径。";
                var full = Path.GetFullPath(location);
                var root = Path.GetPathRoot(full);
                var drive = new DriveInfo(root);
                if (drive.DriveType == DriveType.Network || !drive.IsReady) return "所选磁盘不可用，请选择本地磁盘。";
                if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase)) return "请选择磁盘下的文件夹。";
                if (drive.AvailableFreeSpace < RecommendedFreeBytes) return "可用磁盘空间不足，请至少预留 256 MB。";
            } catch (ArgumentException) {
                return "安装路径无效，请重新选择。";
            } catch (IOException) {
                return "无法读取磁盘信息，请重新选择。";
            } catch (UnauthorizedAccessException) {
                return "无法访问所选磁盘。";
            }
            return null;
        }

        private void CheckEnvironment() {
            // Checks the folder that will actually be used, the chosen one or else the default,
            // and only updates the banner; it never blocks installing.
            var warning = DriveWarning(selectedDirectory ?? DefaultDirectory());
            Get<TextBlock>("EnvironmentText").Text = warning == null ? "磁盘检测正常" : "请检查安装磁盘";
            Get<TextBlock>("EnvironmentDetail").Text = warning == null ? "已检查本地磁盘空间" : "可在自定义安装中更改";
            var border = Get<Border>("CheckIcon");
            border.Background = warning == null ? BrushOf(0x35, 0xC0, 0x82) : BrushOf(0xDA, 0x88, 0x21);
            ((System.Windows.Shapes.Path)border.Child).Data = Geometry.Parse(warning == null ? "M0 7 L7 14 L19 0" : "M0 0 V14 M0 20 V21");
        }

        private void RefreshActions() {
            // IsChecked is a nullable bool, so an indeterminate state counts as not accepted.
            var accepted = consent.IsChecked == true;
            install.IsEnabled = !running && (finished || accepted);
            custom.IsEnabled = !running && !finished;
            consent.IsEnabled = !running && !finished;
            close.IsEnabled = !running;
            // The ready text is written only while nothing else has claimed the status line;
            // Status and a confirmed folder set Tag to stop these default messages from
            // overwriting theirs.
            if (!running && !finished && progress.Value == 0 && status.Tag == null)
                status.Text = accepted ? "准备就绪 · 可以开始安装" : "准备就绪 · 请阅读并同意许可协议";
        }

        /// <summary>
        /// Builds an owned modal window clamped to the work area, using this window's font and
        /// icon.
        /// </summary>
        private Window CreateDialog(string title, double width, double height) {
            var workArea = SystemParameters.WorkArea;
            return new Window {
                Owner = this, Title = title,
                Width = Math.Min(width, workArea.Width - 32), Height = Math.Min(height, workArea.Height - 32),
                Background = Paper, Foreground = Ink, FontFamily = FontFamily, FontSize = 15,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false, Icon = Icon
            };
        }

        private static Button DialogButton(string label, bool primary = false) {
            return new Button {
                Content = label, Padding = new Thickness(16, 6, 16, 6), MinHeight = 34,
                Background = primary ? Blue : Brushes.White, Foreground = primary ? Brushes.White : Ink,
                BorderBrush = primary ? Blue : BrushOf(0xA7, 0xBE, 0xDD)
            };
        }

        private void ShowAgreement() {
            string text;
            // The license is read from an embedded text resource each time the dialog opens.
            using (var reader = new StreamReader(Resource("license.txt"))) text = reader.ReadToEnd();
            var dialog = CreateDialog("应用许可协议", 760, 600);
            var panel = new DockPanel { Margin = new Thickness(22) };
            var accept = DialogButton("关闭", true);
            // Being both Cancel and Default, the close button responds to both Enter and Escape.
            accept.IsCancel = true;
            accept.IsDefault = true;
            accept.HorizontalAlignment = HorizontalAlignment.Right;
            accept.Margin = new Thickness(0, 15, 0, 0);
            accept.Click += (_, __) => dialog.Close();
            DockPanel.SetDock(accept, Dock.Bottom);
            panel.Children.Add(accept);
            panel.Children.Add(new TextBox {
                Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(12)
            });
            dialog.Content = panel;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Edits the install folder in a modal dialog. The folder is validated on confirm, and only
        /// a valid folder is stored in selectedDirectory, normalised to a full path without a
        /// trailing backslash.
        /// </summary>
        private void ShowOptions() {
            var dialog = CreateDialog("自定义安装", 670, 255);
            var panel = new StackPanel { Margin = new Thickness(22) };
            panel.Children.Add(new TextBlock { Text = "安装位置", FontWeight = FontWeights.Bold, FontSize = 19 });
            var row = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            var path = new TextBox { Text = selectedDirectory ?? DefaultDirectory(), Padding = new Thickness(8, 6, 8, 6) };
            var browse = DialogButton("浏览…");
            browse.Margin = new Thickness(10, 0, 0, 0);
            browse.Click += (_, __) => {
                using (var folder = new WinForms.FolderBrowserDialog()) {
                    folder.Description = "选择参数魔方的安装文件夹";
                    if (Directory.Exists(path.Text)) folder.SelectedPath = path.Text;
                    // NativeOwner hands the WPF dialog's handle to the WinForms folder picker, so
                    // the picker is modal to the dialog.
                    if (folder.ShowDialog(new NativeOwner(dialog)) == WinForms.DialogResult.OK)
                        path.Text = folder.SelectedPath;
                }
            };
            DockPanel.SetDock(browse, Dock.Right);
            row.Children.Add(browse);
            // Added after the docked browse button, so as the DockPanel's last child the text box
            // fills the remaining width.
            row.Children.Add(path);
            panel.Children.Add(row);
            var hint = new TextBlock { Margin = new Thickness(0, 9, 0, 0), TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(hint);
            var buttons = new StackPanel {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0)
            };
            var cancel = DialogButton("取消"); cancel.IsCancel = true;
            var confirm = DialogButton("确认位置", true); confirm.IsDefault = true;
            confirm.Margin = new Thickness(10, 0, 0, 0);
            confirm.Click += (_, __) => {
                var warning = DriveWarning(path.Text.Trim());
                // An invalid folder keeps the dialog open and shows the reason in red below the
                // path.
                if (warning != null) { hint.Text = warning; hint.Foreground = Brushes.DarkRed; return; }
                selectedDirectory = Path.GetFullPath(path.Text.Trim()).TrimEnd('\\');
                dialog.DialogResult = true;
            };
            hint.Text = "确认位置后，点击主窗口的一键安装。";
            buttons.Children.Add(cancel); buttons.Children.Add(confirm);
            panel.Children.Add(buttons);
            dialog.Content = panel;
            // Only a confirmed folder refreshes the disk banner and claims the status line through
            // Tag.
            if (dialog.ShowDialog() == true) {
                CheckEnvironment();
                status.Tag = true;
                status.Text = "安装位置 · " + selectedDirectory;
                status.ToolTip = selectedDirectory;
            }
        }

        private async Task InstallAsync() {
            // Re-entry guard: a second click, or a click after success or without consent, does
            // nothing.
            if (running || finished || consent.IsChecked != true) return;
            var directory = selectedDirectory ?? DefaultDirectory();
            var warning = DriveWarning(directory);
            // A bad target drive opens the folder dialog instead of starting; the user must press
            // install again after choosing.
            if (warning != null) { Status(warning); ShowOptions(); return; }

            running = true; RefreshActions();
            progress.IsIndeterminate = true;
            Status("正在准备安装文件…");
            // A fresh GUID-named temp folder keeps concurrent or repeated runs apart, and it lets
            // ExtractPayload use CreateNew.
            var staging = Path.Combine(Path.GetTempPath(), "ParaCube-Setup-" + Guid.NewGuid().ToString("N"));
            var logPath = Path.Combine(staging, "setup.log");
            string failureLog = null;
            try {
                // RunInstaller blocks until the setup program exits, so it runs on the thread
                // pool; progress messages are marshalled back to the UI thread with
                // Dispatcher.Invoke.
                var exitCode = await Task.Run(() => RunInstaller(staging, logPath, selectedDirectory, message =>
                    Dispatcher.Invoke(() => Status(message))));
                // 3010 is the code that /RESTARTEXITCODE asks the setup program to return when a
                // restart is needed, so it also counts as success.
                finished = exitCode == 0 || exitCode == 3010;
                if (finished) {
                    progress.Value = 100;
                    Status(exitCode == 3010 ? "安装完成 · 请重启电脑" : "安装完成 · 可从开始菜单打开参数魔方");
                    Get<TextBlock>("InstallLabel").Text = "完成";
                    Get<System.Windows.Shapes.Path>("InstallGlyph").Data = Geometry.Parse("M0 12 L10 22 L30 0");
                    custom.Visibility = Visibility.Collapsed;
                } else if (exitCode == 2 || exitCode == 5) {
                    Status("安装已取消 · 可以重新尝试");
                } else {
                    failureLog = SaveFailureLog(logPath);
                    Status("安装未完成 · 错误代码 " + exitCode);
                    ShowFailure("安装程序返回错误代码 " + exitCode + "。", failureLog);
                }
            } catch (Win32Exception exception) {
                // Native error 1223 from starting the process is treated as the user cancelling;
                // any other start failure shows an error without a log.
                if (exception.NativeErrorCode == 1223) Status("安装已取消 · 可以重新尝试");
                else { Status("无法启动安装程序"); ShowFailure(exception.Message, null); }
            } catch (Exception exception) {
                // The log is copied out before the finally block deletes the staging folder.
                failureLog = SaveFailureLog(logPath);
                Status("安装未完成");
                ShowFailure(exception.Message, failureLog);
            } finally {
                DeleteStaging(staging);
                progress.IsIndeterminate = false;
                running = false;
                RefreshActions();
            }
        }

        /// <summary>
        /// Setting Tag marks the status line as owned, so RefreshActions stops replacing it with
        /// the ready text.
        /// </summary>
        private void Status(string message) { status.Tag = true; status.Text = message; status.ToolTip = message; }

        /// <summary>
        /// Extracts and verifies the payload, runs it with silent-install switches, and blocks
        /// until it exits. The extracted executable is deleted afterwards whether or not anything
        /// failed; the log and the folder are left for the caller.
        /// </summary>
        internal static int RunInstaller(string staging, string logPath, string directory, Action<string> updateStatus) {
            Directory.CreateDirectory(staging);
            var setupPath = Path.Combine(staging, "ParaCube-original.exe");
            try {
                ExtractPayload(setupPath);
                updateStatus("正在安装 · 请在 Windows 提示时确认权限");
                var arguments = InstallArguments(logPath, directory);
                using (var process = Process.Start(new ProcessStartInfo {
                    FileName = setupPath, Arguments = arguments, WorkingDirectory = staging, UseShellExecute = false
                })) {
                    // Process.Start can return null without throwing; that case is turned into an
                    // IOException, which reaches the general failure handler.
                    if (process == null) throw new IOException("无法启动内置安装程序。");
                    process.WaitForExit();
                    return process.ExitCode;
                }
            } finally {
                try { File.Delete(setupPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Paths are wrapped in double quotes so spaces survive; the value is not escaped. With
        /// directory null, the setup program picks its own location.
        /// </summary>
        internal static string InstallArguments(string logPath, string directory) {
            var arguments = "/SP- /LANG=chs /VERYSILENT /NORESTART /RESTARTEXITCODE=3010 /LOG=" + Quote(logPath);
            if (directory != null) arguments += " /DIR=" + Quote(directory);
            return arguments;
        }

        private static string Quote(string value) { return "\"" + value + "\""; }

        /// <summary>
        /// Streams the embedded executable through SHA-256 into a new file, then compares its hex
        /// digest with the embedded expected value. On a mismatch it throws, and the file is still
        /// left on disk for the caller to delete.
        /// </summary>
        internal static void ExtractPayload(string destination) {
            using (var input = Resource("original.exe"))
            using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var sha = SHA256.Create())
            using (var reader = new StreamReader(Resource("payload.sha256")))
            using (var cryptoStream = new CryptoStream(output, sha, CryptoStreamMode.Write)) {
                input.CopyTo(cryptoStream);
                // FlushFinalBlock must run before Hash is read; until then the hash is not final.
                cryptoStream.FlushFinalBlock();
                // BitConverter gives "AB-CD-…"; removing the dashes leaves 64 hex characters,
                // which are compared without regard to case with the trimmed expected text.
                var actual = BitConverter.ToString(sha.Hash).Replace("-", "");
                if (!string.Equals(actual, reader.ReadToEnd().Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("内置安装文件校验失败。");
            }
        }

        /// <summary>
        /// Copies the setup log to a per-user folder under a random ten-hex-character name so it
        /// outlives the staging cleanup. It returns null when there is no log or the copy fails.
        /// </summary>
        private static string SaveFailureLog(string original) {
            if (!File.Exists(original)) return null;
            try {
                var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ParaCube", "SetupLogs");
                Directory.CreateDirectory(directory);
                var name = "setup-" + Guid.NewGuid().ToString("N").Substring(0, 10) + ".log";
                var path = Path.Combine(directory, name);
                File.Copy(original, path);
                return path;
            } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
        }

        private static void DeleteStaging(string staging) {
            try {
                // Directory.Delete is not recursive, so any other file still in the folder makes
                // it throw; that exception is swallowed and the folder stays.
                File.Delete(Path.Combine(staging, "setup.log"));
                Directory.Delete(staging);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private void ShowFailure(string reason, string logPath) {
            var detail = logPath == null ? reason : reason + "\n\n安装日志：\n" + logPath;
            MessageBox.Show(this, detail, "安装未完成", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Adapts a WPF window to the WinForms owner interface by reading its native handle on each
        /// call.
        /// </summary>
        private sealed class NativeOwner : WinForms.IWin32Window {
            private readonly Window window;
            public NativeOwner(Window window) { this.window = window; }
            public IntPtr Handle => new WindowInteropHelper(window).Handle;
        }
    }
}
