/*
 * Creates or overwrites a shortcut to the running executable in the current user's Startup folder,
 * using the WScript.Shell COM object through late binding, so the app starts at logon. It runs on
 * every startup and does nothing on failure.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace SyreNo
{
    public static class AutostartHelper
    {
        public static void SetAutostart()
        {
            try
            {
                string startupPath = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                string shortcutPath = Path.Combine(startupPath, "SyreNo.lnk");

                // MainModule can be null; in that case no shortcut is written.
                string? exePath = Process.GetCurrentProcess().MainModule?.FileName;
                if (exePath == null) return;

                Type? t = Type.GetTypeFromProgID("WScript.Shell");
                if (t != null)
                {
                    dynamic? shell = Activator.CreateInstance(t);
                    if (shell != null)
                    {
                        // CreateShortcut returns an object for this path whether or not the file
                        // exists, and Save writes it, replacing any earlier shortcut.
                        dynamic shortcut = shell.CreateShortcut(shortcutPath);
                        shortcut.TargetPath = exePath;
                        shortcut.WorkingDirectory = Path.GetDirectoryName(exePath);
                        shortcut.Description = "PRISATIX Upload Watcher";
                        shortcut.Save();
                    }
                }
            }
            catch
            {
                // Ignore autostart errors (e.g. No permissions or COM issues)
            }
        }
    }
}
