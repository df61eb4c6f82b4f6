/*
 * Holds the constants shared by the installer and its bootstrapper: package identifiers, supported
 * UI languages, file and folder names, relative build paths and display names. The preconditions
 * checker reads LogPrefix and DchBaseInfName from here to name its log and to find the driver's
 * INF files.
 */
using System.Collections.Generic;
using System.Linq;

namespace TbtDchInstallerShared
{
    /// <summary>
    /// Configuration file shared between installer and bootstrapper.
    /// </summary>
    public static class TbtDchInstallerConfig
    {
        //***************************************************
        // Upgrade codes. Once any are published they are expected to be the same in all products.
        // Changing upgrade codes cause unexpected behavior during uninstall/upgrade.

        public const string TbtDchInstallerUpgradeCode = "EB9A731F-0E3B-4E7C-8F50-ECFB51B15499";

        public const string TbtDchInstallerProductId = "01E1830E-8DD1-44F0-977B-E60FD78DB3B2";

        public const string TbtDchInstallerBootstrapperUpgradeCode = "269B9F35-CC32-4598-AAC4-A4887FC86CFE";
        //***************************************************

        public static readonly Dictionary<string, string> Languages = new Dictionary<string, string>() // dictionary lang_localname : lang_code
        {
            { "en-US", "1033" }
          , { "de-DE", "1031" }
          , { "es-ES", "1034" }
          , { "fr-FR", "1036" }
          , { "it-IT", "1040" }
          , { "ja-JP", "1041" }
          , { "ko-KR", "1042" }
          , { "pt-BR", "1046" }
          , { "zh-CN", "2052" }
          , { "zh-TW", "1028" }
          , { "zh-HK", "3076" }
        };

        /// <summary>
        /// Joins the dictionary keys, which are the locale names rather than the codes, into one
        /// comma-separated string such as "en-US,de-DE,..." in enumeration order. Aggregate without
        /// a seed would throw if Languages were empty.
        /// </summary>
        public static string LanguagesToCodesString()
        {
            return Languages.Keys.Aggregate((res, code) => res + "," + code);
        }

        /// <summary>
        /// This path is relative to the current working directory. DchInstallerSignedTokenPath
        /// points inside this same folder, so changing one means changing the other.
        /// </summary>
        public const string ResultsFolder = @"..\results";

        public const string DchMsiName = "dch_setup";

        public const string InstallDir = @"%WindowsFolder%\Intel\Thunderbolt";

        // Driver files
        public const string DchDriverFolderName = "drivers_folder";
        public const string TccFolderName = "tcc_folder";
        /// <summary>
        /// The preconditions checker builds its CatalogFile pattern from this name to find
        /// installed copies among the OEM INF files.
        /// </summary>
        public const string DchBaseInfName = "TbtHostController.inf";
        public const string DchExtInfName = "TbtHostControllerExtension.inf";

        // Pre-installation tools
        public const string LegacyUninstallerName = "LegacyUninstaller.exe";
        public const string PreconditionsCheckerName = "InstallPreconditionsChecker.exe";

        // Build-related scripts
        public const string SignFileScriptPath = @"..\Scripts\SignFile.bat";

        public const string SwName = "Thunderbolt™ Software";

        public const string FinalInstallerName = "Thunderbolt(TM) Software Installer";

        public const string DchInstallerSignedTokenPath = @"..\results\DchInstallerSigned.token";

        public const string LogPrefix = "TBT-DCH-";

        public const string LegacyPlugMsiName = "TbtLegacyPlug";
    }
}
