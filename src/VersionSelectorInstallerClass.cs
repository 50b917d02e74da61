/*
 * Registers a managed module with every locale-specific product key found under the registry key
 * from GetAutoCADRegistryKey, and removes it again on uninstall, as a custom action of the .NET
 * Framework installer. Install, Uninstall and Commit each read "TargetDir" and "ProductName" from
 * the installer context into shared fields, then hand off to a helper. InstallToRegistry and
 * RemoveFromRegistry walk the same release × locale grid built from ProductIdsArray and
 * LocaleIdsArray, and check each key with SubKeyExists before opening it. Install aborts the whole
 * setup when no product key accepted the entry. Commit then launches a .reg file from the common
 * program files folder.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VersionSelectorClass
{
    /// <summary>
    /// RunInstaller(true) lets the installer tooling find this class and call its Install, Commit
    /// and Uninstall overrides.
    /// </summary>
    [RunInstaller(true)]
    public class VersionSelectorInstallerClass : Installer
    {

        #region INSTALLER METHODS


        /// <summary>
        /// Holds components created by InitializeComponent; Dispose releases it only when it has
        /// been set.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        // Name of the Product
        string PRODUCTNAME = "";    
               
        // Current install directory
        string TARGETDIR = ""; 

        // AutoCAD Commands Key
        string ACADApplicationsRegistryKey = "PlexEarth";    
               
        // AutoCAD Dll Name
        string ACADAppDll = "PlexEarth.Acad17.dll";    

        // Tuples with all Language Identifiers (LCIDs)
        string[,] LocaleIdsArray = {{"409", "English"},
                                     {"407", "German"},
                                     {"40C", "French"},
                                     {"410", "Italian"},
                                     {"40A", "Spanish"},
                                     {"415", "Polish"},
                                     {"40E", "Hungarian"},
                                     {"405", "Czech"},
                                     {"419", "Russian"},
                                     {"416", "Brazilian Portuguese"},
                                     {"804", "Simplified Chinese"},
                                     {"404", "Traditional Chinese"},
                                     {"412", "Korean"},
                                     {"411", "Japanese"}};
                                     
        // Tuples with all Product Ids
        string[,] ProductIdsArray = {{"R17.0", "5000"},
                                     {"R17.0", "5001"},
                                     {"R17.0", "5002"},
                                     {"R17.0", "5004"},
                                     {"R17.1", "6000"},
                                     {"R17.1", "6001"},
                                     {"R17.1", "6002"},
                                     {"R17.1", "6004"},
                                     {"R17.2", "7000"},
                                     {"R17.2", "7001"},
                                     {"R17.2", "7002"},
                                     {"R17.2", "7004"}};

        /// <summary>
        /// The installer framework creates the instance with this parameterless constructor before
        /// calling any of the overrides.
        /// </summary>
        public VersionSelectorInstallerClass()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if ((disposing == true) && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }


        /// <summary>
        /// Runs the base installers first, then writes the registry entries; an InstallException
        /// raised by InstallToRegistry makes the framework abort the install.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            try
            {

                base.Install(stateSaver);

                // The fields are filled again in each entry point and never carried over from an
                // earlier call, so Install, Uninstall and Commit each work on their own.
                TARGETDIR = this.Context.Parameters["TargetDir"];
                // Removes every trailing separator and then appends exactly one, so the "LOADER"
                // path written later is TARGETDIR plus the dll name, e.g. "C:\Dir\\" becomes
                // "C:\Dir\" and "C:\Dir" becomes "C:\Dir\".
                while (TARGETDIR.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    TARGETDIR = TARGETDIR.Remove(TARGETDIR.Length - 1, 1);

                if (TARGETDIR[TARGETDIR.Length - 1] != Path.DirectorySeparatorChar)
                    TARGETDIR += Path.DirectorySeparatorChar;

                PRODUCTNAME = this.Context.Parameters["ProductName"];

                // Needs PRODUCTNAME and TARGETDIR set just above, because both are written into
                // the registry values and the message text.
                InstallToRegistry();


            }
            catch (Exception exc)
            {
                throw exc;
            }

        }

        /// <summary>
        /// Mirrors Install, but deletes the entries that Install created under every matching
        /// product key.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            try
            {

                base.Uninstall(savedState);

                TARGETDIR = this.Context.Parameters["TargetDir"];
                while (TARGETDIR.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    TARGETDIR = TARGETDIR.Remove(TARGETDIR.Length - 1, 1);

                if (TARGETDIR[TARGETDIR.Length - 1] != Path.DirectorySeparatorChar)
                    TARGETDIR += Path.DirectorySeparatorChar;

                PRODUCTNAME = this.Context.Parameters["ProductName"];

                RemoveFromRegistry();


            }
            catch (Exception exc)
            {
                throw exc;
            }

        }

        /// <summary>
        /// Commit runs after Install has succeeded, so the registry patch is applied only to a
        /// completed installation.
        /// </summary>
        public override void Commit(IDictionary savedState)
        {
            try
            {

                base.Commit(savedState);

                TARGETDIR = this.Context.Parameters["TargetDir"];
                while (TARGETDIR.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    TARGETDIR = TARGETDIR.Remove(TARGETDIR.Length - 1, 1);

                if (TARGETDIR[TARGETDIR.Length - 1] != Path.DirectorySeparatorChar)
                    TARGETDIR += Path.DirectorySeparatorChar;

                PRODUCTNAME = this.Context.Parameters["ProductName"];


                // Finalize Installation               
                ExecuteGoogleEarthRegistryPatch();


            }
            catch (Exception exc)
            {
                throw exc;
            }

        }


        /// <summary>
        /// Builds a fixed path under the common program files folder; when the file exists it is
        /// launched, otherwise the user gets a warning and Commit still succeeds.
        /// </summary>
        private void ExecuteGoogleEarthRegistryPatch()
        {
            // Path.Combine keeps the trailing backslash of the relative part, so the file name can
            // be appended with plain concatenation.
            string InstallFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), @"Torsatro\Plex.Earth\ACAD17\x64\") + "GoogleEarthx64.reg";

            if (
                File.Exists(InstallFilePath)
                )
            {
                // Under .NET Framework, Process uses shell execute by default, so the .reg file
                // opens with whatever handler is associated with it. Nothing waits for it to
                // finish or checks its exit code.
                Process StartReg = new Process();
                StartReg.EnableRaisingEvents = false;
                StartReg.StartInfo.FileName = InstallFilePath;
                StartReg.Start();
            }
            else
            {
                // The format resource gets the missing path as its argument, and PRODUCTNAME is
                // used as the dialog caption.
                MessageBox.Show(string.Format(Properties.Resources.errRegFileNotThere, InstallFilePath), PRODUCTNAME, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

        }
        
        /// <summary>
        /// Opens HKLM\Software, then Autodesk, then AutoCAD read-only and returns the last key. The
        /// caller owns it and must dispose it. Returns null when any level is missing.
        /// </summary>
        RegistryKey GetAutoCADRegistryKey()
        {
            using (RegistryKey SoftwareKey = Registry.LocalMachine.OpenSubKey("Software"))
            {
                if (null != SoftwareKey)
                    using (RegistryKey AutodeskKey = SoftwareKey.OpenSubKey("Autodesk"))
                    {
                        if (null != AutodeskKey)
                            return AutodeskKey.OpenSubKey("AutoCAD");
                    }
            }

            return null;
        }

        /// <summary>
        /// Walks every release and product-id row against all locales and tries to register the
        /// module under each product key that exists. It collects a display name for every success
        /// and then either reports them or throws.
        /// </summary>
        void InstallToRegistry()
        {
            List<string> ProductNameInstalledList = new List<string>();

            using (RegistryKey AutoCADKey = GetAutoCADRegistryKey())
            {
                if (null != AutoCADKey)
                {
                    // Rows share release names, e.g. four rows for "R17.0", so the same release
                    // key is opened once per row, each time with a different product id.
                    for (int m = 0; m < ProductIdsArray.GetLength(0); m++)
                    {
                        // Check if key is available
                        if (SubKeyExists(AutoCADKey, ProductIdsArray[m, 0]))
                            using (RegistryKey ReleaseKey = AutoCADKey.OpenSubKey(ProductIdsArray[m, 0]))
                            {
                                for (int n = 0; n < LocaleIdsArray.GetLength(0); n++)
                                {
                                    // Composes the product key name from the product id and the
                                    // locale code, e.g. row "5001" with locale "407" gives
                                    // "ACAD-5001:407".
                                    string ProductLocale = string.Format("ACAD-{0}:{1}", ProductIdsArray[m, 1], LocaleIdsArray[n, 0]);
                                    if (SubKeyExists(ReleaseKey, ProductLocale))
                                    {
                                        using (RegistryKey ProductLocaleKey = ReleaseKey.OpenSubKey(ProductLocale))
                                        {
                                            // A key without a "ProductName" value is skipped
                                            // entirely, so it is neither written to nor listed.
                                            if (null != ProductLocaleKey.GetValue("ProductName"))
                                            {
                                                // The name is only added to the list when an
                                                // "Applications" subkey existed and the entry was
                                                // written.
                                                if (WriteApplicationCommandToAutoCADRegistry(ProductLocaleKey))
                                                {
                                                    string InstalledProduct = (string)ProductLocaleKey.GetValue("ProductName");
                                                    // Appends the locale's display name, e.g. a
                                                    // ProductName of "X" under locale "40C" becomes "X
                                                    // (French)".
                                                    InstalledProduct += string.Format(" ({0})", LocaleIdsArray[n, 1]);
                                                    ProductNameInstalledList.Add(InstalledProduct);
                                                }

                                            }
                                        }
                                    }
                                }
                            }

                    }
                }
            }

            // Lists every registered product in one information box, one "  - " line each.
            if (ProductNameInstalledList.Count > 0)
            {
                string InfoText = "You can now run " + PRODUCTNAME + " from any of the following products found in your system:" + Environment.NewLine + Environment.NewLine;
                foreach (string ProductName in ProductNameInstalledList)
                {
                    InfoText += "  - " + ProductName + Environment.NewLine;
                }
                MessageBox.Show(InfoText, PRODUCTNAME, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                // An empty list means no key was written. Throwing InstallException here makes the
                // installer fail the install step.
                throw new InstallException("It was not possible to find any compatible AutoCAD product in your computer. Installation will be aborted.\r\n\r\nPlease refer to the Help Center or contact Torsatro Support for more information.");
            }

        }

        /// <summary>
        /// Walks the same grid as InstallToRegistry and applies the same existence and
        /// "ProductName" checks, so it only visits keys that Install could have written to.
        /// </summary>
        void RemoveFromRegistry()
        {
            using (RegistryKey AutoCADKey = GetAutoCADRegistryKey())
            {
                if (null != AutoCADKey)
                {
                    for (int m = 0; m < ProductIdsArray.GetLength(0); m++)
                    {
                        // Check if key is available
                        if (SubKeyExists(AutoCADKey, ProductIdsArray[m, 0]))
                            using (RegistryKey ReleaseKey = AutoCADKey.OpenSubKey(ProductIdsArray[m, 0]))
                            {
                                for (int n = 0; n < LocaleIdsArray.GetLength(0); n++)
                                {
                                    string ProductLocale = string.Format("ACAD-{0}:{1}", ProductIdsArray[m, 1], LocaleIdsArray[n, 0]);
                                    if (SubKeyExists(ReleaseKey, ProductLocale))
                                    {
                                        using (RegistryKey ProductLocaleKey = ReleaseKey.OpenSubKey(ProductLocale))
                                        {
                                            if (null != ProductLocaleKey.GetValue("ProductName"))
                                            {
                                                RemoveApplicationCommandFromAutoCADRegistry(ProductLocaleKey);
                                            }
                                        }
                                    }
                                }
                            }

                    }
                }
            }
            
        }

        /// <summary>
        /// Returns true only when "Applications" exists under the product key. The key is opened
        /// writable, and the loader subkey is created there or, if present, reused, so values from
        /// an earlier install are overwritten.
        /// </summary>
        bool WriteApplicationCommandToAutoCADRegistry(RegistryKey ProductLocaleKey)
        {
            bool Result = false;
            if (SubKeyExists(ProductLocaleKey, "Applications"))
            {
                using (RegistryKey ApplicationsKey = ProductLocaleKey.OpenSubKey("Applications", true))
                {

                    // Values are written under the subkey named by ACADApplicationsRegistryKey,
                    // and "LOADER" gets the full path from TARGETDIR and ACADAppDll.
                    using (RegistryKey AcadLoaderKey = ApplicationsKey.CreateSubKey(this.ACADApplicationsRegistryKey))
                    {
                        AcadLoaderKey.SetValue("DESCRIPTION", this.PRODUCTNAME, RegistryValueKind.String);
                        AcadLoaderKey.SetValue("LOADCTRLS", 2, RegistryValueKind.DWord);
                        AcadLoaderKey.SetValue("LOADER", this.TARGETDIR + ACADAppDll, RegistryValueKind.String);
                        AcadLoaderKey.SetValue("MANAGED", 1, RegistryValueKind.DWord);
                        // Adds a "Commands" subkey that maps the command name to itself.
                        using (RegistryKey AcadLoaderCommandsKey = AcadLoaderKey.CreateSubKey("Commands"))
                        {
                            AcadLoaderCommandsKey.SetValue("PlexEarth", "PlexEarth", RegistryValueKind.String);
                        }
                    }
                    Result = true;

                }
            }

            return Result;

        }

        /// <summary>
        /// Deletes the whole loader subkey tree, including "Commands", and only when both
        /// "Applications" and the loader key exist, so an absent entry is silently ignored.
        /// </summary>
        void RemoveApplicationCommandFromAutoCADRegistry(RegistryKey ProductLocaleKey)
        {
            if (SubKeyExists(ProductLocaleKey, "Applications"))
            {
                using (RegistryKey ApplicationsKey = ProductLocaleKey.OpenSubKey("Applications", true))
                {
                    if (SubKeyExists(ApplicationsKey, this.ACADApplicationsRegistryKey))
                    {
                        ApplicationsKey.DeleteSubKeyTree(this.ACADApplicationsRegistryKey);
                    }
                }
            }

        }

        /// <summary>
        /// Scans the child names with string.Compare, which is culture-aware and case-sensitive, so
        /// a subkey whose name differs only in letter case counts as absent. Stops at the first
        /// match and returns false for a key with no children.
        /// </summary>
        bool SubKeyExists(RegistryKey ParentKey, string SubKeyName)
        {
            bool Exists = false;
            string[] SubKeyNames = ParentKey.GetSubKeyNames();
            for (int k = 0; k < SubKeyNames.Length; k++)
            {
                if (string.Compare(SubKeyNames[k], SubKeyName) == 0)
                {
                    Exists = true;
                    break;
                }
            }

            return Exists;
        }


        #endregion

    }    
}
