/*
 * Installs and removes a per-user helper that copies itself into a local programs folder, writes a
 * model catalog, and registers a Start menu shortcut, an uninstall entry and a custom URL
 * protocol, while Configuration edits the config file under CODEX_HOME. Main dispatches on the
 * command line (--open, --remove-after, --uninstall, --quiet, or no switch for the interactive
 * window). SetupForm runs connect, disconnect and restart one at a time through the shared busy
 * flag and operation token. CodexApplication must succeed before CodexExecutable or
 * DesktopExecutable are read, because it is what sets them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VeldeRex;

internal static class Setup
{
    private const string Product = "VeldeRex";
    private const string Version = "1.5.2";
    /// <summary>
    /// Package family name used to look up the installed packaged app; CodexApplication returns it
    /// joined by "!" to the manifest's application Id.
    /// </summary>
    private const string Family = "OpenAI.Codex_2p2nqsd0c76g0";
    private static readonly string DirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "VeldeRex");
    private static readonly string InstalledExe = Path.Combine(DirectoryPath, "VeldeRex.exe");
    private static readonly string Catalog = Path.Combine(DirectoryPath, "models.json");
    private static readonly string StatePath = Path.Combine(DirectoryPath, "configuration-state.json");
    /// <summary>
    /// CODEX_HOME overrides the default folder under the user profile; ConfigPath resolves it to a
    /// full path once, at type initialization.
    /// </summary>
    private static readonly string CodexHome = Environment.GetEnvironmentVariable("CODEX_HOME") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
    private static readonly string ConfigPath = Path.Combine(Path.GetFullPath(CodexHome), "config.toml");
    private static readonly string Shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "VeldeRex.lnk");
    private static readonly string PreferencesPath = Path.Combine(DirectoryPath, "preferences.json");
    private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\VeldeRex";
    private const string ProtocolPath = @"Software\Classes\ixvelia-codex";
    /// <summary>
    /// Both paths stay null until a call to CodexApplication succeeds.
    /// </summary>
    private static string CodexExecutable;
    private static string DesktopExecutable;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern int GetPackagesByPackageFamily(string family, ref uint count, IntPtr names, ref uint length, IntPtr buffer);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern int GetPackagePathByFullName(string package, ref uint length, StringBuilder path);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern void SHChangeNotify(uint eventId, uint flags, string item, string other);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
    /// <summary>
    /// Only exactly two arguments with the protocol URL, with or without a trailing slash, pass;
    /// anything else makes Main return 1 before any UI appears.
    /// </summary>
    internal static bool ValidOpenArguments(string[] args) => args.Length == 2 && args[0] == "--open" && (args[1] == "ixvelia-codex://open" || args[1] == "ixvelia-codex://open/");
    /// <summary>
    /// Finds the first installed package of Family, reads its AppxManifest.xml, sets both
    /// executable paths and returns "family!Id"; it throws when no package is installed or the
    /// manifest lacks Id or Executable.
    /// </summary>
    private static string CodexApplication()
    {
        uint count = 0, length = 0;
        // The first call, with null buffers, only queries sizes: 122 (ERROR_INSUFFICIENT_BUFFER)
        // with count above zero means packages exist and count and length now hold the needed
        // sizes.
        int result = GetPackagesByPackageFamily(Family, ref count, IntPtr.Zero, ref length, IntPtr.Zero);
        if (result != 122 || count == 0) throw new InvalidOperationException("Install Codex Desktop first.");
        // names holds count pointers and buffer holds length UTF-16 characters, hence two bytes
        // each; checked makes an overflow throw instead of allocating too little.
        IntPtr names = Marshal.AllocHGlobal(checked((int)count * IntPtr.Size));
        IntPtr buffer = Marshal.AllocHGlobal(checked((int)length * 2));
        try
        {
            if (GetPackagesByPackageFamily(Family, ref count, names, ref length, buffer) != 0) throw new IOException("Could not find the installed Codex Desktop package.");
            // When several packages of the family are installed, only the first full name is used.
            string package = Marshal.PtrToStringUni(Marshal.ReadIntPtr(names))!;
            uint pathLength = 0;
            // Size query: the result is ignored and pathLength is filled in for the second call.
            GetPackagePathByFullName(package, ref pathLength, null);
            var packagePath = new StringBuilder((int)pathLength);
            if (GetPackagePathByFullName(package, ref pathLength, packagePath) != 0) throw new IOException("Could not locate Codex Desktop.");
            // A null resolver and prohibited DTD processing keep the manifest load from pulling in
            // external content.
            var manifest = new System.Xml.XmlDocument { XmlResolver = null };
            using (var reader = System.Xml.XmlReader.Create(Path.Combine(packagePath.ToString(), "AppxManifest.xml"), new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit }))
                manifest.Load(reader);
            // Matching on local-name() makes the lookup independent of the manifest's XML
            // namespaces.
            var application = manifest.SelectSingleNode("//*[local-name()='Applications']/*[local-name()='Application']");
            if (application == null || application.Attributes["Id"] == null) throw new IOException("The Codex application registration is unavailable.");
            // Built from a fixed layout inside the package and not checked for existence here.
            CodexExecutable = Path.Combine(packagePath.ToString(), "app", "resources", "codex.exe");
            if (application.Attributes["Executable"] == null) throw new IOException("The Codex application executable is unavailable.");
            DesktopExecutable = Path.GetFullPath(Path.Combine(packagePath.ToString(), application.Attributes["Executable"].Value.Replace('/', Path.DirectorySeparatorChar)));
            // The resolved path must stay inside the package folder, so "..\x.exe" fails; the
            // appended separator stops a sibling folder sharing the same prefix from passing.
            if (!DesktopExecutable.StartsWith(packagePath.ToString() + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(DesktopExecutable))
                throw new IOException("The Codex application path is invalid.");
            return Family + "!" + application.Attributes["Id"]!.Value;
        }
        finally
        {
            // Freed in finally so an exception in the lookup does not leak either unmanaged
            // buffer.
            Marshal.FreeHGlobal(names);
            Marshal.FreeHGlobal(buffer);
        }
    }
    /// <summary>
    /// Reachability check only: redirects are not followed, so a 3xx counts as failure like any
    /// other non-2xx status, and the body is never read.
    /// </summary>
    private static async Task CheckGateway()
    {
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using var client = new HttpClient(handler);
        client.Timeout = TimeSpan.FromSeconds(20);
        client.DefaultRequestHeaders.UserAgent.ParseAdd(Product.Replace(' ', '-') + "-Setup/" + Version);
        using var response = await client.GetAsync("https://ixvelia.example/connect/codex");
        if (!response.IsSuccessStatusCode) throw new IOException("IXVELIA is unavailable. Please try again.");
    }
    /// <summary>
    /// Each run overwrites the catalog, executable, shortcut and registry values, so repeating it
    /// refreshes the install rather than duplicating it; the preferences file is deleted every
    /// time.
    /// </summary>
    private static void InstallApplication()
    {
        Directory.CreateDirectory(DirectoryPath);
        if (File.Exists(PreferencesPath)) File.Delete(PreferencesPath);
        string catalog;
        using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Ixvelia.Models")!)
        using (var reader = new StreamReader(resourceStream, Encoding.UTF8))
            catalog = reader.ReadToEnd();
        // The catalog is always rewritten from the embedded "Ixvelia.Models" resource.
        Configuration.WriteAtomic(Catalog, catalog);
        // Copies only when running from elsewhere, since the installed copy cannot be copied onto
        // itself.
        if (!string.Equals(Path.GetFullPath(Application.ExecutablePath), InstalledExe, StringComparison.OrdinalIgnoreCase))
        {
            // Copying to a side file first means the live executable is swapped by File.Replace or
            // a move only once the full copy exists.
            string replacement = InstalledExe + ".installing";
            File.Copy(Application.ExecutablePath, replacement, true);
            if (File.Exists(InstalledExe)) File.Replace(replacement, InstalledExe, null);
            else File.Move(replacement, InstalledExe);
        }
        // The late-bound WScript.Shell COM object creates the .lnk in the Start menu Programs
        // folder.
        Type shellType = Type.GetTypeFromProgID("WScript.Shell", true)!;
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic shortcut = shell.CreateShortcut(Shortcut);
        shortcut.TargetPath = InstalledExe;
        shortcut.IconLocation = InstalledExe + ",0";
        shortcut.WorkingDirectory = DirectoryPath;
        shortcut.Description = "Connect Codex Desktop to IXVELIA";
        shortcut.Save();
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath)!)
        {
            key.SetValue("DisplayName", Product);
            key.SetValue("DisplayVersion", Version);
            key.SetValue("Publisher", "IXVELIA");
            key.SetValue("InstallLocation", DirectoryPath);
            key.SetValue("DisplayIcon", "\"" + InstalledExe + "\",0");
            key.SetValue("UninstallString", "\"" + InstalledExe + "\" --uninstall");
            key.SetValue("QuietUninstallString", "\"" + InstalledExe + "\" --uninstall --quiet");
            // Size in KiB, rounded up with a minimum of 1: 1,500,000 plus 20,000 bytes gives
            // (1,520,000 + 1023) / 1024 = 1485.
            key.SetValue("EstimatedSize", (int)Math.Max(1L, (new FileInfo(InstalledExe).Length + new FileInfo(Catalog).Length + 1023L) / 1024L), RegistryValueKind.DWord);
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            key.SetValue("URLInfoAbout", "https://ixvelia.example/connect/codex");
            key.SetValue("NoModify", 1);
            key.SetValue("NoRepair", 1);
        }
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ProtocolPath)!)
        {
            // The empty "URL Protocol" value marks the key as a URL scheme handler; %1 receives
            // the full URL, which ValidOpenArguments then checks.
            key.SetValue("", "URL:VeldeRex");
            key.SetValue("URL Protocol", "");
            using var command = key.CreateSubKey(@"shell\open\command")!;
            command.SetValue("", "\"" + InstalledExe + "\" --open \"%1\"");
        }
        // SHCNE_UPDATEITEM with SHCNF_PATHW tells the shell to refresh its view of the executable
        // and the shortcut.
        SHChangeNotify(0x2000, 0x5, InstalledExe, null);
        SHChangeNotify(0x2000, 0x5, Shortcut, null);
    }
    private static void InstallFiles()
    {
        InstallApplication();
        // An existing selection keeps its model; otherwise, or when none can be read, the default
        // "ixvelia-code" is used.
        string model = !Configuration.IsSelected(ConfigPath) ? "ixvelia-code" : Configuration.SelectedModel(ConfigPath) ?? "ixvelia-code";
        Configuration.Install(
            ConfigPath,
            StatePath,
            Catalog,
            model);
    }
    /// <summary>
    /// Configuration is restored first; files are deleted only if present, and the folder only when
    /// empty, so unknown files keep it in place.
    /// </summary>
    private static void RemoveFiles()
    {
        Configuration.Uninstall(ConfigPath, StatePath);
        foreach (string path in new[] { Catalog, InstalledExe, Shortcut, PreferencesPath })
            if (File.Exists(path))
                File.Delete(path);
        Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
        // The protocol key is deleted only while its command still points at this InstalledExe,
        // leaving another program's registration of the same scheme alone.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ProtocolPath + @"\shell\open\command"))
            if (key != null && (string)key.GetValue("")! == "\"" + InstalledExe + "\" --open \"%1\"")
                Registry.CurrentUser.DeleteSubKeyTree(ProtocolPath, false);
        if (Directory.Exists(DirectoryPath) && !Directory.EnumerateFileSystemEntries(DirectoryPath).Any()) Directory.Delete(DirectoryPath);
    }
    [STAThread]
    private static int Main(string[] args)
    {
        // A valid protocol launch behaves like a plain launch: args are cleared so it falls
        // through to the window or activates the running one.
        if (args.Length > 0 && args[0] == "--open")
        {
            if (!ValidOpenArguments(args)) return 1;
            args = Array.Empty<string>();
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
        bool quiet = args.Contains("--quiet");
        try
        {
            // Mode used by the temporary copy started from --uninstall: it waits up to 15 s for
            // the installed process to exit so its executable can be deleted; ArgumentException
            // means that process is already gone.
            if (args.Length == 2 && args[0] == "--remove-after")
            {
                try { using var parent = Process.GetProcessById(int.Parse(args[1])); parent.WaitForExit(15000); }
                catch (ArgumentException) { }
                RemoveFiles();
                return 0;
            }
            if (args.Contains("--uninstall"))
            {
                if (!quiet && MessageBox.Show("Remove the IXVELIA connection settings and restore the previous provider where its settings are unchanged?", Product, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                    return 0;
                // A running executable cannot delete itself, so a temporary copy is started with
                // this process id and does the removal after this process exits.
                if (string.Equals(Application.ExecutablePath, InstalledExe, StringComparison.OrdinalIgnoreCase))
                {
                    string temporary = Path.Combine(Path.GetTempPath(), "ixvelia-codex-remove-" + Guid.NewGuid().ToString("N") + ".exe");
                    File.Copy(Application.ExecutablePath, temporary);
                    var info = new ProcessStartInfo(temporary, "--remove-after " + Process.GetCurrentProcess().Id) { UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden };
                    using (Process.Start(info)) return 0;
                }
                RemoveFiles();
                return 0;
            }
            // Quiet mode without --uninstall only installs files and registrations; the config
            // file is not touched.
            if (quiet)
            {
                InstallApplication();
                return 0;
            }
            bool createdNew;
            // Named with the user's SID in the Local namespace, so one window runs per user per
            // session; a second launch restores and focuses the process whose main window title
            // equals Product.
            using var activation = new Mutex(true, @"Local\VeldeRex-" + WindowsIdentity.GetCurrent().User!.Value, out createdNew);
            if (!createdNew)
            {
                foreach (Process existing in Process.GetProcesses())
                    using (existing)
                        try
                        {
                            // Reading properties of a process that has exited throws
                            // InvalidOperationException, which is skipped.
                            if (existing.Id != Process.GetCurrentProcess().Id && existing.MainWindowTitle == Product)
                            {
                                ShowWindow(existing.MainWindowHandle, 9);
                                SetForegroundWindow(existing.MainWindowHandle);
                                break;
                            }
                        }
                        catch (InvalidOperationException)
                        {
                        }
                return 0;
            }
            try
            {
                // Every interactive start refreshes the installation before the form appears.
                InstallApplication();
                using var window = new SetupForm();
                Application.Run(window);
            }
            finally
            {
                // Released on the thread that created it with initial ownership, as Mutex
                // requires.
                activation.ReleaseMutex();
            }
            return 0;
        }
        catch (Exception exception)
        {
            // Quiet runs report errors on stderr, others in a message box; both exit with 1.
            if (quiet) Console.Error.WriteLine(exception.Message);
            if (!quiet) MessageBox.Show(exception.Message, Product, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
    /// <summary>
    /// Status is refreshed on Shown and every 1.5 s; the buttons and LocalControl callbacks all
    /// enter Change or RestartCodex, which return at once while busy, so only one operation runs.
    /// </summary>
    private sealed class SetupForm : Form
    {
        private readonly Button install;
        private readonly Button disconnect;
        private readonly Button open;
        private readonly Label feedback;
        private readonly Label state;
        private readonly System.Windows.Forms.Timer refresh;
        private LocalControl? control;
        private bool busy;
        private bool restartRequired;
        private bool closing;
        private string lastError = "";
        /// <summary>
        /// Non-null only while an operation runs, which lets FormClosing cancel it.
        /// </summary>
        private CancellationTokenSource? operation;
        public SetupForm()
        {
            Text = Product;
            ClientSize = new Size(600, 376);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = Color.FromArgb(249, 252, 250);
            Font = new Font("Segoe UI", 10F);
            using (Stream iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Ixvelia.Icon")!)
            using (var icon = new Icon(iconStream))
                Icon = (Icon)icon.Clone();
            ShowIcon = true;
            var mark = new PictureBox { Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.StretchImage, Location = new Point(29, 31), Size = new Size(36, 36) };
            var title = new Label { Text = Product, Font = new Font("Segoe UI Semibold", 24F), ForeColor = Color.FromArgb(0, 104, 67), AutoSize = true, Location = new Point(77, 23) };
            var brand = new Label { Text = "MADE FOR HIGH LEVEL CODING", Font = new Font("Segoe UI", 11F, FontStyle.Bold), ForeColor = Color.FromArgb(194, 32, 38), AutoSize = true, Location = new Point(29, 80) };
            var detail = new Label { Text = "Use IXVELIA in Codex Desktop.", AutoSize = true, Location = new Point(29, 107) };
            state = new Label { Location = new Point(29, 145), Size = new Size(542, 28), Font = new Font("Segoe UI Semibold", 13F) };
            var instructions = new Label { Text = "Connect and sign in. Open Codex to apply.\nChoose your model inside Codex.\nDisconnect to switch back.", Location = new Point(29, 184), Size = new Size(542, 65) };
            feedback = new Label { Text = "", Visible = false, Location = new Point(29, 260), Size = new Size(542, 46), ForeColor = Color.FromArgb(70, 80, 73) };
            feedback.TextChanged += (_, _) => feedback.Visible = !string.IsNullOrEmpty(feedback.Text);
            install = new Button { Text = "Connect IXVELIA", Location = new Point(29, 318), Size = new Size(174, 36), BackColor = Color.FromArgb(0, 104, 67), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            disconnect = new Button { Text = "Disconnect", Location = new Point(213, 318), Size = new Size(174, 36) };
            open = new Button { Text = "Open Codex", Location = new Point(397, 318), Size = new Size(174, 36) };
            install.Click += async (_, _) => await Change(true);
            disconnect.Click += async (_, _) => await Change(false);
            open.Click += async (_, _) => await RestartCodex();
            Controls.AddRange(new Control[] { mark, title, brand, detail, state, instructions, feedback, install, disconnect, open });
            refresh = new System.Windows.Forms.Timer { Interval = 1500 };
            refresh.Tick += (_, _) => RefreshStatus();
            refresh.Start();
            Shown += (_, _) =>
            {
                RefreshStatus();
                // Invoke and BeginInvoke run the callbacks on the UI thread, where the form's
                // fields and controls are touched; if the local port cannot be bound, only the
                // buttons remain.
                try { control = new LocalControl(() => Invoke(new Func<object>(Snapshot)), connect => BeginInvoke(new Action(async () => await Change(connect))), LocalControl.Port); }
                catch (SocketException) { feedback.Text = "Website controls are unavailable. Use the buttons here."; }
            };
            FormClosed += (_, _) => { refresh.Stop(); refresh.Dispose(); control?.Dispose(); mark.Image!.Dispose(); Icon.Dispose(); };
            // Closing during an operation is cancelled and deferred: closing is set, the token is
            // cancelled, and the operation's finally block calls Close again once busy is false.
            FormClosing += (_, e) => { if (busy) { e.Cancel = true; closing = true; operation?.Cancel(); feedback.Text = "Closing…"; } };
        }
        /// <summary>
        /// Anonymous state object built on the UI thread through Invoke for LocalControl.
        /// </summary>
        private object Snapshot() => new { selected = Configuration.IsSelected(ConfigPath), busy, installed = File.Exists(InstalledExe), restartRequired, error = lastError };
        private void RefreshStatus()
        {
            try
            {
                bool selected = Configuration.IsSelected(ConfigPath);
                // While busy every button is disabled; Disconnect is enabled only while the
                // configuration is selected.
                state.Text = busy ? "Updating…" : selected ? "IXVELIA selected" : "Ready to connect";
                install.Enabled = !busy;
                disconnect.Enabled = !busy && selected;
                open.Enabled = !busy;
            }
            catch (Exception exception)
            {
                state.Text = "Settings need attention";
                // Stored so Snapshot reports it; the state label keeps this text until a later
                // refresh succeeds.
                lastError = exception.Message;
            }
        }
        private async Task RestartCodex()
        {
            if (busy) return;
            operation = new CancellationTokenSource();
            busy = true;
            lastError = "";
            RefreshStatus();
            try
            {
                string applicationId = CodexApplication();
                var desktop = new CodexDesktop(DesktopExecutable, applicationId);
                // Progress text from the flow is written to the feedback label.
                await RestartFlow.Run(desktop, status => feedback.Text = status, operation.Token, 60000);
                // Cleared only when the restart completes without throwing.
                restartRequired = false;
            }
            catch (Exception exception)
            {
                lastError = exception.Message;
                feedback.Text = exception.Message;
            }
            finally
            {
                busy = false;
                operation.Dispose();
                operation = null;
                RefreshStatus();
                if (closing) Close();
            }
        }
        private async Task Change(bool connect)
        {
            if (busy) return;
            bool selectedBefore = false;
            bool configurationChanged = false;
            operation = new CancellationTokenSource();
            busy = true;
            lastError = "";
            RefreshStatus();
            try
            {
                // Read before any change, so a failed connect can tell whether the configuration
                // was already selected.
                selectedBefore = Configuration.IsSelected(ConfigPath);
                // Stays false if the read above throws, so no rollback is attempted for that
                // failure.
                configurationChanged = true;
                if (connect)
                {
                    feedback.Text = "Checking Codex and IXVELIA…";
                    // Fails before any file is changed when the app is missing, and sets
                    // CodexExecutable for the sign-in below.
                    CodexApplication();
                    await CheckGateway();
                    // Runs on the thread pool so the window keeps responding during file and
                    // registry work.
                    await Task.Run(InstallFiles);
                    feedback.Text = "Checking secure browser sign-in…";
                    // A cancellation here lands in the catch block and triggers the rollback.
                    operation.Token.ThrowIfCancellationRequested();
                    await BrowserSignIn.ConnectCancellable(CodexExecutable, Path.GetFullPath(CodexHome), status => feedback.Text = status, operation.Token);
                }
                else Configuration.Disconnect(ConfigPath, StatePath);
                restartRequired = true;
                feedback.Text = connect ? "Connected. Select Open Codex to apply." : "Switched back. Select Open Codex to apply.";
            }
            catch (Exception exception)
            {
                // Rolls back only a connect that started from an unselected configuration; an
                // IOException during rollback is dropped so the original error is what the user
                // sees.
                if (connect && configurationChanged && !selectedBefore)
                {
                    try { Configuration.Disconnect(ConfigPath, StatePath); }
                    catch (IOException) { }
                }
                lastError = exception.Message;
                feedback.Text = lastError;
            }
            finally
            {
                // Whatever the outcome, busy is cleared, the token is released, buttons are
                // refreshed and any deferred close is completed.
                busy = false;
                operation.Dispose();
                operation = null;
                RefreshStatus();
                if (closing) Close();
            }
        }
    }
}
