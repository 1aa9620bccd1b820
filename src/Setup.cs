/*
 * SetupVm is the view-model behind the single setup page: it wraps each manifest tool in a
 * ToolItem, tracks which screen is showing in Mode, and exposes the texts, flags and commands the
 * page binds to. Changes are pushed with RaiseAll or Refresh rather than per property, so every
 * derived property is re-read after any change. The constructor preselects tools and reads the
 * AutoUpdate setting from settings.ini. The primary command calls Run, which marks the picked
 * tools pending and starts the runner; its output lines and its exit are posted back to the UI
 * thread as OnLine and Finish. OnLine turns marker lines into per-tool states and appends
 * everything else to the log, and Finish settles leftover states, rereads installed versions,
 * registers or unregisters, and switches to the done screen.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace UnlockedToolkitSetup
{
    /// <summary>
    /// The setup screen. It shows the same one page in every state.
    ///
    ///   choose  : the toolkit overview. On a first install every tool is switched on;
    ///             with tools already here, those are. Setup can open on "remove"
    ///             instead when asked to and something is installed.
    ///   remove  : the tools to take off, picked by the person.
    ///   work    : a checklist that fills in as the installers run, with the full log
    ///             under a "show details" toggle.
    ///   done    : a green tick and what to do next, or a red X and the log when
    ///             something failed.
    /// </summary>
    class SetupVm : Obs
    {
        readonly Manifest manifest;
        /// <summary>
        /// Holds the person's choice even while auto-update isn't offered, so the choice comes back
        /// when the tray tool is picked again.
        /// </summary>
        bool autoUpdate;
        bool showLog;
        /// <summary>
        /// Set to true at the start of Finish and cleared by any tool left in the failed state.
        /// </summary>
        bool doneOk;
        /// <summary>
        /// The running installer process, held from Run until Finish disposes it.
        /// </summary>
        Process proc;
        /// <summary>
        /// Set by Ui.BuildWindow; every use checks for null, so commands that close the window or
        /// scroll the log do nothing without it.
        /// </summary>
        public Window Window;

        public ObservableCollection<ToolItem> Tools { get; private set; }

        // "choose", "remove", "work" or "done".
        public string Mode = "choose";

        // "install" or "uninstall", so "Done" and "Close" can talk correctly.
        public string RunMode = "install";

        /// <summary>
        /// Cleared at the start of each Run and filled by OnLine, the start-failure path and
        /// Sample.
        /// </summary>
        readonly StringBuilder log = new StringBuilder();

        public SetupVm(Manifest m, bool startOnRemove)
        {
            manifest = m;
            Tools = new ObservableCollection<ToolItem>();
            foreach (ToolInfo t in m.Tools)
            {
                var item = new ToolItem();
                item.Info = t;
                item.Owner = this;
                // Installed holds the version found on this machine, or null when the tool isn't
                // installed.
                item.Installed = Manifest.InstalledVersion(t);
                Tools.Add(item);
            }
            bool anyInstalled = AnyInstalled;
            // With tools already here, start with just those switched on.
            // On a first install everything is switched on.
            foreach (ToolItem t in Tools)
            {
                // For example, with two of four tools installed only those two start switched on;
                // with none installed all four do.
                t.SetQuiet(anyInstalled ? t.IsInstalled : true);
            }

            // A missing settings file is parsed as empty text.
            string existing = File.Exists(SettingsFile) ? File.ReadAllText(SettingsFile) : "";
            var s = Manifest.Parse(existing);
            // Only a stored value of exactly "false" turns auto-update off.
            autoUpdate = Manifest.Get(s, "AutoUpdate") != "false";

            // Asking to start on the remove screen is ignored when nothing is installed, because
            // there would be nothing to pick.
            if (startOnRemove && anyInstalled) ShowRemove();
        }

        static string SettingsFile
        {
            get { return Path.Combine(Program.Root, "settings.ini"); }
        }

        bool AnyInstalled
        {
            get
            {
                // Recomputed on every read, so it follows changes to Installed made by Finish or
                // SampleInstalled.
                foreach (ToolItem t in Tools) if (t.IsInstalled) return true;
                return false;
            }
        }

        // Auto-update rides on the toolkit's tray app, so it is only offered
        // when that is part of the job.
        ToolItem Tray
        {
            get
            {
                // The tray app is the tool with id "toolkit"; callers handle null when the
                // manifest doesn't list it.
                foreach (ToolItem t in Tools) if (t.Info.Id == "toolkit") return t;
                return null;
            }
        }

        // Switching a tool on or off changes the page, not just one row.
        public void SelectionChanged()
        {
            RaiseAll();
        }

        int Count
        {
            get
            {
                int n = 0;
                // Uses the same Selected and Listed test as Run, so the number on the button
                // matches the number of tools that will run.
                foreach (ToolItem t in Tools) if (t.Selected && t.Listed) n++;
                return n;
            }
        }

        // ---- whole page ---------------------------------------------------

        public Brush LogoBrush { get { return Ui.Gradient("#3B6CF6", "#7C5CFF"); } }
        public string Tagline
        {
            get { return "Free, open-source fixes for the small annoyances in Windows."; }
        }

        public bool IsChoose { get { return Mode == "choose"; } }
        public bool IsPicking { get { return Mode == "choose" || Mode == "remove"; } }

        public string PickTitle
        {
            get
            {
                if (Mode == "remove") return "Remove tools";
                return AnyInstalled ? "Your tools" : "Pick your tools";
            }
        }

        public string PickHint
        {
            get
            {
                if (Mode == "remove")
                    return "Each tool puts things back the way they were when it\u2019s removed.";
                if (!AnyInstalled)
                    return "Everything is switched on. Turn off anything you don\u2019t want.";
                return "Switch on anything you\u2019d like to add. Installed tools update in place and keep your settings.";
            }
        }

        // ---- auto-update ---------------------------------------------------

        public bool AutoUpdate
        {
            // Reads false while not possible, but the stored choice survives; the setter raises
            // everything because the hint and the button text depend on it too.
            get { return autoUpdate && AutoUpdatePossible; }
            set { autoUpdate = value; RaiseAll(); }
        }

        public bool AutoUpdatePossible
        {
            // Possible when the tray tool is either picked in this run or already installed.
            get { ToolItem t = Tray; return t != null && (t.Selected || t.IsInstalled); }
        }

        public string AutoUpdateHint
        {
            get
            {
                if (!AutoUpdatePossible)
                    return "Needs the Toolkit tray app, which checks for new versions.";
                return "New versions install quietly in the background while you\u2019re away from your PC. You can turn this off in the tray app\u2019s settings.";
            }
        }

        public string Fineprint
        {
            get
            {
                return "Each tool is built on your PC from readable source code, with no admin rights needed. "
                    + "Leanback Mode also installs AntiMicroX (free and open source) with winget if you don\u2019t have it. "
                    + "Build " + manifest.Build + ".";
            }
        }

        // ---- working / done ------------------------------------------------

        public bool IsWork { get { return Mode == "work"; } }
        public bool IsDone { get { return Mode == "done"; } }
        public bool IsRunOrDone { get { return IsWork || IsDone; } }

        /// <summary>
        /// DoneOk and DoneFailed are both false outside the done screen, so neither done view shows
        /// early.
        /// </summary>
        public bool DoneOk { get { return IsDone && doneOk; } }
        public bool DoneFailed { get { return IsDone && !doneOk; } }

        public Brush DoneBrush
        {
            get
            {
                // Success uses the current theme's accent from the application resources; failure
                // uses a fixed red.
                return doneOk ? (Brush)Application.Current.Resources["Accent"] : Ui.Solid("#E5484D");
            }
        }

        public string RunTitle
        {
            get
            {
                // The working screen is checked first; after that failure wins over the run mode,
                // so a failed removal also reads "Some things didn't finish".
                bool remove = RunMode == "uninstall";
                if (IsWork) return remove ? "Removing\u2026" : "Installing\u2026";
                if (!doneOk) return "Some things didn\u2019t finish";
                return remove ? "Removed" : "You\u2019re all set";
            }
        }

        public string RunHint
        {
            get
            {
                bool remove = RunMode == "uninstall";
                if (IsWork)
                    return remove
                        ? "This takes a few seconds."
                        : "Each tool is being built on your PC. This takes a minute, and Windows may ask once to let AntiMicroX install.";
                if (!doneOk)
                    return "Open the details below to see what happened. Running setup again usually fixes it; if not, report a problem and paste the details.";
                if (remove) return "Those tools are gone, and the settings they changed are back to how they were.";
                ToolItem t = Tray;
                // The tray tip appears only when the tray tool finished ok in this run; other
                // successful installs get the plain line.
                if (t != null && t.IsOk)
                    return "Look for the toolkit\u2019s icon in the tray, next to the clock (it may be under the \u02c4 arrow). Click it for quick switches, or open its settings.";
                return "Everything is running in the background.";
            }
        }

        /// <summary>
        /// Finished tools count 1 and running ones 0.4. For example, four tools in the run with one
        /// ok, one running and two pending give (1 + 0.4) / 4 = 0.35; tools outside the run are
        /// skipped, and a run of none gives 0.
        /// </summary>
        public double Progress
        {
            get
            {
                int total = 0;
                double done = 0;
                foreach (ToolItem t in Tools)
                {
                    if (!t.InRun) continue;
                    total++;
                    if (t.IsOk || t.IsFail) done += 1;
                    else if (t.IsRunning) done += 0.4;
                }
                return total == 0 ? 0 : done / total;
            }
        }

        public string LogText { get { return log.ToString(); } }
        public bool ShowLog { get { return showLog; } }
        public string LogButtonText { get { return showLog ? "Hide details" : "Show details"; } }

        public ICommand ToggleLog
        {
            // A new command is built on every read; RaiseAll updates ShowLog and the button text
            // together.
            get { return new Cmd(delegate { showLog = !showLog; RaiseAll(); }); }
        }

        // the one big button, by state
        public string PrimaryText
        {
            get
            {
                // For example, three tools picked on the remove screen read "Remove 3 tools".
                if (Mode == "remove") return Count == 0 ? "Remove" : "Remove " + Plural(Count);
                if (Mode == "choose")
                {
                    int n = Count;
                    if (n == 0) return "Install";
                    bool allInstalled = true, anyNew = false;
                    // Only selected picks are examined: if all are installed and none has an
                    // update the button reads "Reinstall", any update makes it "Update", and any
                    // uninstalled pick gives "Install N tools".
                    foreach (ToolItem t in Tools) if (t.Selected)
                    {
                        if (!t.IsInstalled) allInstalled = false;
                        if (t.HasUpdate || !t.IsInstalled) anyNew = true;
                    }
                    if (allInstalled) return anyNew ? "Update" : "Reinstall";
                    return "Install " + Plural(n);
                }
                if (Mode == "done")
                {
                    ToolItem t = Tray;
                    if (t != null && t.IsOk && RunMode == "install") return "Open the toolkit";
                    return "Done";
                }
                // The working screen has no button text; HasPrimary hides the button there.
                return "";
            }
        }

        /// <summary>
        /// On the choose and remove screens at least one counted pick is needed; on other screens
        /// the button is always enabled.
        /// </summary>
        public bool PrimaryEnabled { get { return !IsPicking || Count > 0; } }
        public bool HasPrimary { get { return Mode != "work"; } }

        public ICommand PrimaryCommand
        {
            get
            {
                // Mode is read when the command runs, not when it was built, so the same binding
                // acts for whichever screen is showing.
                return new Cmd(delegate
                {
                    if (Mode == "choose") Run("install");
                    else if (Mode == "remove") Run("uninstall");
                    else if (Mode == "done")
                    {
                        ToolItem t = Tray;
                        // hand over to the freshly installed app so the person
                        // can see it is there
                        if (t != null && t.IsOk && RunMode == "install" && File.Exists(Program.TrayExe))
                        {
                            // The process handle is released at once, and a failure to start the
                            // tray app still lets the window close.
                            try { Process.Start(Program.TrayExe, "--settings").Dispose(); }
                            catch { /* ignore */ }
                        }
                        if (Window != null) Window.Close();
                    }
                });
            }
        }

        public string SecondaryText
        {
            get
            {
                if (Mode == "remove") return "Back";
                if (Mode == "done") return "Close";
                return "Cancel";
            }
        }

        public bool HasSecondary
        {
            // On the done screen the secondary button shows only beside "Open the toolkit", so
            // "Close" is offered as the other way out; the working screen has none.
            get { return Mode == "remove" || Mode == "choose" || (Mode == "done" && PrimaryText != "Done"); }
        }

        public ICommand SecondaryCommand
        {
            get
            {
                return new Cmd(delegate
                {
                    // Back from remove restores the earlier picks; on every other screen this
                    // closes the window.
                    if (Mode == "remove") ShowChoose();
                    else if (Window != null) Window.Close();
                });
            }
        }

        // small links under the buttons
        public string LinkText
        {
            get
            {
                if (Mode == "choose") return "Remove tools…";
                if (Mode == "done" && !doneOk) return "Report a problem";
                return "";
            }
        }

        public bool HasLink
        {
            // The remove link is shown only when something is installed; on the choose screen
            // LinkText is set even while the link stays hidden.
            get { return (Mode == "choose" && AnyInstalled) || (Mode == "done" && !doneOk); }
        }

        public ICommand LinkCommand
        {
            get
            {
                return new Cmd(delegate
                {
                    // Any screen other than choose is the failed done screen here, since the link
                    // is hidden everywhere else.
                    if (Mode == "choose") ShowRemove();
                    else Open("https://github.com/toolkit-maker/windows-unlocked-toolkit/issues");
                });
            }
        }

        /// <summary>
        /// For example, 1 gives "1 tool" and 3 gives "3 tools".
        /// </summary>
        static string Plural(int n) { return n == 1 ? "1 tool" : n + " tools"; }

        static void Open(string url)
        {
            // Shell execution hands the address to the default handler; if that fails, nothing
            // happens.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }).Dispose(); }
            catch { /* ignore */ }
        }

        // ---- switching between list-views ---------------------------------

        void ShowRemove()
        {
            Mode = "remove";
            // remember the install picks, then start with nothing switched on, so
            // the person only switches on what they want to take off
            foreach (ToolItem t in Tools)
            {
                t.InstallPick = t.Selected;
                t.SetQuiet(false);
            }
            RaiseAll();
        }

        void ShowChoose()
        {
            Mode = "choose";
            // Brings back the picks ShowRemove saved, so what the person switched on before
            // visiting remove is kept.
            foreach (ToolItem t in Tools) t.SetQuiet(t.InstallPick);
            RaiseAll();
        }

        // ---- running installers (background, so the window never freezes) ------

        public void Run(string runMode)
        {
            // RunMode is set before the empty check, so it changes even when nothing ends up
            // running.
            RunMode = runMode;
            var ids = new List<string>();
            foreach (ToolItem t in Tools)
            {
                bool pick = t.Selected && t.Listed;
                // Unpicked tools get an empty state, which clears any state left by an earlier
                // run.
                if (pick) { t.State = "pending"; ids.Add(t.Info.Id); } else t.State = "";
            }
            // With nothing picked the page stays where it is and no runner is started.
            if (ids.Count == 0) return;

            // The auto-update choice only means something at install time. The
            // tray app keeps the same setting in settings.ini.
            if (runMode == "install" && AutoUpdatePossible) SaveAutoUpdate(autoUpdate);

            Mode = "work";
            log.Length = 0;
            // Refreshing before the runner starts shows the working screen with every picked tool
            // pending.
            Refresh();

            // Captured here on the UI thread; the runner's callbacks post back to it with
            // BeginInvoke, so OnLine and Finish run on the UI thread in the order they were
            // posted.
            var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            try
            {
                proc = Runner.Start(runMode, string.Join(",", ids.ToArray()),
                    delegate(string line) { dispatcher.BeginInvoke((Action)delegate { OnLine(line); }); },
                    delegate { dispatcher.BeginInvoke((Action)delegate { Finish(); }); });
            }
            catch (Exception e)
            {
                // If the runner can't start, every pending tool fails and Finish runs right away,
                // ending on the done screen with the log open.
                log.AppendLine("Couldn't start the installer: " + e.Message);
                foreach (ToolItem t in Tools) if (t.IsPending) t.State = "fail";
                Finish();
            }
        }

        void OnLine(string line)
        {
            string l = line.Trim();
            // For example, "##WUT end autozoom ok" splits into "end", "autozoom", "ok" and marks
            // that tool ok; any other third word, or none, marks it failed. Unknown ids are
            // ignored, and marker lines never reach the log.
            if (l.StartsWith("##WUT ", StringComparison.Ordinal))
            {
                // Substring(6) skips the six-character prefix, and splitting on single spaces
                // means a doubled space yields an empty part.
                string[] parts = l.Substring(6).Split(' ');
                ToolItem t = parts.Length > 1 ? Find(parts[1]) : null;
                if (parts[0] == "begin" && t != null) t.State = "running";
                else if (parts[0] == "end" && t != null) t.State = (parts.Length > 2 && parts[2] == "ok") ? "ok" : "fail";
                Refresh();
                return;
            }
            log.AppendLine(line);
            Raise("LogText");
            // Keeps the newest line in view.
            Ui.ScrollLog(Window);
        }

        ToolItem Find(string id)
        {
            foreach (ToolItem t in Tools) if (t.Info.Id == id) return t;
            return null;
        }

        void Finish()
        {
            // A second call is a no-op, so Finish can't run twice even if the exit callback
            // arrives after a start failure has already finished the run.
            if (Mode == "done") return;
            if (proc != null) { proc.Dispose(); proc = null; }
            doneOk = true;
            foreach (ToolItem t in Tools)
            {
                // Tools still pending or running when the installer stops count as failed.
                if (t.IsPending || t.IsRunning) t.State = "fail";
                if (t.IsFail) doneOk = false;
                // Installed versions are reread from the machine, so the page reflects what is
                // actually there now.
                t.Installed = Manifest.InstalledVersion(t.Info);
            }
            // Registration is kept while any tool remains installed and removed once none do.
            if (AnyInstalled) Registration.Register(manifest);
            else Registration.Unregister();
            Mode = "done";
            // A failed run opens the log so the details are visible straight away.
            if (!doneOk) showLog = true;
            Refresh();
        }

        void Refresh()
        {
            foreach (ToolItem t in Tools) t.RaiseAll();
            RaiseAll();
        }

        /// <summary>
        /// Ui's window-closing handler reads this to refuse closing while installers run.
        /// </summary>
        public bool Busy { get { return Mode == "work"; } }

        // ---- settings.ini ----------------------------------------------------

        static void SaveAutoUpdate(bool on)
        {
            try
            {
                Directory.CreateDirectory(Program.Root);
                var lines = File.Exists(SettingsFile)
                    ? new List<string>(File.ReadAllLines(SettingsFile))
                    : new List<string>();
                bool found = false;
                // Every line whose trimmed text starts with AutoUpdate=, in any case, is
                // rewritten; all other lines are kept as they were, and the key is appended when
                // it is missing.
                for (int i = 0; i < lines.Count; i++)
                {
                    if (lines[i].Trim().StartsWith("AutoUpdate=", StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = "AutoUpdate=" + (on ? "true" : "false");
                        found = true;
                    }
                }
                if (!found) lines.Add("AutoUpdate=" + (on ? "true" : "false"));
                File.WriteAllLines(SettingsFile, lines.ToArray());
            }
            catch { /* ignore */ }
        }

        // Force one screen into a state without running anything,
        // so the self-test can render every screen.
        public void Sample(string mode)
        {
            Mode = mode;
            if (mode == "work" || mode == "done")
            {
                RunMode = "install";
                string[] states = mode == "work"
                    ? new[] { "ok", "running", "pending", "pending" }
                    : new[] { "ok", "ok", "ok", "ok" };
                // For example, six tools in work mode get ok, running, pending, pending, pending,
                // pending; in done mode the first four are ok and any beyond them stay pending.
                for (int i = 0; i < Tools.Count; i++) Tools[i].State = i < states.Length ? states[i] : "pending";
                // These lines are appended on every call and never cleared, so each sampled
                // screen's log grows.
                log.AppendLine("==> Building Leanback Mode");
                log.AppendLine("    built C:\\Users\\you\\AppData\\Local\\LeanbackMode\\LeanbackMode.exe");
                showLog = (mode == "work");
                // Forcing success makes the done screen render its success view.
                doneOk = true;
            }
            Refresh();
        }

        // Pretend the first two tools are already installed so the "your tools" and
        // "remove" pictures can be rendered on a fresh machine.
        public void SampleInstalled()
        {
            // The first tool gets the version "1.0" and the second the manifest's own version, so
            // the two render installed with their own version strings while the rest render
            // uninstalled.
            for (int i = 0; i < Tools.Count; i++) Tools[i].Installed = i == 0 ? "1.0" : (i == 1 ? Tools[i].Info.Version : null);
            foreach (ToolItem t in Tools) t.SetQuiet(t.IsInstalled);
            Refresh();
        }
    }
}
