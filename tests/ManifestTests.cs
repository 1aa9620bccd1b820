/*
 * Checks how Manifest loads the bundled manifest, how its line parser reads text, and how it finds
 * an installed version, starting each test with the version record deleted.
 */
using System.IO;
using Xunit;

namespace UnlockedToolkitSetup.Tests
{
    public class ManifestTests : TempHome
    {
        public ManifestTests() { File.Delete(Manifest.VersionFile); }

        [Fact]
        public void LoadGivesTheBuildAndTheToolsInOrder()
        {
            Manifest m = Manifest.Load();
            Assert.StartsWith("1.0.0-001 (", m.Build);
            Assert.Equal(new[] { "leanback", "mediatabjump", "autozoom", "toolkit" }, m.Ids);
            Assert.Equal("Leanback Mode", m.Tools[0].Name);
            foreach (ToolInfo t in m.Tools)
            {
                Assert.NotEmpty(t.Name);
                Assert.NotEmpty(t.Version);
            }
        }

        [Fact]
        public void ParseSkipsCommentsAndBlanksAndKeepsEqualsInValues()
        {
            // Comment lines (# or ;) and blank lines drop out whatever line ending they use; key
            // and value are trimmed and split at the first '=', so Tool.Name gets "A = B".
            var d = Manifest.Parse("# a comment = no\r\n; another = no\n\n  Tool.Name = A = B  \nempty=\n");
            Assert.Equal(2, d.Count);
            // Lookup ignores key case, and Get gives an empty string both for an empty value and
            // for a missing key.
            Assert.Equal("A = B", Manifest.Get(d, "tool.name"));
            Assert.Equal("", Manifest.Get(d, "empty"));
            Assert.Equal("", Manifest.Get(d, "missing"));
        }

        [Fact]
        public void InstalledVersionTakesTheRecordThenTheDetectFile()
        {
            string exe = Path.Combine(Dir, "Tool.exe");
            File.WriteAllText(exe, "");
            var found = new ToolInfo { Id = "tool", Detect = exe };
            var missing = new ToolInfo { Id = "other", Detect = Path.Combine(Dir, "Other.exe") };
            // With no record, a tool whose Detect file exists reads as "?" and one whose file is
            // absent reads as null.
            Assert.Equal("?", Manifest.InstalledVersion(found));
            Assert.Null(Manifest.InstalledVersion(missing));

            Directory.CreateDirectory(Program.Root);
            // A record entry for the id takes precedence over the detect file.
            File.WriteAllText(Manifest.VersionFile, "tool=2.0\n");
            Assert.Equal("2.0", Manifest.InstalledVersion(found));
        }
    }
}
