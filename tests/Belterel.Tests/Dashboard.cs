/*
 * Drives the main window from tests through reflection on its non-public fields and methods. The
 * constructor points environment variables at a new temporary folder, builds and shows the form,
 * stores that folder in its root field and links a stub script there. Tests then click buttons and
 * pump messages with Wait or Answer, and Dispose closes the form and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

// Opens the real main window in component-test mode (no welcome) with its files in a temporary folder.
public sealed class Dashboard : IDisposable
{
    public readonly PmcDashboard Form;
    public readonly string Root = Path.Combine(Path.GetTempPath(), "belterel-test-" + Guid.NewGuid().ToString("N"));

    public Dashboard()
    {
        Environment.SetEnvironmentVariable("BELTEREL_COMPONENT_TEST", "1");
        // Both variables are set before the form is built, so any value it reads from them while
        // being constructed already points into the test folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Form = new PmcDashboard();
        Directory.CreateDirectory(Root);
        Set("root", Root);
        Environment.SetEnvironmentVariable("BELTEREL_LEDGER", Path.Combine(Root, "ledger.json"));
        // The stub is linked, not copied, via the ln command, and the wait ensures the link exists
        // before the form is shown.
        Process.Start("ln", "-s \"" + Path.Combine(Stubs, "pearl-wallet.py") + "\" \"" + Path.Combine(Root, "pearl-wallet.exe") + "\"").WaitForExit();
        Form.Show(); Application.DoEvents();
    }

    public T Get<T>(string name) { return (T)Field(name).GetValue(Form); }
    public void Set(string name, object value) { Field(name).SetValue(Form, value); }
    public object Call(string name, params object[] args) { return typeof(PmcDashboard).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(Form, args); }
    /// <summary>
    /// An unknown name yields null, so GetValue or SetValue then throws NullReferenceException.
    /// </summary>
    static FieldInfo Field(string name) { return typeof(PmcDashboard).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic); }

    public Dictionary<string, Panel> Pages { get { return Get<Dictionary<string, Panel>>("pages"); } }
    /// <summary>
    /// Single throws unless exactly one page is visible.
    /// </summary>
    public string VisiblePage { get { return Pages.Single(p => p.Value.Visible).Key; } }

    public static IEnumerable<Control> All(Control root) { foreach (Control c in root.Controls) { yield return c; foreach (var child in All(c)) yield return child; } }
    public void Click(string text) { var button = All(Form).OfType<Button>().First(b => b.Text == text && b.Visible); button.PerformClick(); Application.DoEvents(); }
    /// <summary>
    /// This overload ignores visibility and also accepts an accessible name starting with text.
    /// </summary>
    public void Click(Control root, string text) { All(root).OfType<Button>().First(b => b.Text == text || b.AccessibleName != null && b.AccessibleName.StartsWith(text)).PerformClick(); Application.DoEvents(); }

    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));

    // Answers the next dialog of type T while the code under test shows it modally; the step returns true when done.
    public static void Answer<T>(Func<T, bool> step) where T : Form
    {
        var timer = new Timer { Interval = 100 };
        // The timer ticks on the UI thread even during a modal loop; the list copy lets step close
        // forms safely.
        timer.Tick += delegate { if (Application.OpenForms.OfType<T>().ToList().Any(form => form.Visible && step(form))) timer.Dispose(); };
        timer.Start();
    }

    public static bool Wait(Func<bool> condition)
    {
        // At most 200 checks 50 ms apart, about ten seconds.
        for (int i = 0; i < 200 && !condition(); i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
        return condition();
    }

    public void Dispose() { Form.Close(); Form.Dispose(); try { Directory.Delete(Root, true); } catch { } }
}
