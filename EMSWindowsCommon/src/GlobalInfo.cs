/*
 * Reads names and paths from appSettings once, when the types are first used. It finds the mobile
 * application's install folder by walking the Windows Installer product keys in the 64-bit view of
 * HKLM. A folder is chosen only when it holds GlobalInfo.strMobileappName.
 * DALSettings.UnInstallApplication matches InstallLocation against that folder.
 */
using System;
using System.Configuration;
using System.IO;
using Microsoft.Win32;

namespace EMSWindowsCommon
{
    public static class GlobalInfo
    {
        /// <summary>
        /// Read once, when the class is first used; later changes to the config file are not picked
        /// up.
        /// </summary>
        public static string strDBPath = ConfigurationManager.AppSettings["DatabasePath"];

        // The mobile application's executable, named by appSetting Process.
        public static string strMobileappName = ConfigurationManager.AppSettings["Process"] + ".exe";
    }

    public static class CommonGlobalInfo
    {
        /// <summary>
        /// Install folder (with trailing separator) of the mobile application: the Windows Installer
        /// product under HKLM\{appSetting GetUnInstallPath} whose InstallLocation holds
        /// GlobalInfo.strMobileappName; "" when none does.
        /// </summary>
        public static string GetInstallPathMobileApp()
        {
            string keyPath = ConfigurationManager.AppSettings["GetUnInstallPath"];
            if (string.IsNullOrEmpty(keyPath))
                return string.Empty;

            // The 64-bit view is used even from a 32-bit process, so products outside the
            // redirected registry are seen.
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey products = machine.OpenSubKey(keyPath, false))
            {
                if (products == null)
                    return string.Empty;
                foreach (string productCode in products.GetSubKeyNames())
                {
                    // A product without an InstallProperties subkey gives a null key, so
                    // Convert.ToString yields "" and the product is skipped.
                    using (RegistryKey properties = products.OpenSubKey(productCode + "\\InstallProperties", false))
                    {
                        string folder = Convert.ToString(properties?.GetValue("InstallLocation"));
                        if (folder.Length == 0)
                            continue;
                        // Adds the separator only when missing, so "C:\App" becomes "C:\App\" and
                        // the file test below joins the path correctly.
                        if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString()) && !folder.EndsWith("\\"))
                            folder += Path.DirectorySeparatorChar;
                        // The first product, in subkey order, whose folder holds the executable
                        // wins.
                        if (File.Exists(folder + GlobalInfo.strMobileappName))
                            return folder;
                    }
                }
            }
            return string.Empty;
        }
    }
}
