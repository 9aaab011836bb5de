/*
 * Wraps the Win32 code returned by a Windows Installer call together with an optional string
 * value, and derives a coarse MsiError category from that code when constructed; all three
 * properties are fixed after construction.
 */
namespace MsiCleaner.Model
{    
    public class MsiResult
    {        
        public MsiError MsiError { get; private set; }

        public uint Win32Error { get; private set; }

        public string Value { get; private set; }

        public MsiResult(uint win32Error, string value)
        {            
            Win32Error = win32Error;
            Value = value;
            MsiError = GetMsiError(win32Error);
        }

        private MsiError GetMsiError(uint win32Error)
        {
            // Only 0, 1603, 1618 and 1619 get their own category; any other code, such as 234 for
            // more data, becomes Undefined, while Win32Error still keeps the raw number.
            switch (win32Error)
            {
                case 0:
                    return Model.MsiError.None;
                case 1603:
                    return Model.MsiError.InstallFailure;
                case 1618:
                    return Model.MsiError.AlreadyRunning;
                case 1619:
                    return Model.MsiError.PackageOpenFailed;
                default:
                    return Model.MsiError.Undefined;
            }
        }
    }
}
