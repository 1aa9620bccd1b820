/*
 * Checks two Program features directly: the icon written by the private MakeIcon, reached through
 * reflection, and the Add/Remove Programs entry that Registration writes under the current user
 * and then deletes.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace UnlockedToolkitSetup.Tests
{
    public class ProgramTests : TempHome
    {
        // --make-icon: one PNG image an entry, 16 to 256 px. Mono's Icon can't read
        // PNG entries, so the directory is read here and each entry decoded.
        [Fact]
        public void MakeIconWritesEightPngSizes()
        {
            string file = Path.Combine(Dir, "setup.ico");
            MethodInfo make = typeof(Program).GetMethod("MakeIcon", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(0, make.Invoke(null, new object[] { file }));

            byte[] ico = File.ReadAllBytes(file);
            var r = new BinaryReader(new MemoryStream(ico));
            // ICO header: a reserved word of 0, type 1 for an icon, then the entry count; each
            // 16-byte directory entry starts at byte 6.
            Assert.Equal(0, r.ReadInt16());
            Assert.Equal(1, r.ReadInt16());
            int count = r.ReadInt16();
            var sizes = new List<int>();
            for (int i = 0; i < count; i++)
            {
                r.BaseStream.Position = 6 + 16 * i;
                // Byte 0 of an entry is the width, where 0 stands for 256; bytes 8 and 12 hold the
                // image length and its offset in the file.
                int width = r.ReadByte();
                r.BaseStream.Position = 6 + 16 * i + 8;
                int length = r.ReadInt32(), offset = r.ReadInt32();
                // The entry's bytes must decode as a square PNG whose width matches the directory.
                using (var bmp = new Bitmap(new MemoryStream(ico, offset, length)))
                {
                    Assert.Equal(ImageFormat.Png.Guid, bmp.RawFormat.Guid);
                    Assert.Equal(width == 0 ? 256 : width, bmp.Width);
                    Assert.Equal(bmp.Width, bmp.Height);
                    sizes.Add(bmp.Width);
                }
            }
            Assert.Equal(new[] { 16, 20, 24, 32, 40, 48, 64, 256 }, sizes);
        }

        // Add/Remove Programs, as install and remove leave it.
        [Fact]
        public void RegisterWritesUninstallEntryAndUnregisterRemovesIt()
        {
            Registration.Register(Manifest.FromText("build = 1.0.0-001 (2026-08-01)\ntools = leanback"));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Program.UninstallKey))
            {
                Assert.NotNull(k);
                Assert.Equal("1.0.0.001", k.GetValue("DisplayVersion"));
                Assert.EndsWith("--uninstall", (string)k.GetValue("UninstallString"));
            }
            Registration.Unregister();
            Assert.Null(Registry.CurrentUser.OpenSubKey(Program.UninstallKey));
        }
    }
}
