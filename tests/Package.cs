using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The stand-in for msi.dll keeps global state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MsiCleaner.Tests
{
    /// <summary>
    /// Makes a package with msitools' msibuild: a Property table with the given product code.
    /// </summary>
    public static class Package
    {
        public const string UpgradeCode = "{0F6C2C5B-8E3A-4D6B-9A51-2F7E4C1D3B90}";

        public static string Make(string productCode)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".msi");
            Msibuild(path, "-q", "CREATE TABLE `Property` (`Property` CHAR(72) NOT NULL, `Value` LONGCHAR NOT NULL LOCALIZABLE PRIMARY KEY `Property`)");
            foreach (var (name, value) in new[] { ("ProductCode", productCode), ("ProductName", "Demo"), ("ProductVersion", "1.2.3"), ("Manufacturer", "Maker"), ("UpgradeCode", UpgradeCode) })
            {
                Msibuild(path, "-q", $"INSERT INTO `Property` (`Property`, `Value`) VALUES ('{name}', '{value}')");
            }
            return path;
        }

        private static void Msibuild(params string[] args)
        {
            var start = new ProcessStartInfo("msibuild");
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using var process = Process.Start(start);
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }
}
