/*
 * Static helpers behind the setup window: they load XAML embedded in the assembly, put a light or
 * dark palette of frozen brushes into the application's resources, build the window from
 * Setup.xaml bound to a SetupVm, and draw the logo bitmap. Dark holds the theme last chosen by
 * LoadTheme and is read once the window's native handle exists, so the theme has to be loaded
 * before the window is shown. ScrollLog and Settle serve the view-model and the self-test: one
 * keeps the log box scrolled to its end, the other waits until queued layout and binding work has
 * run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Interop;

namespace UnlockedToolkitSetup
{
    static class Ui
    {
        /// <summary>
        /// Written by LoadTheme and read in the window's SourceInitialized handler.
        /// </summary>
        public static bool Dark;

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Looks the stream up by its manifest resource name; a missing resource throws
        /// FileNotFoundException, and the stream is disposed once parsed.
        /// </summary>
        public static object LoadXaml(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s != null) return XamlReader.Load(s);
                throw new FileNotFoundException("Setup was built without " + name + ".");
            }
        }

        public static void LoadTheme(Application app)
        {
            LoadTheme(app, SystemDark());
        }

        public static void LoadTheme(Application app, bool dark)
        {
            // Theme.xaml is merged only on the first call; later calls just replace the palette
            // brushes, so switching themes never stacks dictionaries.
            if (app.Resources.MergedDictionaries.Count == 0)
                app.Resources.MergedDictionaries.Add((ResourceDictionary)LoadXaml("Theme.xaml"));
            Dark = dark;
            var r = app.Resources;
            string[] keys = { "BgPage", "BgWin", "BgSide", "BgCard", "Line", "Ink", "Ink2", "Mut", "Soft", "Off" };
            string[] light = { "#F9F9FB", "#F4F4F7", "#ECECF1", "#FFFFFF", "#E3E3EA", "#1B1B21", "#3B3B45", "#6B6B76", "#EEEEF3", "#C9C9D2" };
            string[] dk = { "#26262D", "#1C1C21", "#222228", "#2B2B32", "#3A3A43", "#F2F2F5", "#D2D2DA", "#9C9CA8", "#35353D", "#56565F" };
            // The three arrays are parallel by index: keys[i] gets either light[i] or dk[i].
            for (int i = 0; i < keys.Length; i++) r[keys[i]] = Solid(dark ? dk[i] : light[i]);
            r["Accent"] = Solid(dark ? "#6E8FF8" : "#3B6CF6");
            r["AccentInk"] = Solid("#FFFFFF");
        }

        static bool SystemDark()
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    // Dark only when the value is an int equal to 0; a missing key, another type
                    // or any read error means light.
                    object v = k == null ? null : k.GetValue("AppsUseLightTheme");
                    return v is int && (int)v == 0;
                }
            }
            catch { return false; }
        }

        public static SolidColorBrush Solid(string hex)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // A frozen brush is read-only and can be shared between elements and threads.
            b.Freeze();
            return b;
        }

        public static Brush Gradient(string a, string b)
        {
            // Relative points (0,0) and (1,1) run the gradient diagonally from top-left to
            // bottom-right of whatever it fills.
            var g = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(a),
                                            (Color)ColorConverter.ConvertFromString(b),
                                            new Point(0, 0), new Point(1, 1));
            g.Freeze();
            return g;
        }

        // small accent brush for each tool
        public static Brush ToolBrush(string id)
        {
            // Any id not listed here gets the neutral default gradient.
            switch (id)
            {
                case "leanback":    return Gradient("#3B6CF6", "#7C5CFF");
                case "mediatabjump": return Gradient("#FF8A5B", "#E5487A");
                case "autozoom":    return Gradient("#D98E04", "#B5452A");
                case "toolkit":     return Gradient("#0E8FA3", "#16A37B");
                default:            return Gradient("#5B6472", "#2A2F3A");
            }
        }

        // ---- build the setup window ------------------------------------------

        public static Window BuildWindow(SetupVm vm)
        {
            var w = (Window)LoadXaml("Setup.xaml");
            w.DataContext = vm;
            // Lets the view-model close the window and find its log box.
            vm.Window = w;

            try
            {
                // the taskbar and Alt+Tab take the window icon from the EXE
                using (System.Drawing.Icon ico = System.Drawing.Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName))
                    w.Icon = Imaging.CreateBitmapSourceFromHIcon(ico.Handle, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }
            catch { /* no icon is cosmetic */ }

            // The native handle exists only once SourceInitialized fires, so attribute 20 is set
            // here to 1 when Dark is on and 0 otherwise; a failure just leaves the default frame.
            w.SourceInitialized += delegate {
                IntPtr h = new WindowInteropHelper(w).Handle;
                int dark = Dark ? 1 : 0;
                try { DwmSetWindowAttribute(h, 20, ref dark, sizeof(int)); } catch { /* cosmetic */ }
            };
            w.Closing += delegate (object s, System.ComponentModel.CancelEventArgs e) {
                // Closing is refused while installers run, because the window's commands drive the
                // run's states and its completion.
                if (vm.Busy)
                {
                    e.Cancel = true;
                    MessageBox.Show(w, "Setup is still working. It closes by itself if you wait a moment.",
                        "Windows Unlocked Toolkit Setup");
                }
            };
            return w;
        }

        public static void ScrollLog(Window w)
        {
            if (w == null) return;
            // Looks up the element named "Log" in the loaded XAML; without it nothing is scrolled.
            var log = w.FindName("Log") as TextBox;
            if (log != null) log.ScrollToEnd();
        }

        // ---- icons ---------------------------------------------------------

        public static System.Drawing.Bitmap DrawLogo(int size)
        {
            var bmp = new System.Drawing.Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(System.Drawing.Color.Transparent);
                // The drawing uses a 64-unit grid scaled to the requested size; at 256 pixels s is
                // 4, so the outer square starts at 4, is 248 wide and has corners of radius 60.
                float s = size / 64f;

                using (var rect = Rounded(1 * s, 1 * s, 62 * s, 62 * s, 15 * s))
                using (var grad = new System.Drawing.Drawing2D.LinearGradientBrush(
                    new System.Drawing.PointF(0, 0), new System.Drawing.PointF(size, size),
                    System.Drawing.Color.FromArgb(0x3B, 0x6C, 0xF6),
                    System.Drawing.Color.FromArgb(0x7C, 0x5C, 0xFF)))
                    g.FillPath(grad, rect);

                // The stroke never drops below 1.5 pixels; at 16 pixels s is 0.25 and 4.2 * 0.25 =
                // 1.05, so 1.5 is used.
                using (var pen = new System.Drawing.Pen(System.Drawing.Color.White, Math.Max(1.5f, 4.2f * s)))
                {
                    pen.StartCap = pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    // A filled white rounded rectangle in the lower half, with an arc and a short
                    // vertical line stroked above it.
                    using (var body = Rounded(17 * s, 29 * s, 30 * s, 22 * s, 4 * s))
                    using (var brush = new System.Drawing.SolidBrush(System.Drawing.Color.White))
                        g.FillPath(brush, body);
                    g.DrawArc(pen, 22 * s, 12 * s, 18 * s, 20 * s, 180, 150);
                    g.DrawLine(pen, 22 * s, 22 * s, 22 * s, 29.5f * s);
                }
            }
            return bmp;
        }

        static System.Drawing.Drawing2D.GraphicsPath Rounded(float x, float y, float w, float h, float r)
        {
            var p = new System.Drawing.Drawing2D.GraphicsPath();
            // Each corner is a quarter arc inside a 2r square, added clockwise from the top-left;
            // AddArc joins consecutive arcs with straight edges and CloseFigure adds the last one.
            float d = r * 2;
            p.AddArc(x, y, d, d, 180, 90);
            p.AddArc(x + w - d, y, d, d, 270, 90);
            p.AddArc(x + w - d, y + h - d, d, d, 0, 90);
            p.AddArc(x, y + h - d, d, d, 90, 90);
            p.CloseFigure();
            return p;
        }

        // Give a freshly built window a chance to lay itself out before the caller
        // starts reading it.
        public static void Settle()
        {
            // Invoking an empty delegate at ApplicationIdle blocks until the dispatcher has run
            // all higher-priority work queued before it, such as layout, rendering and data
            // binding.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                (Action)(delegate { }));
        }
    }
}
