/*
 * Checks the uninstaller end to end. A test builds an installed folder under a temporary data
 * home, with a hash list, a desktop shortcut and a current-user uninstall key, then runs
 * Uninstall.exe three times, each in its own application domain. Run from a copied folder, it must
 * leave the main executable in place. When declined, it must keep the hash list. When accepted, it
 * must remove the listed program files, the shortcut and the key, but keep the two JSON files, the
 * uninstaller itself and the file outside the folder. UninstallRun is the entry point each domain
 * calls back into.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Runs Uninstall.exe as installed: in an application domain whose base is its folder, answering its message boxes.
public static class UninstallRun
{
    public static void Main()
    {
        // Run passes the button text through domain data because the callback takes no arguments,
        // so it is read inside the new domain.
        string answer = (string)AppDomain.CurrentDomain.GetData("answer");
        var timer = new Timer { Interval = 100 };
        // On each 100 ms tick, the wanted button is pressed on every open form, falling back to OK
        // so that boxes offering only OK are dismissed too; the ticks are handled while a message
        // box's modal loop pumps messages.
        timer.Tick += delegate {
            // ToList copies the open forms first, because a click can close a form and change the
            // collection during the loop.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                var button = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == answer) ?? form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "OK");
                if (button != null) button.PerformClick();
            }
        };
        timer.Start();
        // ExecuteAssembly runs the uninstaller's entry point in this domain and returns when it
        // ends.
        AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uninstall.exe"));
    }
}

public class UninstallTests
{
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Belterel";
    static readonly string Desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    static string Install(string home)
    {
        string folder = Path.Combine(home, "data", "Programs", "Belterel");
        Directory.CreateDirectory(folder);
        // The test assembly is copied beside the uninstaller because the new domain's base is this
        // folder, and it must load UninstallRun from there.
        foreach (string file in new[] { "Uninstall.exe", "Belterel.Tests.dll" }) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
        foreach (string file in new[] { "Pearl Mining Control.exe", "QRCoder.dll", "customer-settings.json", "Mining-App-Rules.json" }) File.WriteAllText(Path.Combine(folder, file), "x");
        // The last entry points outside the folder; the test later checks that outside.txt
        // survives.
        File.WriteAllLines(Path.Combine(folder, "runtime.sha256"), new[] { "aa Pearl Mining Control.exe", "bb QRCoder.dll", "cc Uninstall.exe", "dd customer-settings.json", "ee Mining-App-Rules.json", "ff ../outside.txt" });
        File.WriteAllText(Path.Combine(home, "outside.txt"), "x");
        Directory.CreateDirectory(Desktop); File.WriteAllText(Path.Combine(Desktop, "Belterel.lnk"), "x");
        using (var key = Registry.CurrentUser.CreateSubKey(Key)) key.SetValue("DisplayName", "Belterel");
        return folder;
    }

    static void Run(string folder, string answer)
    {
        // A fresh domain per run keeps one run's static state out of the next, and Unload discards
        // it afterward.
        var domain = AppDomain.CreateDomain("uninstall", null, new AppDomainSetup { ApplicationBase = folder });
        domain.SetData("answer", answer);
        domain.DoCallBack(UninstallRun.Main);
        AppDomain.Unload(domain);
    }

    [Fact]
    public void UninstallRemovesListedFilesShortcutAndKeyButKeepsSettingsAndRefusesElsewhere()
    {
        // A random folder name keeps repeated runs apart, and the old XDG_DATA_HOME is kept so
        // that finally can restore it.
        string home = Path.Combine(Path.GetTempPath(), "belterel-home-" + Guid.NewGuid().ToString("N")), oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        try
        {
            string folder = Install(home);
            string elsewhere = Path.Combine(home, "copy"); Directory.CreateDirectory(elsewhere);
            foreach (string file in Directory.GetFiles(folder)) File.Copy(file, Path.Combine(elsewhere, Path.GetFileName(file)));
            // Run from a copy, the uninstaller must refuse even when answered Yes.
            Run(elsewhere, "Yes");
            Assert.True(File.Exists(Path.Combine(elsewhere, "Pearl Mining Control.exe")));
            Run(folder, "No");
            Assert.True(File.Exists(Path.Combine(folder, "runtime.sha256")));
            Run(folder, "Yes");
            // Ordinal ordering puts upper-case names before lower-case ones, which is why
            // customer-settings.json comes last.
            Assert.Equal(new[] { "Belterel.Tests.dll", "Mining-App-Rules.json", "Uninstall.exe", "customer-settings.json" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
            Assert.True(File.Exists(Path.Combine(home, "outside.txt")));
            Assert.False(File.Exists(Path.Combine(Desktop, "Belterel.lnk")));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Key));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData); }
    }
}
