namespace MsiCleaner.Model
{
    /// <summary>
    /// The msi.h values that MsiService passes to msi.dll; each keeps Windows Installer's number.
    /// </summary>
    public enum INSTALLUILEVEL
    {
        INSTALLUILEVEL_DEFAULT = 1,
        INSTALLUILEVEL_NONE = 2
    }

    public enum MSIOPENPACKAGEFLAGS
    {
        MSIOPENPACKAGEFLAGS_IGNOREMACHINESTATE = 1
    }

    public enum MSIINSTALLCONTEXT
    {
        MSIINSTALLCONTEXT_MACHINE = 4
    }

    public enum INSTALLLEVEL
    {
        INSTALLLEVEL_DEFAULT = 0
    }

    public enum INSTALLSTATE
    {
        INSTALLSTATE_ABSENT = 2
    }

    public enum INSTALLLOGMODE
    {
        INSTALLLOGMODE_INFO = 16
    }

    public enum INSTALLLOGATTRIBUTES
    {
        INSTALLLOGATTRIBUTES_APPEND = 1
    }

    public enum MSIMODIFYMODE
    {
        MSIMODIFY_REPLACE = 4
    }

    /// <summary>
    /// The product properties that MsiService.GetInstalledMsiInfo reads; its dictionary turns each
    /// into the name that msi.dll takes, so the numbers never reach msi.dll.
    /// </summary>
    public enum INSTALLPROPERTY
    {
        INSTALLPROPERTY_PRODUCTSTATE,
        INSTALLPROPERTY_HELPLINK,
        INSTALLPROPERTY_HELPTELEPHONE,
        INSTALLPROPERTY_INSTALLDATE,
        INSTALLPROPERTY_INSTALLEDPRODUCTNAME,
        INSTALLPROPERTY_INSTALLLOCATION,
        INSTALLPROPERTY_INSTALLSOURCE,
        INSTALLPROPERTY_LOCALPACKAGE,
        INSTALLPROPERTY_PUBLISHER,
        INSTALLPROPERTY_URLINFOABOUT,
        INSTALLPROPERTY_URLUPDATEINFO,
        INSTALLPROPERTY_VERSIONMINOR,
        INSTALLPROPERTY_VERSIONMAJOR,
        INSTALLPROPERTY_VERSIONSTRING,
        INSTALLPROPERTY_TRANSFORMS,
        INSTALLPROPERTY_LANGUAGE,
        INSTALLPROPERTY_PRODUCTNAME,
        INSTALLPROPERTY_ASSIGNMENTTYPE,
        INSTALLPROPERTY_PACKAGECODE,
        INSTALLPROPERTY_VERSION,
        INSTALLPROPERTY_PRODUCTICON,
        INSTALLPROPERTY_PACKAGENAME,
        INSTALLPROPERTY_AUTHORIZED_LUA_APP
    }
}
