/*
 * Checks how MsiResult sorts a native return code: 0 is None, 1603, 1618 and 1619 each map to
 * their own category, and any other code is Undefined.
 */
using MsiCleaner.Model;
using Xunit;

namespace MsiCleaner.Tests
{
    public class MsiResultTests
    {
        [Fact]
        public void ClassifiesReturnCodes()
        {
            Assert.Equal(MsiError.None, new MsiResult(0, "v").MsiError);
            Assert.Equal(MsiError.InstallFailure, new MsiResult(1603, null).MsiError);
            Assert.Equal(MsiError.AlreadyRunning, new MsiResult(1618, null).MsiError);
            Assert.Equal(MsiError.PackageOpenFailed, new MsiResult(1619, null).MsiError);

            var other = new MsiResult(234, null);
            Assert.Equal(MsiError.Undefined, other.MsiError);
            // The raw code is kept as it came.
            Assert.Equal(234u, other.Win32Error);
        }
    }
}
