/*
 * Implements the uninstaller's entry point and removal logic. Main runs the removal directly when
 * /S or --silent is given and otherwise shows UninstallForm; in both cases the target is the
 * folder that holds the running executable. ExecuteUninstall first validates that folder, throwing
 * for a drive root, certain system or user folders, anything overlapping the save directory, or a
 * path through a reparse point. It then removes shortcuts, the per-user uninstall registry key, a
 * fixed list of subdirectories and a fixed list of root files, reporting percentages through an
 * optional callback. Deletion skips reparse points and the running executable, and never removes
 * the install folder itself.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BakuganUninstaller
{
    internal static class Loc
    {
        /// <summary>
        /// Evaluated once when the class is first used, so a culture change later in the process
        /// does not switch languages.
        /// </summary>
        public static readonly bool IsSpanish =
            CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals(
                "es",
                StringComparison.OrdinalIgnoreCase);

        public static string T(string es, string en)
        {
            return IsSpanish ? es : en;
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER, the hive it is deleted from.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BakuganRecomp";
        private const string LinkName = "Bakugan Battle Brawlers.lnk";
        private const string MenuFolder = "Bakugan Battle Brawlers";

        /// <summary>
        /// Only these subdirectories of the install folder are deleted, each recursively; any other
        /// folder there is left alone.
        /// </summary>
        private static readonly string[] AllowedSubdirectories =
        {
            "assets",
            "shaders",
            "licenses",
            "game",
            "gamedata",
            "shadercache",
            "rpcs3",
            ".decrypt"
        };

        /// <summary>
        /// Only these root-level files are deleted, one by one; unlisted files, including
        /// Uninstall.exe, remain.
        /// </summary>
        private static readonly string[] AllowedRootFiles =
        {
            "BakuganRecomp.exe",
            "BakuganLauncher.exe",
            "SDL3.dll",
            "ffx_fsr3_x64.dll",
            "ffx_fsr3upscaler_x64.dll",
            "ffx_opticalflow_x64.dll",
            "ffx_frameinterpolation_x64.dll",
            "ffx_backend_dx12_x64.dll",
            "msvcp140.dll",
            "vcruntime140.dll",
            "vcruntime140_1.dll",
            "BakuganBrawlers.cmd",
            "README.txt",
            "RELEASE_NOTES.md",
            "SHA256SUMS.txt",
            "installer.log"
        };

        /// <summary>
        /// Only these entries are removed from the Start menu folder; the folder itself goes only
        /// if it is empty afterwards.
        /// </summary>
        private static readonly string[] MenuShortcutFiles =
        {
            LinkName,
            "Desinstalar Bakugan.lnk",
            "Uninstall Bakugan.lnk"
        };

        /// <summary>
        /// Called only on the GUI path, before any window exists, so scaling is done by the form's
        /// Dpi AutoScaleMode rather than by the system stretching a bitmap.
        /// </summary>
        [DllImport("user32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main(string[] args)
        {
            // Matching is exact and case-sensitive: "/s" or "-S" starts the GUI instead.
            bool silent = false;
            foreach (string arg in args)
            {
                if (arg == "/S" || arg == "--silent")
                    silent = true;
            }

            // No argument selects another folder; the uninstaller always targets the installation
            // it sits in.
            string exe = Path.GetFullPath(Application.ExecutablePath);
            string dir = Path.GetDirectoryName(exe);

            if (silent)
            {
                try
                {
                    ExecuteUninstall(dir, exe, null);
                }
                catch
                {
                    // Any exception, including the unsafe-path one from validation, becomes exit
                    // code 1. A run that finds no folder to clean still exits with 0.
                    Environment.ExitCode = 1;
                }

                return;
            }

            SetProcessDPIAware();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UninstallForm(dir, exe));
        }

        /// <summary>
        /// Progress goes 10, 25, then 32 to 90 from the file pass, then 100. Validation exceptions
        /// propagate to the caller: the form shows them and silent Main turns them into an exit
        /// code.
        /// </summary>
        internal static void ExecuteUninstall(string installDir, string selfPath, Action<int, string> progress)
        {
            string full = ValidateInstallDirectory(installDir);
            if (string.IsNullOrEmpty(full) || !Directory.Exists(full))
                return;

            Report(progress, 10, Loc.T("Eliminando accesos directos...", "Removing shortcuts..."));
            RemoveShortcuts();

            Report(progress, 25, Loc.T("Limpiando registro de usuario...", "Cleaning user registry entry..."));
            // A missing key is tolerated by the false argument; any other exception is swallowed
            // so file removal still runs.
            try
            {
                Registry.CurrentUser.DeleteSubKey(UninstallKey, false);
            }
            catch
            {
            }

            RemoveInstalledFilesCore(full, selfPath, progress);

            Report(progress, 100, Loc.T("Desinstalación completada.", "Uninstallation complete."));
        }

        /// <summary>
        /// Works on the per-user Desktop and per-user Start menu Programs folder. Delete failures
        /// are not caught and end the whole run.
        /// </summary>
        private static void RemoveShortcuts()
        {
            string desktopLink = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                LinkName);
            DeleteSingleFileIfExists(desktopLink);

            string menuDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                MenuFolder);

            // If the menu folder is a reparse point, nothing inside it is touched.
            if (!Directory.Exists(menuDir))
                return;

            var di = new DirectoryInfo(menuDir);
            if ((di.Attributes & FileAttributes.ReparsePoint) != 0)
                return;

            foreach (string name in MenuShortcutFiles)
            {
                DeleteSingleFileIfExists(Path.Combine(menuDir, name));
            }

            // Non-recursive delete, only when empty, so entries added by the user keep the folder.
            if (Directory.GetFileSystemEntries(menuDir).Length == 0)
                Directory.Delete(menuDir, false);
        }

        /// <summary>
        /// Same validation as ExecuteUninstall, but removes only the listed folders and files: no
        /// shortcuts, registry or progress.
        /// </summary>
        internal static void RemoveInstalledFiles(string dir, string selfPath)
        {
            string full = ValidateInstallDirectory(dir);
            if (string.IsNullOrEmpty(full) || !Directory.Exists(full))
                return;

            RemoveInstalledFilesCore(full, selfPath, null);
        }

        private static void RemoveInstalledFilesCore(string full, string selfPath, Action<int, string> progress)
        {
            string selfFull = string.IsNullOrEmpty(selfPath) ? null : Path.GetFullPath(selfPath);
            // 8 folders plus 16 files give total 24. The percent is 30 + 60*i/24 in integer math:
            // i=1 gives 32, i=12 gives 60, i=24 gives 90. It advances even for entries that do not
            // exist.
            int total = AllowedSubdirectories.Length + AllowedRootFiles.Length;
            int i = 0;

            foreach (string sub in AllowedSubdirectories)
            {
                i++;
                Report(progress, 30 + (60 * i / total), Loc.T("Eliminando carpeta ", "Removing folder ") + sub + "...");

                string subPath = Path.Combine(full, sub);
                if (!Directory.Exists(subPath))
                    continue;

                var di = new DirectoryInfo(subPath);
                string allowedRoot = NormalizeDirectoryPath(di.FullName);
                // The trailing separator keeps the prefix check exact: "...\assets\" does not
                // match a sibling like "...\assets2", which a bare "...\assets" prefix would.
                string allowedRootPrefix = EnsureTrailingSeparator(allowedRoot);
                DeleteDirectoryTreeManaged(allowedRoot, allowedRootPrefix, di);
            }

            foreach (string rootName in AllowedRootFiles)
            {
                i++;
                Report(progress, 30 + (60 * i / total), Loc.T("Eliminando archivos de aplicación...", "Removing application files..."));

                string path = Path.Combine(full, rootName);
                if (!File.Exists(path))
                    continue;

                // Compared as full paths ignoring case, so if the running executable carries one
                // of the listed names in this folder it is kept.
                if (!string.IsNullOrEmpty(selfFull) &&
                    string.Equals(Path.GetFullPath(path), selfFull, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                DeleteSingleFileIfExists(path);
            }
        }

        /// <summary>
        /// Returns null for blank input; otherwise returns the normalized path or throws
        /// InvalidOperationException.
        /// </summary>
        private static string ValidateInstallDirectory(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir))
                return null;

            string full = NormalizeDirectoryPath(dir);
            // Both sides are trimmed so a root compares equal in any form: "C:\" normalizes to
            // "C:\", trims to "C:", and GetPathRoot gives "C:\", also trimmed to "C:".
            string trimmedFull = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string rootTrimmed = (Path.GetPathRoot(full) ?? "")
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            if (string.Equals(trimmedFull, rootTrimmed, StringComparison.OrdinalIgnoreCase) ||
                IsDisallowedSpecialFolder(trimmedFull) ||
                OverlapsSaveDirectory(full))
            {
                throw new InvalidOperationException(
                    Loc.T("Ruta de instalación no segura: ", "Unsafe installation path: ") + full);
            }

            // Refuse to operate inside a reparse-point tree (directory junctions,
            // symlinks).
            var walker = new DirectoryInfo(full);
            // Checks the folder and every ancestor; for C:\Games\Bakugan that is Bakugan, Games
            // and C:\. Levels that do not exist are skipped.
            while (walker != null)
            {
                if (walker.Exists && (walker.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidOperationException(
                        Loc.T("Ruta de instalación no segura: ", "Unsafe installation path: ") + full);
                }

                walker = walker.Parent;
            }

            return full;
        }

        /// <summary>
        /// Exact match only: Program Files itself is refused, but a subfolder such as Program
        /// Files\Bakugan passes. Folders that resolve to an empty path are skipped.
        /// </summary>
        private static bool IsDisallowedSpecialFolder(string trimmedFull)
        {
            Environment.SpecialFolder[] folders =
            {
                Environment.SpecialFolder.Windows,
                Environment.SpecialFolder.System,
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.UserProfile,
                Environment.SpecialFolder.DesktopDirectory,
                Environment.SpecialFolder.Personal,
                Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolder.LocalApplicationData,
            };

            foreach (Environment.SpecialFolder sf in folders)
            {
                string blocked = Environment.GetFolderPath(sf);
                if (string.IsNullOrEmpty(blocked))
                    continue;

                string blockedFull = NormalizeDirectoryPath(blocked);
                string blockedTrimmed = blockedFull.TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
                if (string.Equals(trimmedFull, blockedTrimmed, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// True when dir equals, lies inside, or contains LocalAppData\BakuganRecomp. With
        /// LocalAppData L, dir L\BakuganRecomp\Saves and dir L both match, while L\BakuganRecompX
        /// matches neither way because the separator is required.
        /// </summary>
        private static bool OverlapsSaveDirectory(string dir)
        {
            string saveRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Falls back to the environment variable; if both are empty there is nothing to
            // protect and the check passes.
            if (string.IsNullOrEmpty(saveRoot))
                saveRoot = Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? "";
            if (string.IsNullOrEmpty(saveRoot))
                return false;

            string saveFull = Path.GetFullPath(Path.Combine(saveRoot, "BakuganRecomp"));
            string saveTrimmed = saveFull.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);

            string dirFull = NormalizeDirectoryPath(dir);
            string dirTrimmed = dirFull.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);

            string sep = Path.DirectorySeparatorChar.ToString();
            string saveWithSep = saveTrimmed + sep;
            string dirWithSep = dirTrimmed.EndsWith(sep, StringComparison.Ordinal)
                ? dirTrimmed
                : dirTrimmed + sep;

            return string.Equals(dirTrimmed, saveTrimmed, StringComparison.OrdinalIgnoreCase)
                || dirTrimmed.StartsWith(saveWithSep, StringComparison.OrdinalIgnoreCase)
                || saveTrimmed.StartsWith(dirWithSep, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the full path without trailing separators, except that a bare drive gets one
        /// back: "C:\Games\" becomes "C:\Games" and "C:\" stays "C:\". Without that, "C:" would be
        /// drive-relative if passed to file APIs.
        /// </summary>
        private static string NormalizeDirectoryPath(string path)
        {
            string full = Path.GetFullPath(path);
            string trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (trimmed.Length == 2 && trimmed[1] == ':')
                trimmed += Path.DirectorySeparatorChar;

            return trimmed;
        }

        private static string EnsureTrailingSeparator(string normalizedDir)
        {
            string sep = Path.DirectorySeparatorChar.ToString();
            if (!normalizedDir.EndsWith(sep, StringComparison.Ordinal))
                return normalizedDir + sep;

            return normalizedDir;
        }

        /// <summary>
        /// Depth-first: deletes this folder's files, recurses into subfolders, then removes the
        /// folder if nothing is left. Reparse-point folders and files are skipped, as is any folder
        /// that resolves outside the allowed root. Delete exceptions propagate and stop the run.
        /// </summary>
        private static void DeleteDirectoryTreeManaged(string allowedRoot, string rootPrefix, DirectoryInfo current)
        {
            if (!current.Exists)
                return;

            // Never descend into reparse points.
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
                return;

            string currentFull = NormalizeDirectoryPath(current.FullName);
            if (!string.Equals(currentFull, allowedRoot, StringComparison.OrdinalIgnoreCase) &&
                !currentFull.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            foreach (FileInfo file in current.GetFiles())
            {
                if ((file.Attributes & FileAttributes.ReparsePoint) != 0)
                    continue;

                // File.Delete fails on read-only files, so the flag is cleared first.
                if (file.IsReadOnly)
                    file.IsReadOnly = false;

                file.Delete();
            }

            foreach (DirectoryInfo child in current.GetDirectories())
            {
                DeleteDirectoryTreeManaged(allowedRoot, rootPrefix, child);
            }

            if ((current.Attributes & FileAttributes.ReadOnly) != 0)
                current.Attributes &= ~FileAttributes.ReadOnly;

            // Anything skipped below, such as a link, keeps this folder and its parents in place.
            if (current.GetFileSystemInfos().Length == 0)
                current.Delete(false);
        }

        /// <summary>
        /// Skips missing files and reparse points, clears read-only, and lets delete exceptions
        /// reach the caller.
        /// </summary>
        private static void DeleteSingleFileIfExists(string path)
        {
            if (!File.Exists(path))
                return;

            var fi = new FileInfo(path);
            if ((fi.Attributes & FileAttributes.ReparsePoint) != 0)
                return;

            if (fi.IsReadOnly)
                fi.IsReadOnly = false;

            fi.Delete();
        }

        /// <summary>
        /// A null callback, as in silent mode and RemoveInstalledFiles, turns every report into a
        /// no-op.
        /// </summary>
        private static void Report(Action<int, string> progress, int percent, string text)
        {
            if (progress != null)
                progress(percent, text);
        }
    }
}
