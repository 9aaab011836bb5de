namespace MsiCleaner.Model
{
    /// <summary>
    /// Coarse classification of a native installer return code, as MsiResult makes it.
    /// </summary>
    public enum MsiError
    {
        None,
        InstallFailure,
        AlreadyRunning,
        PackageOpenFailed,
        Undefined
    }
}
