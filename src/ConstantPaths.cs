/*
 * Builds registry key paths and folder paths by string concatenation, recomputing each value on
 * every read from a base in Common or another property here. HP_HKLM passes false and HP_HKCU
 * passes true to Common.GetValidHPRegPath, and the other registry paths branch from them.
 */
namespace ProductConfig
{
    public static class ConstantPaths
    {
        public static string HP_HKLM
        {
            get { return Common.GetValidHPRegPath(false); }
        }
        public static string HP_HKCU
        {
            get { return Common.GetValidHPRegPath(true); }
        }


        public static string HPSA_HKLM
        {
            // No separator is added, so any backslash before HPActiveSupport must come from
            // HP_HKLM, as with Devices_HKCU.
            get { return HP_HKLM + @"HPActiveSupport"; }
        }

        public static string HPHC_HKLM
        {
            get { return HPSA_HKLM + @"\HPHC"; }
        }

        public static string HPSF_HKLM
        {
            get { return HPSA_HKLM + @"\HPSF"; }
        }

        public static string Contact_Option_HKLM
        {
            get { return HPSF_HKLM + @"\ContactOption"; }
        }

        public static string Devices_HKLM
        {
            get { return HPSA_HKLM + @"\Devices"; }
        }

        public static string Devices_HKCU
        {
            get { return HP_HKCU + @"HPSF\Devices"; }
        }

        public static string Warranty_HKLM
        {
            // Unlike most siblings this ends with a backslash, as Device_ProgramData does, so
            // child names append directly.
            get { return HPSF_HKLM + @"\Warranty\"; }
        }

        public static string Targeting_HKLM
        {
            get { return HPSF_HKLM + @"\Targeting"; }
        }

        public static string HPPath
        {
            get { return Common.GetProgramFilesPath() + @"\MellaDor"; }
        }

        public static string MainAppPath
        {
            get { return Common.MainAppPath; }
        }

        public static string FrameworkPath
        {
            get { return Common.FrameworkPath; }
        }

        public static string ProgramDataPath
        {
            get { return Common.ProgramDataPath() + @"\MellaDor"; }
        }

        public static string Fwork_PrgramData
        {
            get { return ProgramDataPath + @"\IXVEVO Support Framework"; }
        }

        public static string Device_ProgramData
        {
            get { return Fwork_PrgramData + @"\Devices\"; }
        }

        public static string Resources_MainApp
        {
            // Joined without a separator, so Common's MainAppPath and FrameworkPath decide whether
            // a backslash precedes Resources and Modules.
            get { return MainAppPath + @"Resources"; }
        }

        public static string Modules_Framework
        {
            get { return FrameworkPath + @"Modules"; }
        }
    }
}
