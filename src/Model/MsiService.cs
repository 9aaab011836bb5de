using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace MsiCleaner.Model
{
    /// <summary>
    /// Static wrapper over msi.dll for reading and writing package properties, querying and
    /// enumerating installed products, and installing or removing them. Every call reports its
    /// native return code through MsiResult rather than throwing.
    /// </summary>
    public class MsiService
    {
        #region Member Variable

        /// <summary>
        /// Native return codes compared against the uint results of the msi.dll calls; any other
        /// code is passed through to the caller unchanged.
        /// </summary>
        private static readonly uint ERROR_SUCCESS = 0;
        private static readonly uint ERROR_MORE_DATA = 234;
        private static readonly uint ERROR_FUNCTION_FAILED = 1627;
        /// <summary>
        /// Field 1 of a fetched record is passed the property name and field 2 the value that
        /// replaces it.
        /// </summary>
        private static readonly int PROPERTY_RECORD_NAME = 1;
        private static readonly int PROPERTY_RECORD_VALUE = 2;        
        /// <summary>
        /// Buffer capacity for one product code as the enumeration calls fill it; a braced GUID
        /// string is 38 characters, plus one for the terminating null gives 39.
        /// </summary>
        private static readonly int PRODUCT_CODE_BUFFER_NUM = 39;

        #endregion

        #region MSI Interop (DLLImport)

        /// <summary>
        /// The MsiSetInternalUI function sets the user interface level for installation within an installation session.
        /// https://msdn.microsoft.com/en-us/library/aa370304.aspx 
        /// </summary>        
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = false)]
        private static extern INSTALLUILEVEL MsiSetInternalUI(INSTALLUILEVEL dwUILevel, ref IntPtr phWnd);

        /// <summary>
        /// The MsiOpenPackageEx function opens an installation package.
        /// https://msdn.microsoft.com/en-us/library/aa370562.aspx 
        /// </summary>                
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = false)]
        private static extern uint MsiOpenPackageEx(string szPackagePath, MSIOPENPACKAGEFLAGS flag, out IntPtr hProduct);

        /// <summary>
        /// The MsiCloseHandle function closes an open installation handle.
        /// https://msdn.microsoft.com/en-us/library/aa370129.aspx 
        /// </summary>        
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = false)]
        private static extern uint MsiCloseHandle(IntPtr hAny);

        /// <summary>
        /// The MsiGetProperty function gets the value of a property from the Property table.
        /// https://msdn.microsoft.com/en-us/library/aa369260.aspx 
        /// </summary>        
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = false)]
        private static extern uint MsiGetProperty(IntPtr hInstall, string szName, [Out] StringBuilder szValueBuf, ref int pchValueBuf);

        /// <summary>
        /// The MsiCreateRecord function creates a new record object with the specified number of fields.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = false)]
        private static extern uint MsiCreateRecord(uint cParams);

        /// <summary>
        /// The MsiRecordSetString function assigns a string value to the specified field in a record. 
        /// https://msdn.microsoft.com/en-us/library/aa370538.aspx
        /// </summary>         
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = false)]
        private static extern uint MsiRecordSetString(IntPtr hRecord, int iField, string szValue);

        /// <summary>
        /// The MsiRecordSetInteger function assigns an integer value to the specified field in a record. 
        /// https://msdn.microsoft.com/en-us/library/aa369351.aspx
        /// </summary>        
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = false)]
        private static extern uint MsiRecordSetInteger(IntPtr hRecord, int iField, int iValue);

        /// <summary>
        /// The MsiOpenDatabase function opens a database file and returns a handle to the database. 
        /// https://msdn.microsoft.com/en-us/library/aa370483.aspx
        /// </summary>       
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = false)]
        private static extern uint MsiOpenDatabase(string szDatabasePath, IntPtr phPersist, out IntPtr phDatabase);

        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = false)]
        private static extern uint MsiDatabaseOpenView(IntPtr hDatabase, [MarshalAs(UnmanagedType.LPWStr)] string szQuery, out IntPtr phView);

        /// <summary>
        /// The MsiViewExecute function executes a view, using the optional query parameters defined in a record.
        /// https://msdn.microsoft.com/en-us/library/aa370212.aspx
        /// </summary>        
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = false)]
        private static extern uint MsiViewExecute(IntPtr hView, IntPtr hRecord);

        /// <summary>
        /// The MsiViewFetch function fetches a record describing a column in the result set returned by executing a view. 
        /// https://msdn.microsoft.com/en-us/library/aa370227.aspx
        /// </summary>        
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = false)]
        private static extern uint MsiViewFetch(IntPtr hView, out IntPtr hRecord);

        /// <summary>
        /// The MsiViewModify function modifies, insert, refresh, updates, deletes, or validates the fetched record.
        /// https://msdn.microsoft.com/en-us/library/aa370237.aspx
        /// </summary>        
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = false)]
        private static extern uint MsiViewModify(IntPtr hView, int eModifyMode, IntPtr hRecord);

        /// <summary>
        /// The MsiViewClose function closes the view on an open database.
        /// https://msdn.microsoft.com/en-us/library/aa370217.aspx
        /// </summary>        
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = false)]
        private static extern uint MsiViewClose(IntPtr hView);

        /// <summary>
        /// The MsiDatabaseCommit function commits the changes that have been made to a database. 
        /// Before a database is committed, only the tables that were changed are held in memory. 
        /// The database is locked until it is committed.
        /// https://msdn.microsoft.com/en-us/library/aa370363.aspx
        /// </summary>        
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = false)]
        private static extern uint MsiDatabaseCommit(IntPtr hDatabase);

        /// <summary>
        /// The MsiGetProductInfoEx function gets product information for the registered products.
        /// The information requested is a string that corresponds to an existing standard or user-defined property.
        /// https://msdn.microsoft.com/en-us/library/aa370131.aspx
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = false)]
        private static extern uint MsiGetProductInfoEx(string szProductCode, string szUserSid, MSIINSTALLCONTEXT dwContext, string szProperty, [Out] StringBuilder lpValue, ref int pcchValue);

        /// <summary>
        /// The MsiEnumRelatedProducts function enumerates related products based on their UpgradeCode GUID as listed in the registry.
        /// https://msdn.microsoft.com/en-us/library/aa369189.aspx
        /// </summary>        
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = false)]
        private static extern uint MsiEnumRelatedProducts(string lpUpgradeCode, int dwReserved, int iProductIndex, StringBuilder lpProductBuf);

        /// <summary>
        /// The MsiInstallProduct function installs or configures a product. 
        /// The app, the App Resource Module, and the database must be installed to the same location for the patch to function correctly.
        /// https://msdn.microsoft.com/en-us/library/aa370536.aspx
        /// </summary>        
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = false)]
        private static extern uint MsiInstallProduct(string szPackagePath, string szCommandLine);

        /// <summary>
        /// The MsiConfigureProductEx function installs or configures a product.
        /// https://msdn.microsoft.com/en-us/library/aa369517.aspx#remarks
        /// </summary>        
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = false)]
        private static extern uint MsiConfigureProductEx(string szProduct, INSTALLLEVEL iInstallLevel, INSTALLSTATE eInstallState, string szCommandLine);

        /// <summary>
        /// The MsiEnableLog function can be called before a call to the MsiInstallProduct function to override the logging attributes set for the user or corporate desktop.
        /// https://msdn.microsoft.com/en-us/library/aa368524.aspx
        /// </summary>        
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = false)]
        private static extern uint MsiEnableLog(INSTALLLOGMODE dwLogMode, string szLogFile, INSTALLLOGATTRIBUTES dwLogAttributes);

        /// <summary>
        /// The MsiEnumProducts function enumerates the products registered in the Windows Installer system.
        /// https://msdn.microsoft.com/en-us/library/aa370356.aspx
        /// </summary>        
        [DllImport("msi.dll", CharSet = CharSet.Auto, SetLastError = true, ExactSpelling = false)]
        private static extern uint MsiEnumProducts(int iProductIndex, StringBuilder lpProductBuf);

        #endregion

        #region Member


        /// <summary>
        /// Dictionary that maps to MSI property values from INSTALLPROPERTY.
        /// https://msdn.microsoft.com/en-us/library/aa370130.aspx
        /// </summary>
        private static readonly Dictionary<INSTALLPROPERTY, string> installPropertyDic = new Dictionary<INSTALLPROPERTY, string>
        {
            { INSTALLPROPERTY.INSTALLPROPERTY_PRODUCTSTATE, "State" },
            { INSTALLPROPERTY.INSTALLPROPERTY_HELPLINK, "HelpLink" },
            { INSTALLPROPERTY.INSTALLPROPERTY_HELPTELEPHONE, "HelpTelephone" },
            { INSTALLPROPERTY.INSTALLPROPERTY_INSTALLDATE, "InstallDate" },
            { INSTALLPROPERTY.INSTALLPROPERTY_INSTALLEDPRODUCTNAME, "InstalledProductName" },
            { INSTALLPROPERTY.INSTALLPROPERTY_INSTALLLOCATION, "InstallLocation" },
            { INSTALLPROPERTY.INSTALLPROPERTY_INSTALLSOURCE, "InstallSource" },
            { INSTALLPROPERTY.INSTALLPROPERTY_LOCALPACKAGE, "LocalPackage" },
            { INSTALLPROPERTY.INSTALLPROPERTY_PUBLISHER, "Publisher" },
            { INSTALLPROPERTY.INSTALLPROPERTY_URLINFOABOUT, "URLInfoAbout" },
            { INSTALLPROPERTY.INSTALLPROPERTY_URLUPDATEINFO, "URLUpdateInfo" },
            { INSTALLPROPERTY.INSTALLPROPERTY_VERSIONMINOR, "VersionMinor" },
            { INSTALLPROPERTY.INSTALLPROPERTY_VERSIONMAJOR, "VersionMajor" },
            { INSTALLPROPERTY.INSTALLPROPERTY_VERSIONSTRING, "VersionString" },
            { INSTALLPROPERTY.INSTALLPROPERTY_TRANSFORMS, "Transforms" },
            { INSTALLPROPERTY.INSTALLPROPERTY_LANGUAGE, "Language" },
            { INSTALLPROPERTY.INSTALLPROPERTY_PRODUCTNAME, "ProductName" },
            { INSTALLPROPERTY.INSTALLPROPERTY_ASSIGNMENTTYPE, "AssignmentType" },
            { INSTALLPROPERTY.INSTALLPROPERTY_PACKAGECODE, "PackageCode" },
            { INSTALLPROPERTY.INSTALLPROPERTY_VERSION, "Version" },
            { INSTALLPROPERTY.INSTALLPROPERTY_PRODUCTICON, "ProductIcon" },
            { INSTALLPROPERTY.INSTALLPROPERTY_PACKAGENAME, "PackageName" },
            { INSTALLPROPERTY.INSTALLPROPERTY_AUTHORIZED_LUA_APP, "AuthorizedLUAApp" }
        };
        #endregion

        /// <summary>
        /// Reads one property from a package's Property table without installing it. Value is null
        /// unless the second, correctly sized read succeeds.
        /// </summary>
        public static MsiResult GetMsiProperty(string packagePath, string property)
        {
            // Set to the return value.
            string v = null;

            // Suppresses any dialog boxes regardless of the user interface level.
            var hWnd = IntPtr.Zero;
            // Set before opening the package so that opening it cannot raise any installer dialog.
            // This changes the UI level for later installer calls in the process too, until it is
            // set again.
            MsiSetInternalUI(INSTALLUILEVEL.INSTALLUILEVEL_NONE, ref hWnd);

            // The handle of the installation package.
            var hPackage = IntPtr.Zero;

            // The machine-state flag opens the package without evaluating the system state of the
            // machine, which allows a package to be read even if it is already installed or would
            // not install here.
            uint result = MsiOpenPackageEx(packagePath, MSIOPENPACKAGEFLAGS.MSIOPENPACKAGEFLAGS_IGNOREMACHINESTATE, out hPackage);
            if (result == ERROR_SUCCESS)
            {
                // Retrieve the specified value.
                var sb = new StringBuilder();
                // Starting with a zero-length buffer is a size probe: a property with a value
                // returns ERROR_MORE_DATA and puts the needed length, without the null, into c.
                int c = 0;
                // If this first call returns ERROR_SUCCESS (for example, for a property that is
                // empty or absent), v stays null and that success code is returned.
                result = MsiGetProperty(hPackage, property, sb, ref c);

                // Search again in order to retrieve all the information if buffer size is not enough.
                if (result == ERROR_MORE_DATA)
                {
                    // Add one for the terminating null; a 5-character value reports c = 5 and
                    // needs a buffer of 6.
                    c = c + 1;
                    sb = new StringBuilder(c);
                    result = MsiGetProperty(hPackage, property, sb, ref c);
                    if (result == ERROR_SUCCESS)
                    {
                        v = sb.ToString();
                    }
                }

                // Close the handle.
                MsiCloseHandle(hPackage);
            }

            // Return the operation result.
            return new MsiResult(result, v);
        }

        /// <summary>
        /// Rewrites one Property table row in the package file on disk and commits it. Every step
        /// runs only if the one before it succeeded, so the returned code is that of the first step
        /// that failed, or of the commit. A property with no existing row ends at the fetch with a
        /// non-success code and nothing is written.
        /// </summary>
        public static MsiResult SetMsiProperty(string packagePath, string property, object value)
        {
            // Holds the code of the last native step that ran; the catch overwrites it with the
            // last Win32 error if something throws, or with ERROR_FUNCTION_FAILED where that is 0.
            uint result;

            // The handle of the record.
            var hRecord = IntPtr.Zero;

            // The handle of the database.
            var hDatabase = IntPtr.Zero;

            // The handle of the database table.
            var hView = IntPtr.Zero;

            // The handle of the query parameters.
            var hQueryParams = IntPtr.Zero;

            // Write access mode.
            var hPersist = new IntPtr(1);

            // The handles start as IntPtr.Zero, so the finally can close them all without tracking
            // how far the sequence got.
            try
            {
                // Update Property table using SQL query.
                result = MsiOpenDatabase(packagePath, hPersist, out hDatabase);
                if (result == ERROR_SUCCESS)
                {
                    // The ? placeholder is bound from field 1 of hQueryParams at execute time, so
                    // the property name is never spliced into the SQL text.
                    var query = "SELECT `Property`, `Value` FROM `Property` WHERE `Property`=?";
                    result = MsiDatabaseOpenView(hDatabase, query, out hView);
                    if (result == ERROR_SUCCESS)
                    {
                        // MsiCreateRecord returns the handle as a uint, which is wrapped into the
                        // IntPtr that the other calls expect.
                        hQueryParams = new IntPtr(MsiCreateRecord(1));
                        MsiRecordSetString(hQueryParams, 1, property);
                        result = MsiViewExecute(hView, hQueryParams);
                        if (result == ERROR_SUCCESS)
                        {
                            result = MsiViewFetch(hView, out hRecord);
                            if (result == ERROR_SUCCESS)
                            {
                                // The replace below finds the row by its primary key, the name in
                                // field 1 of the fetched record.
                                result = MsiRecordSetString(hRecord, PROPERTY_RECORD_NAME, property);
                                if (result == ERROR_SUCCESS)
                                {
                                    // Set the value to record.
                                    if (value is int)
                                    {
                                        // Integer values are stored through the integer setter;
                                        // any other value is cast to string, so a value that is
                                        // neither int nor string throws InvalidCastException,
                                        // which the catch below handles.
                                        result = MsiRecordSetInteger(hRecord, PROPERTY_RECORD_VALUE, (int)value);
                                    }
                                    else
                                    {
                                        result = MsiRecordSetString(hRecord, PROPERTY_RECORD_VALUE, (string)value);
                                    }

                                    if (result == ERROR_SUCCESS)
                                    {
                                        // Rewrite from the record 
                                        // Replaces the fetched row with the edited record through
                                        // the open view.
                                        result = MsiViewModify(hView, (int)MSIMODIFYMODE.MSIMODIFY_REPLACE, hRecord);
                                        if (result == ERROR_SUCCESS)
                                        {
                                            // Close 
                                            result = MsiViewClose(hView);
                                            // The view is closed before the commit, and the commit
                                            // is the step that actually writes the change into the
                                            // file; without it, the update is lost when the
                                            // database handle closes.
                                            if (result == ERROR_SUCCESS)
                                            {
                                                // Commit the database.
                                                result = MsiDatabaseCommit(hDatabase);
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Retrieve the latest error; a managed exception, such as the failed cast,
                // sets none.
                result = (uint)Marshal.GetLastWin32Error();
                if (result == ERROR_SUCCESS)
                {
                    result = ERROR_FUNCTION_FAILED;
                }
            }
            finally
            {
                // Close all handles.
                MsiCloseHandle(hRecord);
                // Closing order runs from record, to query parameters, to view, to database.
                MsiCloseHandle(hQueryParams);
                MsiCloseHandle(hView);
                MsiCloseHandle(hDatabase);
            }


            // Return the operation result.
            return new MsiResult(result, null);
        }

        /// <summary>
        /// Obtain information about an installed product.
        /// </summary>
        /// <param name="productCode">The Product Code GUID of the application for which the information is being obtained.</param>
        /// <param name="propery">The name of the property for which the value is being returned.</param>
        /// <param name="userSid">A null-terminated string that is the security identifier (SID) of the user for which to retrieve product property values. 
        /// When this value is null, the SID is returned by the UserSID property.</param>
        /// <param name="context">Represents the context for which to retrieve product property values.</param>
        public static MsiResult GetInstalledMsiInfo(string productCode, INSTALLPROPERTY propery, string userSid = null, MSIINSTALLCONTEXT context = MSIINSTALLCONTEXT.MSIINSTALLCONTEXT_MACHINE)
        {
            // Set to the return value.
            string v = null;

            // Same probe-then-read pattern as GetMsiProperty: a zero-length buffer returns the
            // needed length, and one extra character is added for the null.
            var sb = new StringBuilder();
            int c = 0;
            // The dictionary maps the enum to the property name that the installer expects. An
            // enum member that is missing from the map throws KeyNotFoundException.
            uint winerr = MsiGetProductInfoEx(productCode, userSid, context, installPropertyDic[propery], sb, ref c);

            // Search again in order to retrieve all the information if buffer size is not enough.
            if (winerr == ERROR_MORE_DATA)
            {
                c = c + 1;
                sb = new StringBuilder(c);
                winerr = MsiGetProductInfoEx(productCode, userSid, context, installPropertyDic[propery], sb, ref c);
                if (winerr == ERROR_SUCCESS)
                {
                    v = sb.ToString();
                }
            }

            // Return string if win32error is 0.
            return new MsiResult(winerr, v);
        }

        /// <summary>
        /// Get installed products.
        /// </summary>        
        public static IEnumerable<string> GetInstalledProducts()
        {
            // The single buffer is reused for every index; each successful call overwrites it with
            // the next product code.
            var sb = new StringBuilder(PRODUCT_CODE_BUFFER_NUM);
            // The index climbs until the call returns anything other than success, which covers
            // both the end of the list and real errors; the callers cannot tell these apart. The
            // enumeration is lazy and runs only as it is iterated.
            for (int i = 0; ; i++)
            {
                if (MsiEnumProducts(i, sb) != ERROR_SUCCESS)
                {
                    break;
                }

                var productCode = sb.ToString();

                if (!string.IsNullOrEmpty(productCode))
                {
                    yield return productCode;
                }
            }
        }

        /// <summary>
        /// Get related products with upgrade code.
        /// </summary>
        /// <param name="upgradeCode">UpgradeCode GUID</param>
        /// <returns></returns>
        public static IEnumerable<string> GetInstalledRelatedProducts(string upgradeCode)
        {
            var sb = new StringBuilder(PRODUCT_CODE_BUFFER_NUM);
            for (int i = 0; ; i++)
            {
                // The zero is the reserved argument, and a nonzero result ends the enumeration
                // just as it does for GetInstalledProducts.
                if (MsiEnumRelatedProducts(upgradeCode, 0, i, sb) != ERROR_SUCCESS)
                {
                    break;
                }

                var productCode = sb.ToString();

                if (!string.IsNullOrEmpty(productCode))
                {
                    yield return productCode;
                }
            }
        }

        /// <summary>
        /// Installs or configures a product.
        /// </summary>
        /// <param name="packagePath">The product code of an installed product or the path to the package to be installed or configured.</param>
        /// <param name="commandLine">Defines the public properties and their values.</param>
        /// <param name="uiLevel">The user interface level to be used during the installation session.</param>
        /// <param name="logFilePath">The full path of the log file to which the logging information will be written.</param>
        /// <param name="logMode">A value specifying the initial state of logging.</param>
        /// <param name="logAttribute">A value specifying the attributes to be used when a new log file is opened.</param>
        public static MsiResult MsiInstall(
            string packagePath,
            string commandLine,
            INSTALLUILEVEL uiLevel = INSTALLUILEVEL.INSTALLUILEVEL_DEFAULT,
            string logFilePath = null,
            INSTALLLOGMODE logMode = INSTALLLOGMODE.INSTALLLOGMODE_INFO,
            INSTALLLOGATTRIBUTES logAttribute = INSTALLLOGATTRIBUTES.INSTALLLOGATTRIBUTES_APPEND)
        {
            // Log settings
            if (!string.IsNullOrEmpty(logFilePath))
            {
                // Logging is configured before the install call so that it applies to that
                // session. Its return code is ignored, so a log path that cannot be used does not
                // stop the install.
                MsiEnableLog(logMode, logFilePath, logAttribute);
            }

            // Set the UI level.
            var hWnd = IntPtr.Zero;
            // Replaces the UI level for this and later installer calls in the process, including
            // the one set in GetMsiProperty.
            MsiSetInternalUI(uiLevel, ref hWnd);

            // Execute the installation.
            var result = MsiInstallProduct(packagePath, commandLine);

            return new MsiResult(result, null);
        }

        /// <summary>
        /// Uninstall the product.
        /// </summary>   
        /// <param name="productCode">The Product Code GUID of the application for which the information is being obtained.</param>
        /// <param name="commandLine">Defines the public properties and their values.</param>
        /// <param name="uiLevel">The user interface level to be used during the installation session.</param>
        /// <param name="logFilePath">The full path of the log file to which the logging information will be written.</param>
        /// <param name="logMode">A value specifying the initial state of logging.</param>
        /// <param name="logAttribute">A value specifying the attributes to be used when a new log file is opened.</param>
        public static MsiResult MsiUninstall(
            string productCode,
            string commandLine = null,
            INSTALLUILEVEL uiLevel = INSTALLUILEVEL.INSTALLUILEVEL_DEFAULT,
            string logFilePath = null,
            INSTALLLOGMODE logMode = INSTALLLOGMODE.INSTALLLOGMODE_INFO,
            INSTALLLOGATTRIBUTES logAttribute = INSTALLLOGATTRIBUTES.INSTALLLOGATTRIBUTES_APPEND)
        {
            // Log settings
            if (!string.IsNullOrEmpty(logFilePath))
            {
                // Same ordering as in MsiInstall: logging and UI level are set before the product
                // is configured.
                MsiEnableLog(logMode, logFilePath, logAttribute);
            }

            // Set the UI level.
            var hWnd = IntPtr.Zero;
            MsiSetInternalUI(uiLevel, ref hWnd);

            // Execute the uninstall.
            var result = MsiConfigureProductEx(productCode, INSTALLLEVEL.INSTALLLEVEL_DEFAULT, INSTALLSTATE.INSTALLSTATE_ABSENT, commandLine);

            return new MsiResult(result, null);
        }

    }
}
