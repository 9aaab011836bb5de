/*
 * Installs, queries and uninstalls packages from Package.Make on this machine. Each test uses its
 * own product code so that installs do not collide, and the assembly turns off parallel tests.
 */
using System.IO;
using MsiCleaner.Model;
using Xunit;

namespace MsiCleaner.Tests
{
    public class MsiServiceProductTests
    {
        [Fact]
        public void InstallListQueryAndUninstall()
        {
            const string code = "{2B7E1C4D-5F60-4A1B-8C2D-3E4F5A6B7C8D}";
            // INSTALLUILEVEL_NONE keeps the install from showing any dialog.
            Assert.Equal(MsiError.None, MsiService.MsiInstall(Package.Make(code), null, INSTALLUILEVEL.INSTALLUILEVEL_NONE).MsiError);

            Assert.Contains(code, MsiService.GetInstalledProducts());
            // Found through the UpgradeCode row that Package.Make writes.
            Assert.Contains(code, MsiService.GetInstalledRelatedProducts(Package.UpgradeCode));
            // The expected values are the ProductName, ProductVersion and Manufacturer rows of the
            // package.
            Assert.Equal("Demo", MsiService.GetInstalledMsiInfo(code, INSTALLPROPERTY.INSTALLPROPERTY_INSTALLEDPRODUCTNAME).Value);
            Assert.Equal("1.2.3", MsiService.GetInstalledMsiInfo(code, INSTALLPROPERTY.INSTALLPROPERTY_VERSIONSTRING).Value);
            Assert.Equal("Maker", MsiService.GetInstalledMsiInfo(code, INSTALLPROPERTY.INSTALLPROPERTY_PUBLISHER).Value);

            Assert.Equal(MsiError.None, MsiService.MsiUninstall(code, null, INSTALLUILEVEL.INSTALLUILEVEL_NONE).MsiError);
            Assert.DoesNotContain(code, MsiService.GetInstalledProducts());
            // Uninstalling removes the product from both enumerations.
            Assert.DoesNotContain(code, MsiService.GetInstalledRelatedProducts(Package.UpgradeCode));
        }

        [Fact]
        public void InstallWritesTheLog()
        {
            const string code = "{3C8F2D5E-6071-4B2C-9D3E-4F5A6B7C8D9E}";
            var log = Path.GetTempFileName();
            // Install and uninstall write to the same log, which must then hold the product code
            // and the command line passed here.
            MsiService.MsiInstall(Package.Make(code), "REBOOT=ReallySuppress", INSTALLUILEVEL.INSTALLUILEVEL_NONE, log);
            MsiService.MsiUninstall(code, null, INSTALLUILEVEL.INSTALLUILEVEL_NONE, log);

            var text = File.ReadAllText(log);
            Assert.Contains(code, text);
            Assert.Contains("REBOOT=ReallySuppress", text);
        }

        [Fact]
        public void ProductThatIsNotInstalled()
        {
            const string code = "{4D9A3E6F-7182-4C3D-AE4F-5A6B7C8D9EAF}";
            var uninstall = MsiService.MsiUninstall(code, null, INSTALLUILEVEL.INSTALLUILEVEL_NONE);
            // An unknown product is not one of the mapped codes, so it comes back as Undefined
            // with 1605 kept as the raw code.
            Assert.Equal(MsiError.Undefined, uninstall.MsiError);
            Assert.Equal(1605u, uninstall.Win32Error);

            var info = MsiService.GetInstalledMsiInfo(code, INSTALLPROPERTY.INSTALLPROPERTY_PRODUCTNAME);
            Assert.Equal(1605u, info.Win32Error);
            Assert.Null(info.Value);
        }
    }
}
