/*
 * Runs the embedded install.ps1 through the dotnet-hosted pwsh, passing the mode and tool ids in
 * WUT_MODE and WUT_TOOLS. It then checks the ##WUT marker lines the script prints and the versions
 * Manifest reads back afterwards. Run also ties the exit code to the final done marker, so every
 * call checks that pairing.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace UnlockedToolkitSetup.Tests
{
    // install.ps1 run as Runner runs it, with PowerShell 7 from the tool manifest.
    public class InstallScriptTests : TempHome
    {
        /// <summary>
        /// Each test starts with no version record, so InstalledVersion reflects only what the
        /// script writes during that test.
        /// </summary>
        public InstallScriptTests() { File.Delete(Manifest.VersionFile); }

        static string Run(string mode, string ids)
        {
            string script = Path.Combine(Dir, "install.ps1");
            File.WriteAllText(script, Manifest.Resource("install.ps1"), Encoding.ASCII);
            var psi = new ProcessStartInfo("dotnet", "pwsh -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.EnvironmentVariables["WUT_MODE"] = mode;
            psi.EnvironmentVariables["WUT_TOOLS"] = ids;
            using (Process p = Process.Start(psi))
            {
                // Output is read to the end before waiting, so a full stdout pipe cannot block the
                // child while the test waits on it.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(output.Contains("##WUT done ok") ? 0 : 1, p.ExitCode);
                return output;
            }
        }

        [Fact]
        public void InstallRecordsToolsAndRemoveTakesThemOff()
        {
            Manifest m = Manifest.Load();
            string output = Run("install", "leanback,autozoom");
            Assert.Contains("##WUT begin leanback", output);
            Assert.Contains("##WUT end leanback ok", output);
            Assert.Contains("##WUT begin autozoom", output);
            Assert.Contains("##WUT end autozoom ok", output);
            Assert.Contains("##WUT done ok", output);
            // Only the two installed ids may carry their manifest version; every other tool must
            // read as not installed (null).
            foreach (ToolInfo t in m.Tools)
                Assert.Equal(t.Id == "leanback" || t.Id == "autozoom" ? t.Version : null, Manifest.InstalledVersion(t));

            Assert.Contains("##WUT done ok", Run("uninstall", "leanback"));
            // In manifest order Tools[0] is leanback and Tools[2] is autozoom, so removing
            // leanback must leave autozoom's record in place.
            Assert.Null(Manifest.InstalledVersion(m.Tools[0]));
            Assert.Equal(m.Tools[2].Version, Manifest.InstalledVersion(m.Tools[2]));
        }

        [Fact]
        public void AnUnknownToolFailsTheRun()
        {
            string output = Run("install", "nosuchtool");
            Assert.Contains("##WUT end nosuchtool fail", output);
            Assert.DoesNotContain("##WUT done ok", output);
        }
    }
}
