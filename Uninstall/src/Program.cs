/*
 * Removes a per-user install, but only when run from the install folder under local application
 * data and only when that folder's main executable isn't running. After a yes/no prompt, it
 * deletes the top-level files listed in the hash manifest, except itself and the two settings
 * files. It then deletes the manifest, the desktop and Start menu shortcuts, and the current
 * user's uninstall registry key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

internal class Uninstall
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        // BaseDirectory normally ends with a separator, while the Path.Combine result doesn't;
        // trimming makes "...\Belterel\" compare equal to "...\Belterel".
        var installDirectory = baseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var expectedDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            "Belterel");
        if (!string.Equals(installDirectory, expectedDirectory, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("Run this uninstaller from the installed Belterel folder.");
            return;
        }
        foreach (var process in Process.GetProcessesByName("Pearl Mining Control"))
        {
            using (process)
            {
                // Only a process whose image is this folder's executable blocks removal;
                // same-named processes elsewhere are ignored.
                if (string.Equals(
                    process.MainModule.FileName,
                    Path.Combine(installDirectory, "Pearl Mining Control.exe"),
                    StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show("Stop mining and close Belterel first.");
                    return;
                }
            }
        }
        if (MessageBox.Show(
                "Remove Belterel?\n\nYour wallet, recovery data and personal settings will be kept.",
                "Uninstall Belterel",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes) return;
        try
        {
            foreach (var line in File.ReadAllLines(Path.Combine(installDirectory, "runtime.sha256")))
            {
                // For a line "<hash>  app.dll", the text after the first space is " app.dll",
                // trimmed to "app.dll"; with no space, IndexOf gives -1 and the whole line is
                // used.
                var relative = line.Substring(line.IndexOf(' ') + 1).Trim();
                // Entries with a directory part are skipped, so only files directly in the install
                // folder are deleted.
                if (Path.GetFileName(relative) != relative ||
                    relative == "Uninstall.exe" ||
                    relative == "customer-settings.json" ||
                    relative == "Mining-App-Rules.json") continue;
                var path = Path.Combine(installDirectory, relative);
                if (File.Exists(path)) File.Delete(path);
            }
            var manifest = Path.Combine(installDirectory, "runtime.sha256");
            // The manifest goes last because the loop above reads it.
            if (File.Exists(manifest)) File.Delete(manifest);
            var shortcut = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "Belterel.lnk");
            if (File.Exists(shortcut)) File.Delete(shortcut);
            shortcut = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                "Programs",
                "Belterel",
                "Belterel.lnk");
            if (File.Exists(shortcut)) File.Delete(shortcut);
            // Passing false means a missing key doesn't throw.
            Registry.CurrentUser.DeleteSubKeyTree(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Belterel",
                false);
            MessageBox.Show("Belterel removed. Your wallet and personal settings were kept.");
        }
        catch (Exception exception)
        {
            // A failure stops the remaining steps, and files already deleted stay deleted.
            MessageBox.Show("Could not finish removing Belterel: " + exception.Message);
        }
    }
}
