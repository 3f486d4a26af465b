using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace OBSALIX.Launcher.Services
{
    /// <summary>
    /// Settles the launcher in its final home on first run — the part of the service that
    /// makes the "one button" promise work for someone handed a loose archive.
    ///
    /// A user unpacks the launcher to the desktop and double-clicks it. That is a normal,
    /// expected way to receive any tool. If the service simply obeyed that, the install
    /// location would be the Desktop — and the moment they tidied their desktop, every
    /// shortcut breaks. So on first run the launcher copies itself to its home
    /// (the launcher directory), starts that copy and exits. It runs once;
    /// after that every shortcut points at the stable location.
    /// </summary>
    public static class SelfInstall
    {
        /// <summary>The launcher's own file name.</summary>
        public const string ExeName = "GallaTec.exe";

        /// <summary>The Start-menu shortcut label.</summary>
        internal static string ShortcutName => DistProfile.ShortcutName;

        /// <summary>Where the launcher settles in for good.</summary>
        public static string InstalledPath => Path.Combine(LauncherPaths.LauncherDir, ExeName);

        /// <summary>
        /// Null when the runtime cannot determine the executable's path; every caller treats that
        /// as "cannot tell where we are" and stays put.
        /// </summary>
        private static string? CurrentPath => Environment.ProcessPath;

        /// <summary>True when this build is part of the project rather than a deployment:
        /// its build output carries the CLR host library, a published single-file exe never
        /// does. Developers run the launcher from the build output, so first run must NOT
        /// relocate it in that case.</summary>
        private static bool IsDevBuild(string exePath)
        {
            // A single-file publish leaves no sibling .dll beside the exe, while a
            // framework-dependent build output does. An I/O error on the check counts as "not a
            // dev build".
            try { return File.Exists(Path.ChangeExtension(exePath, ".dll")); }
            catch { return false; }
        }

        public static bool IsRunningFromInstall()
        {
            var current = CurrentPath;
            if (current is null) return false;
            // Both sides go through GetFullPath so relative or differently spelled paths still
            // compare equal. Case is ignored because Windows paths are case-insensitive.
            return string.Equals(Path.GetFullPath(current), Path.GetFullPath(InstalledPath),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// If not already installed, copy in, start the installed copy and return true —
        /// the caller must exit. Returns false when the launcher is fine where it is or
        /// the copy failed (then we carry on from the original location).
        /// </summary>
        public static bool TryRelocateAndRestart()
        {
            var current = CurrentPath;
            // When the path is unknown or the process already runs from the install folder,
            // nothing is copied, so a settled copy never restarts itself in a loop.
            if (current is null || IsRunningFromInstall()) return false;
            // Never settle a development build — it lives in the project and must keep
            // running from there (see IsDevBuild). A real consumer runs a published exe.
            if (IsDevBuild(current))
            {
                LauncherLog.Info("dev build - not settling, running from the build output");
                return false;
            }

            try
            {
                // A no-op when the folder already exists, so a repeat settle or an upgrade lands
                // here without error.
                Directory.CreateDirectory(LauncherPaths.LauncherDir);

                // Overwrite unconditionally: an upgrade rides in this way, and the exe is
                // tiny. The copy is never locked — it is not running, we are.
                File.Copy(current, InstalledPath, overwrite: true);

                // Brand the settled copy with its distribution profile.
                DistProfile.WriteMarker(LauncherPaths.LauncherDir);

                LauncherLog.Info($"launcher settled in: {InstalledPath}");
                // Shortcuts are made only after the exe is in place, since they point at
                // InstalledPath and not at the loose copy.
                EnsureShortcut();
                // Register in Windows' uninstall list — without this the package cannot be
                // removed through "Add or Remove programs".
                Uninstall.Register(0);

                // Shell-execute launches the copy as its own process, so it outlives this one. The
                // working directory is set to the install folder, not the unpack location.
                Process.Start(new ProcessStartInfo
                {
                    FileName = InstalledPath,
                    WorkingDirectory = LauncherPaths.LauncherDir,
                    UseShellExecute = true,
                });
                // The caller must exit now. The new copy's single-instance wait covers the short
                // overlap while this process is still alive.
                return true;
            }
            catch (Exception ex)
            {
                LauncherLog.Warn($"could not settle the launcher in: {ex.Message}");
                // Any failure along the way leaves the launcher running from where it was
                // unpacked. Steps that already ran, such as the copy, are not undone.
                return false;
            }
        }

        /// <summary>
        /// Make sure the Start menu and the desktop each hold a shortcut to the installed
        /// launcher. Cheap to call every run: the link is created once and left alone
        /// afterwards — re-pointing it would stomp a user who moved it, and every run lands
        /// on the same stable path anyway, so a present shortcut is, by definition, right.
        ///
        /// Desktop, not Start-menu only: someone who unpacked the launcher will look for it
        /// on the DESKTOP — which is exactly where they put the zip.
        /// </summary>
        public static void EnsureShortcut()
        {
            // WScript.Shell and .lnk files exist only on Windows, so other systems get no
            // shortcuts.
            if (!OperatingSystem.IsWindows()) return;

            try
            {
                // Resolving the ProgID at run time avoids a compile-time COM reference. If it is
                // not registered, shortcuts are skipped silently.
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType is null) return;
                var shell = Activator.CreateInstance(shellType);
                if (shell is null) return;

                // Each folder is tried on its own, so a failure in the Start menu still lets the
                // desktop shortcut be made.
                CreateShortcut(shellType, shell, Environment.SpecialFolder.Programs);
                CreateShortcut(shellType, shell, Environment.SpecialFolder.DesktopDirectory);
            }
            catch (Exception ex)
            {
                // A missing shortcut annoys; a crashed launcher locks people out.
                LauncherLog.Warn($"could not create shortcuts: {ex.Message}");
            }
        }

        /// <summary>Create one .lnk via WScript.Shell late binding (no COM reference
        /// needed); leaves an existing one alone.</summary>
        private static void CreateShortcut(Type shellType, object shell, Environment.SpecialFolder folder)
        {
            try
            {
                var dir = Environment.GetFolderPath(folder);
                // Some profiles have no such special folder, and an empty path would combine into
                // a relative shortcut path.
                if (string.IsNullOrEmpty(dir)) return;
                var path = Path.Combine(dir, ShortcutName);
                // Already there (maybe moved by the user): leave it be.
                if (File.Exists(path)) return;

                var link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod,
                    null, shell, new object?[] { path });
                if (link is null) return;

                var t = link.GetType();
                // The target is always the installed exe, even when called from the unpacked copy.
                // The link is therefore only useful once the copy has settled.
                t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object?[] { InstalledPath });
                t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object?[] { LauncherPaths.LauncherDir });
                t.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object?[] { DistProfile.DisplayName });
                // The .lnk is written to disk only here; until Save runs, nothing exists at the
                // path.
                t.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);

                LauncherLog.Info($"shortcut created: {path}");
            }
            catch (Exception ex)
            {
                LauncherLog.Warn($"could not create the shortcut in {folder}: {ex.Message}");
            }
        }
    }
}
