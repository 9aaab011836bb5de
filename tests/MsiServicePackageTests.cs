/*
 * Reads and writes Property rows of a package built by Package.Make. GetMsiProperty reports a
 * missing property as success with a null Value. SetMsiProperty fails for a row that does not
 * exist, leaving the file byte-for-byte unchanged, and it also fails for a value that is not a
 * string.
 */
using System;
using System.IO;
using MsiCleaner.Model;
using Xunit;

namespace MsiCleaner.Tests
{
    public class MsiServicePackageTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh package, and a
        /// rename in one test never reaches another.
        /// </summary>
        private readonly string path = Package.Make("{6A1F0E2D-3C4B-4A59-8E7D-1B2C3D4E5F60}");

        [Fact]
        public void GetMsiPropertyReadsTheValue()
        {
            var result = MsiService.GetMsiProperty(path, "ProductName");
            Assert.Equal(MsiError.None, result.MsiError);
            Assert.Equal("Demo", result.Value);

            // There is no row for this property, yet the call still succeeds.
            var absent = MsiService.GetMsiProperty(path, "ARPHELPLINK");
            Assert.Equal(MsiError.None, absent.MsiError);
            Assert.Null(absent.Value);
        }

        [Fact]
        public void SetMsiPropertyChangesOnlyThatProperty()
        {
            Assert.Equal(MsiError.None, MsiService.SetMsiProperty(path, "ProductName", "Renamed demo").MsiError);
            Assert.Equal("Renamed demo", MsiService.GetMsiProperty(path, "ProductName").Value);
            Assert.Equal("Maker", MsiService.GetMsiProperty(path, "Manufacturer").Value);

            var before = File.ReadAllBytes(path);
            Assert.NotEqual(0u, MsiService.SetMsiProperty(path, "ARPHELPLINK", "http://localhost/").Win32Error);
            Assert.Equal(before, File.ReadAllBytes(path));
            Assert.Null(MsiService.GetMsiProperty(path, "ARPHELPLINK").Value);

            // A double is rejected, and the earlier value stays.
            Assert.NotEqual(MsiError.None, MsiService.SetMsiProperty(path, "ProductName", 1.5).MsiError);
            Assert.Equal("Renamed demo", MsiService.GetMsiProperty(path, "ProductName").Value);
        }

        [Fact]
        public void GetMsiPropertyOfAFileThatIsNoPackage()
        {
            var text = Path.GetTempFileName();
            File.WriteAllText(text, "no package");
            Assert.Equal(MsiError.PackageOpenFailed, MsiService.GetMsiProperty(text, "ProductName").MsiError);
        }
    }
}
