/*
 * Renders the setup page in the light and dark themes to PNG files in outDir and writes a text
 * report there, returning 1 if anything failed and 0 otherwise. A trace listener is attached to
 * WPF's data-binding trace source before any page is built, so binding warnings and errors count
 * as failures just like exceptions. For each theme a fresh view-model is built with every tool
 * shown as uninstalled and switched on. Its page is detached from the window, forced into sample
 * states, and each state is laid out at 640x720 and encoded to PNG. The report is written as
 * selftest.txt even when something failed, and a failure to write it is ignored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace UnlockedToolkitSetup
{
    static class SelfTest
    {
        public static int Run(string outDir)
        {
            // The report collects one line per step; failures only ever moves from 0 to 1.
            var sb = new StringBuilder();
            var binding = new Collector();
            int failures = 0;
            try
            {
                Directory.CreateDirectory(outDir);
                // The WPF trace sources are reinitialised first, then the collector is added and
                // the level set to Warning, so binding warnings and errors both reach it.
                PresentationTraceSources.Refresh();
                PresentationTraceSources.DataBindingSource.Listeners.Add(binding);
                PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Warning;

                // An Application must exist so the theme has a resource home and
                // Application.Current is set, which DoneBrush reads; explicit shutdown keeps it
                // alive regardless of what happens to the windows built below.
                var app = new Application();
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                var m = Manifest.Load();
                sb.AppendLine("manifest: build " + m.Build + ", " + m.Tools.Count + " tools: " + string.Join(", ", m.Ids.ToArray()));
                // An empty manifest counts as a failure, but rendering still goes on so the report
                // shows as much as it can.
                if (m.Tools.Count == 0) { sb.AppendLine("no tools in manifest.ini"); failures = 1; }

                string script = Manifest.Resource("install.ps1");
                // An ordinal search for the marker line tells the toolkit installer apart from any
                // other embedded install.ps1.
                if (script.IndexOf("##WUT-POWERSHELL-BELOW##", StringComparison.Ordinal) < 0)
                { sb.AppendLine("install.ps1 isn't the toolkit installer"); failures = 1; }

                foreach (bool dark in new[] { false, true })
                {
                    Ui.LoadTheme(app, dark);
                    string suffix = dark ? "-dark" : "";

                    // one fresh view-model per theme
                    var vm = new SetupVm(m, false);
                    // Clearing Installed and switching every tool on makes the first screen the
                    // first-install view, whatever is actually installed on this machine.
                    foreach (ToolItem t in vm.Tools) { t.Installed = null; t.SetQuiet(true); }
                    var root = Detach(Ui.BuildWindow(vm));
                    vm.Sample("choose");
                    Save(root, Path.Combine(outDir, "setup-choose" + suffix + ".png"), sb);
                    if (!dark)
                    {
                        // the other screens, in the light theme only
                        vm.SampleInstalled();
                        Save(root, Path.Combine(outDir, "setup-update.png"), sb);
                        // Mode is still "choose" here, so the link command runs ShowRemove and the
                        // page becomes the remove screen.
                        vm.LinkCommand.Execute(null);
                        Save(root, Path.Combine(outDir, "setup-remove.png"), sb);
                        // In remove mode the secondary command runs ShowChoose, which restores the
                        // install picks before the work and done samples.
                        vm.SecondaryCommand.Execute(null);
                        vm.Sample("work");
                        Save(root, Path.Combine(outDir, "setup-working.png"), sb);
                        vm.Sample("done");
                        Save(root, Path.Combine(outDir, "setup-done.png"), sb);
                    }
                }

                // The 256-pixel logo is drawn with System.Drawing, and the bitmap is disposed once
                // it has been saved.
                using (var icon = Ui.DrawLogo(256)) icon.Save(Path.Combine(outDir, "setup-icon.png"));
            }
            catch (Exception e) { sb.AppendLine("FAILED: " + e); failures = 1; }

            // This check sits after the catch, so binding problems fail the test even when every
            // picture rendered.
            if (binding.Count > 0)
            {
                sb.AppendLine("Binding problems:");
                sb.Append(binding.Text);
                failures = 1;
            }
            sb.AppendLine(failures == 0 ? "OK" : "FAILED");
            // Failing to write the report doesn't change the result; the return value still
            // carries it.
            try { File.WriteAllText(Path.Combine(outDir, "selftest.txt"), sb.ToString()); } catch { /* ignore */ }
            return failures;
        }

        static FrameworkElement Detach(Window w)
        {
            // Take the page out of its window, so the picture is the layout and
            // nothing else.
            var root = (FrameworkElement)w.Content;
            // Once the content leaves the window it no longer inherits the window's DataContext,
            // so it is copied across; font, ink and size are set on the root so text keeps the
            // theme without the window around it.
            object dc = w.DataContext;
            w.Content = null;
            root.DataContext = dc;
            root.SetResourceReference(TextElement.FontFamilyProperty, "UiFont");
            root.SetResourceReference(TextElement.ForegroundProperty, "Ink");
            TextElement.SetFontSize(root, 14);
            return root;
        }

        static void Save(FrameworkElement root, string file, StringBuilder report)
        {
            // run a few layout passes so nothing reads a stale size
            for (int i = 0; i < 3; i++)
            {
                // Each pass first lets pending dispatcher work run, so bindings updated by the
                // last state change are applied before measuring.
                Ui.Settle();
                root.Measure(new Size(640, 720));
                root.Arrange(new Rect(0, 0, 640, 720));
                root.UpdateLayout();
            }
            // At 96 DPI one layout unit is one pixel, so the bitmap matches the 640x720 arrange
            // size exactly.
            var bmp = new RenderTargetBitmap(640, 720, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(root);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (FileStream fs = File.Create(file)) enc.Save(fs);
            report.AppendLine("rendered " + Path.GetFileName(file));
        }

        /// <summary>
        /// The default TraceListener event formatting writes the header with Write and ends each
        /// traced event with one WriteLine, so Count is the number of binding messages received.
        /// </summary>
        class Collector : TraceListener
        {
            public readonly StringBuilder Text = new StringBuilder();
            public int Count;
            public override void Write(string message) { Text.Append(message); }
            public override void WriteLine(string message) { Text.AppendLine(message); Count++; }
        }
    }
}
