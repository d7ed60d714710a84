using System;
using System.Collections.Generic;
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
        Form = new PmcDashboard();
        Directory.CreateDirectory(Root);
        Set("root", Root);
        Form.Show(); Application.DoEvents();
    }

    public T Get<T>(string name) { return (T)Field(name).GetValue(Form); }
    public void Set(string name, object value) { Field(name).SetValue(Form, value); }
    public object Call(string name, params object[] args) { return typeof(PmcDashboard).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(Form, args); }
    static FieldInfo Field(string name) { return typeof(PmcDashboard).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic); }

    public Dictionary<string, Panel> Pages { get { return Get<Dictionary<string, Panel>>("pages"); } }
    public string VisiblePage { get { return Pages.Single(p => p.Value.Visible).Key; } }

    public static IEnumerable<Control> All(Control root) { foreach (Control c in root.Controls) { yield return c; foreach (var child in All(c)) yield return child; } }
    public void Click(string text) { var button = All(Form).OfType<Button>().First(b => b.Text == text && b.Visible); button.PerformClick(); Application.DoEvents(); }
    public void Click(Control root, string text) { All(root).OfType<Button>().First(b => b.Text == text || b.AccessibleName != null && b.AccessibleName.StartsWith(text)).PerformClick(); Application.DoEvents(); }

    public void Dispose() { Form.Dispose(); try { Directory.Delete(Root, true); } catch { } }
}
