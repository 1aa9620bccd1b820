/*
 * Runs a per-user setup program in one of four ways: writing a multi-size icon, running a self
 * test, installing silently, or showing a window bound to a SetupVm. Manifest turns an embedded
 * key=value resource into tool entries. Runner writes an embedded PowerShell script to the temp
 * folder, passes it the mode and tool ids through environment variables, and streams each output
 * line back. Registration copies the setup executable into a per-user folder and writes an
 * uninstall entry under the current user. ToolItem wraps one ToolInfo for the view, deriving its
 * badge and step text from the installed version, its owner's Mode and RunMode, and its own run
 * State.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace UnlockedToolkitSetup
{
    // ============================== entry ==============================
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Only the first argument picks the mode, compared in lower case, so "--SILENT" works
            // too; the second argument, if present, is that mode's parameter; no arguments at all
            // opens the window.
            string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            try
            {
                if (mode == "--make-icon") return MakeIcon(args.Length > 1 ? args[1] : "setup.ico");
                if (mode == "--selftest") return SelfTest.Run(args.Length > 1 ? args[1] : ".");
                if (mode == "--silent") return Silent(args.Length > 1 ? args[1] : "all");

                var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
                // An exception on the UI thread is shown and marked handled, so the window keeps
                // running instead of the process ending.
                app.DispatcherUnhandledException += (s, e) =>
                {
                    MessageBox.Show("Something went wrong:\n\n" + e.Exception.Message, "Windows Unlocked Toolkit Setup");
                    e.Handled = true;
                };
                Ui.LoadTheme(app);
                // Any argument not matched above opens the window as well; the uninstall flag is
                // true only for "--uninstall", which is the argument Registration writes into
                // UninstallString.
                var vm = new SetupVm(Manifest.Load(), mode == "--uninstall");
                app.Run(Ui.BuildWindow(vm));
                return 0;
            }
            catch (Exception ex)
            {
                // Reached for failures outside the dispatcher, such as a missing embedded
                // manifest, for which Resource throws FileNotFoundException; exit code 1 tells a
                // caller that setup never started.
                MessageBox.Show("Windows Unlocked Toolkit Setup couldn't start:\n\n" + ex.Message, "Windows Unlocked Toolkit Setup");
                return 1;
            }
        }

        static int Silent(string ids)
        {
            var m = Manifest.Load();
            // For example, a manifest line "tools = a, b" yields Ids a and b, which are joined
            // back into "a,b" for the script.
            if (ids == "all") ids = string.Join(",", m.Ids.ToArray());
            var log = new StringBuilder();
            int code = Runner.RunBlocking("install", ids, log);
            // The uninstall entry is written only when the runner reports success, which means the
            // script printed its done marker.
            if (code == 0) Registration.Register(m);
            // The log goes to the temp folder whatever the outcome; a failed write is ignored, so
            // it cannot change the returned code.
            try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "WindowsUnlockedToolkitSetup.log"), log.ToString()); } catch { }
            return code;
        }

        // Renders the shared logo and writes it as a multi-size .ico.
        static int MakeIcon(string path)
        {
            // Each size is drawn separately and stored as PNG data; 256 cannot fit in the one-byte
            // directory fields and is written there as 0.
            int[] sizes = new int[] { 16, 20, 24, 32, 40, 48, 64, 256 };
            var blobs = new List<byte[]>();
            foreach (int s in sizes)
                using (var bmp = Ui.DrawLogo(s))
                using (var ms = new MemoryStream()) { bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png); blobs.Add(ms.ToArray()); }
            using (var fs = File.Create(path))
            using (var w = new BinaryWriter(fs))
            {
                // ICO header: reserved 0, type 1 for icon, then the image count, which is 8 here.
                w.Write((short)0); w.Write((short)1); w.Write((short)sizes.Length);
                // Image data begins after the 6-byte header and one 16-byte directory entry per
                // image: 6 + 16 * 8 = 134.
                int offset = 6 + 16 * sizes.Length;
                for (int i = 0; i < sizes.Length; i++)
                {
                    w.Write((byte)(sizes[i] >= 256 ? 0 : sizes[i])); w.Write((byte)(sizes[i] >= 256 ? 0 : sizes[i]));
                    // Colour count 0, reserved 0, one plane, 32 bits per pixel.
                    w.Write((byte)0); w.Write((byte)0); w.Write((short)1); w.Write((short)32);
                    // Offsets accumulate, so the blobs must follow the directory back to back in
                    // this same order.
                    w.Write(blobs[i].Length); w.Write(offset); offset += blobs[i].Length;
                }
                foreach (var b in blobs) w.Write(b);
            }
            return 0;
        }

        public const string Site = "https://windows-unlocked-toolkit.example/";
        public const string Repo = "https://code.example/windows-unlocked-toolkit";
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\WindowsUnlockedToolkit";

        public static string Local { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
        public static string Root { get { return Path.Combine(Local, "WindowsUnlockedToolkit"); } }
        public static string SetupDir { get { return Path.Combine(Root, "Setup"); } }
        public static string SetupCopy { get { return Path.Combine(SetupDir, "WindowsUnlockedToolkitSetup.exe"); } }
        public static string TrayExe { get { return Path.Combine(Root, "App\\WindowsUnlockedToolkit.exe"); } }
    }

    /// <summary>
    /// Fields come straight from the manifest; a missing key leaves "" rather than null.
    /// </summary>
    class ToolInfo
    {
        public string Id, Name, Version, Summary, Detect;
        public bool Admin;
    }

    class Manifest
    {
        public string Build = "";
        public List<string> Ids = new List<string>();
        public List<ToolInfo> Tools = new List<ToolInfo>();

        public static string Resource(string name)
        {
            // The resource is looked up by its exact name; an absent resource throws with a
            // message naming it.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) throw new FileNotFoundException("Setup was built without " + name + ".");
                using (var r = new StreamReader(s)) return r.ReadToEnd();
            }
        }

        public static Dictionary<string, string> Parse(string text)
        {
            // Keys are matched case-insensitively while values keep their case; a repeated key
            // keeps its last value.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in text.Split('\n'))
            {
                // Trimming also strips the '\r' left over from CRLF line endings, since lines are
                // split only on '\n'.
                string s = line.Trim();
                if (s.Length == 0 || s[0] == '#' || s[0] == ';') continue;
                int i = s.IndexOf('=');
                // A line needs a non-empty key before '=': "=x" and lines without '=' are dropped,
                // and "  Build = 1.0 " maps build to "1.0".
                if (i > 0) d[s.Substring(0, i).Trim()] = s.Substring(i + 1).Trim();
            }
            return d;
        }

        /// <summary>
        /// Returns "" instead of null, so callers can test Length or compare without a null check.
        /// </summary>
        public static string Get(Dictionary<string, string> d, string key) { string v; return d.TryGetValue(key, out v) ? v : ""; }

        public static Manifest Load() { return FromText(Resource("manifest.ini")); }

        public static Manifest FromText(string text)
        {
            var d = Parse(text);
            var m = new Manifest();
            m.Build = Get(d, "build");
            foreach (string id in Get(d, "tools").Split(','))
            {
                // Empty entries such as those from "a,,b" or a trailing comma are skipped; a
                // repeated id is added twice.
                string t = id.Trim(); if (t.Length == 0) continue;
                m.Ids.Add(t);
                // Each field is read from "<id>.name", "<id>.version" and so on; admin is true
                // only for the exact lower-case value "true".
                m.Tools.Add(new ToolInfo { Id = t, Name = Get(d, t + ".name"), Version = Get(d, t + ".version"), Summary = Get(d, t + ".summary"), Detect = Get(d, t + ".detect"), Admin = Get(d, t + ".admin") == "true" });
            }
            return m;
        }

        // Version recorded at install time (install-dir\installed.ini), falling back to the detect executable.
        public static string InstalledVersion(ToolInfo t)
        {
            // installed.ini is re-read on every call, keyed by tool id; a missing file counts as
            // empty.
            var d = Parse(File.Exists(VersionFile) ? File.ReadAllText(VersionFile) : "");
            string v = Get(d, t.Id);
            if (v.Length > 0) return v;
            // "?" means the detect path exists once environment variables are expanded but no
            // version was recorded; null means not installed, including when Detect is empty.
            if (t.Detect.Length > 0 && File.Exists(Environment.ExpandEnvironmentVariables(t.Detect))) return "?";
            return null;
        }

        public static string VersionFile { get { return Path.Combine(Program.Root, "installed.ini"); } }
    }

    static class Registration
    {
        public static void Register(Manifest m)
        {
            try
            {
                // The running executable is copied to SetupCopy unless it already runs from there,
                // compared as full paths ignoring case, so the uninstall entry always points at a
                // fixed copy.
                string self = Process.GetCurrentProcess().MainModule.FileName;
                Directory.CreateDirectory(Program.SetupDir);
                if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(Program.SetupCopy), StringComparison.OrdinalIgnoreCase))
                    File.Copy(self, Program.SetupCopy, true);
                using (var k = Registry.CurrentUser.CreateSubKey(Program.UninstallKey))
                {
                    // Quoting keeps a profile path containing spaces intact; ModifyPath starts the
                    // copy with no arguments, which opens the normal window.
                    string exe = "\"" + Program.SetupCopy + "\"";
                    k.SetValue("DisplayName", "Windows Unlocked Toolkit");
                    k.SetValue("DisplayVersion", DisplayVersion(m.Build));
                    k.SetValue("Publisher", "Windows Unlocked Toolkit (open source)");
                    k.SetValue("DisplayIcon", Program.SetupCopy + ",0");
                    k.SetValue("InstallLocation", Program.Root);
                    k.SetValue("UninstallString", exe + " --uninstall");
                    k.SetValue("ModifyPath", exe);
                    k.SetValue("URLInfoAbout", Program.Site);
                    k.SetValue("HelpLink", Program.Repo + "/issues");
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    k.SetValue("EstimatedSize", 2048, RegistryValueKind.DWord);
                    // Invariant culture keeps the yyyyMMdd digits independent of the user's
                    // locale.
                    k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            catch { }
        }

        public static void Unregister()
        {
            // The false argument makes a missing key a no-op instead of an exception.
            try { Registry.CurrentUser.DeleteSubKeyTree(Program.UninstallKey, false); } catch { }
            try
            {
                if (!Directory.Exists(Program.SetupDir)) return;
                // The running setup can't delete itself: a detached helper waits a few seconds, then removes the folder.
                var psi = new ProcessStartInfo("cmd.exe", "/c ping -n 4 127.0.0.1 >nul & rmdir /s /q \"" + Program.SetupDir + "\"") { CreateNoWindow = true, UseShellExecute = false };
                // Dispose only releases the process handle; the helper keeps running after setup
                // exits.
                Process.Start(psi).Dispose();
            }
            catch { }
        }

        static string DisplayVersion(string build)
        {
            // Only the first space-separated token is used; an empty build string yields "".
            string b = build.Split(' ')[0];          // 1.0.0-001
            return b.Replace('-', '.');              // 1.0.0.001
        }
    }

    // ============================== runner ==============================
    static class Runner
    {
        static string ScriptPath()
        {
            string dir = Path.Combine(Path.GetTempPath(), "WindowsUnlockedToolkitSetup");
            Directory.CreateDirectory(dir);
            string p = Path.Combine(dir, "install.ps1");
            // The script is rewritten from the embedded resource on every call, overwriting any
            // copy already in the temp folder.
            File.WriteAllText(p, Manifest.Resource("install.ps1"), Encoding.ASCII);
            return p;
        }

        public static Process Start(string mode, string ids, Action<string> line, Action<int> exited)
        {
            // The path is built from the system folder rather than found through PATH.
            string ps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe");
            var psi = new ProcessStartInfo(ps, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + ScriptPath() + "\"");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.WorkingDirectory = Path.GetTempPath();
            psi.EnvironmentVariables["WUT_MODE"] = mode;
            psi.EnvironmentVariables["WUT_TOOLS"] = ids;
            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // Both streams feed the same callback on thread-pool threads, so callers must lock or
            // marshal; null Data marks end of stream and is skipped.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) line(e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) line(e.Data); };
            // The no-argument WaitForExit also waits for redirected output to drain, so every line
            // reaches the callback before exited runs.
            p.Exited += (s, e) => { p.WaitForExit(); exited(p.ExitCode); };
            // Handlers are attached before Start, and the asynchronous reads can only begin after
            // it.
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        /// <summary>
        /// Success comes from seeing the line "##WUT done ok" in the output, not from the process
        /// exit code; a script that exits 0 without printing it returns 1.
        /// </summary>
        public static int RunBlocking(string mode, string ids, StringBuilder log)
        {
            bool ok = false;
            using (var done = new ManualResetEvent(false))
            using (var p = Start(mode, ids, l => { lock (log) { log.AppendLine(l); if (l.Trim() == "##WUT done ok") ok = true; } }, _ => done.Set()))
            {
                // Waits with no timeout until the exited callback signals.
                done.WaitOne();
            }
            return ok ? 0 : 1;
        }
    }

    // ============================== view model ==============================
    abstract class Obs : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The caller's member name fills in the property name, so Raise() inside Selected
        /// announces "Selected".
        /// </summary>
        protected void Raise([CallerMemberName] string name = null) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name)); }
        /// <summary>
        /// An empty property name tells WPF bindings that every property may have changed.
        /// </summary>
        public void RaiseAll() { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(string.Empty)); }
    }

    class Cmd : ICommand
    {
        readonly Action run;
        public Cmd(Action run) { this.run = run; }
        /// <summary>
        /// CanExecute is always true, so the event is never raised and its accessors do nothing.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object p) { return true; }
        public void Execute(object p) { run(); }
    }

    class ToolItem : Obs
    {
        public ToolInfo Info;
        public SetupVm Owner;
        public string Installed;          // version string, "?" if unknown, null = not installed
        bool selected;
        public bool InstallPick;
        public string State = "";         // "", pending, running, ok, fail

        public string Name { get { return Info.Name; } }
        public string Summary { get { return Info.Summary; } }
        /// <summary>
        /// First letter of the name in upper case, or "?" when the name is empty.
        /// </summary>
        public string Mono { get { return Info.Name.Length > 0 ? Info.Name.Substring(0, 1).ToUpperInvariant() : "?"; } }
        public System.Windows.Media.Brush TileBrush { get { return Ui.ToolBrush(Info.Id); } }
        public string VersionText { get { return "v" + Info.Version; } }
        public bool IsInstalled { get { return Installed != null; } }
        /// <summary>
        /// An unknown version "?" also counts as an update, since it never equals the manifest
        /// version.
        /// </summary>
        public bool HasUpdate { get { return Installed != null && Installed != Info.Version; } }
        public string Badge
        {
            get
            {
                // In remove mode, "?" shows "Installed" and "1.2" shows "v1.2 installed";
                // otherwise installed "1.2" against manifest "1.3" shows "Update from v1.2".
                if (Owner.Mode == "remove") return Installed == "?" ? "Installed" : ("v" + Installed + " installed");
                if (Installed == null) return Info.Admin ? "Needs admin" : "";
                if (Installed == Info.Version) return "Installed";
                return Installed == "?" ? "Update" : ("Update from v" + Installed);
            }
        }
        public bool HasBadge { get { return Badge.Length > 0; } }
        /// <summary>
        /// In remove mode, tools that are not installed are hidden.
        /// </summary>
        public bool Listed { get { return Owner.Mode != "remove" || IsInstalled; } }
        public bool Selected
        {
            get { return selected; }
            // Each change calls back to the owner; SetQuiet skips that call for bulk changes and
            // raises every property instead.
            set { selected = value; Raise(); if (Owner != null) Owner.SelectionChanged(); }
        }
        // Selection-only change, fully announced, no recount per item.
        public void SetQuiet(bool value) { selected = value; RaiseAll(); }

        public bool InRun { get { return State.Length > 0; } }
        public bool IsPending { get { return State == "pending"; } }
        public bool IsRunning { get { return State == "running"; } }
        public bool IsOk { get { return State == "ok"; } }
        public bool IsFail { get { return State == "fail"; } }
        public string StepText
        {
            get
            {
                // Wording follows RunMode, the mode of the current run, rather than Mode; a
                // running item with an update shows "Updating…".
                bool rm = Owner.RunMode == "uninstall";
                switch (State)
                {
                    case "pending": return "Waiting";
                    case "running": return rm ? "Removing…" : (HasUpdate ? "Updating…" : "Installing…");
                    case "ok": return rm ? "Removed" : "Ready";
                    case "fail": return "Didn’t finish";
                }
                return "";
            }
        }
    }
}
