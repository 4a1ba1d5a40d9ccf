/*
 * Declares the native clock library's exports for P/Invoke and wraps two coredll.dll shell calls,
 * one for looking up special folders and one for creating shortcuts. MainForm calls Initialize
 * before the other imports and Deinitialize on close. It treats a false result, or a zero
 * frequency or level, as failure.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Msm7kClockGui
{
    /// <summary>
    /// Provides access to native methods.
    /// </summary>
    static class NativeMethods
    {
        // enums
        public enum SpecialFolders
        {
            /// <summary>
            /// Each value is passed unchanged as the folder id argument of SHGetSpecialFolderPath.
            /// </summary>
            ProgramFiles = 0x0026,
            Windows = 0x0024,
            Startup = 0x0007,
            Startmenu = 0x000B,
            Programs = 0x0002,
            Fonts = 0x0014,
            Favorites = 0x0006,
            Personal = 0x0005,
            Music = 0x000D,
            Pictures = 0x0027,
            Videos = 0x000E
        }

        /// <summary>
        /// The DLL loads on the first call to one of these imports, so a missing file surfaces
        /// there as DllNotFoundException, which MainForm catches around Initialize and
        /// Deinitialize.
        /// </summary>
        [DllImport("Msm7kClockLib.dll", EntryPoint = "Initialize")]
        public static extern bool Initialize();

        [DllImport("Msm7kClockLib.dll", EntryPoint = "Deinitialize")]
        public static extern bool Deinitialize();

        [DllImport("Msm7kClockLib.dll", EntryPoint = "GetFrequency")]
        public static extern uint GetFrequency();

        [DllImport("Msm7kClockLib.dll", EntryPoint = "DisableFrequencyScaling")]
        public static extern bool DisableFrequencyScaling();

        [DllImport("Msm7kClockLib.dll", EntryPoint = "EnableFrequencyScaling")]
        public static extern bool EnableFrequencyScaling();

        [DllImport("Msm7kClockLib.dll", EntryPoint = "SetPerformanceLevel")]
        public static extern bool SetPerformanceLevel(uint perfLevel);

        /// <summary>
        /// MainForm clamps this value into the slider's range before assigning it.
        /// </summary>
        [DllImport("Msm7kClockLib.dll", EntryPoint = "GetCurrentPerformanceLevel")]
        public static extern uint GetCurrentPerformanceLevel();

        [DllImport("Msm7kClockLib.dll", EntryPoint = "GetMaxPerformanceLevel")]
        public static extern uint GetMaxPerformanceLevel();

        /// <summary>
        /// MainForm uses the min and max as the slider range and exits if either is 0.
        /// </summary>
        [DllImport("Msm7kClockLib.dll", EntryPoint = "GetMinPerformanceLevel")]
        public static extern uint GetMinPerformanceLevel();

        [DllImport("Msm7kClockLib.dll", EntryPoint = "IsFrequencyScalingEnabled")]
        public static extern bool IsFrequencyScalingEnabled();

        /// <summary>
        /// Gets a special folder path.
        /// </summary>
        public static string GetSpecialFolderPath(SpecialFolders folder, bool createIfNotExists)
        {
            // The shell call writes the path into this 255-character buffer.
            StringBuilder path = new StringBuilder(255);
            SHGetSpecialFolderPath(IntPtr.Zero, path, folder, (createIfNotExists ? 1 : 0));
            return path.ToString();
        }
        
        /// <summary>
        /// Creates a shortcut at a certain path, for a target executable.
        /// </summary>
        public static bool CreateShortcut(string shortcutPath, string targetPath)
        {
            StringBuilder shortcutPathStr = new StringBuilder(shortcutPath);
            // Quotes around the target keep a path that contains spaces as one token in the
            // shortcut.
            StringBuilder targetPathStr = new StringBuilder("\"" + targetPath + "\"");
            int result = SHCreateShortcut(shortcutPathStr, targetPathStr);
            // Any positive result counts as success; zero or a negative value gives false.
            return (result > 0);
        }

        // private DLLImports

        [DllImport("coredll.dll", EntryPoint= "SHGetSpecialFolderPath")]
        private static extern int SHGetSpecialFolderPath(IntPtr hwndOwner, StringBuilder lpszPath, SpecialFolders nFolder, int fCreate); 

        [DllImport("coredll.dll", EntryPoint= "SHCreateShortcut")]
        private static extern int SHCreateShortcut(StringBuilder szShortcut, StringBuilder szTarget);

    }
}
