/*
 * Shows a wallet address on a white card, masked down to its last four characters, with a button
 * that toggles between the masked and full text. The shown flag is changed by setting Value,
 * clicking the button or hiding the control, and each of these then calls Render. Render rewrites
 * the label, the button text and the accessible names, then calls Arrange to lay out both child
 * controls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

public sealed class PmcAddressDisplay : PmcCard
{
    private readonly Label address = new Label();
    private readonly Button eye = new PmcEyeButton();
    private string value = "";
    private bool shown;

    public string Value
    {
        get { return value; }
        // A new value always starts masked, and null is stored as empty so Mask reports that there
        // is no address.
        set { this.value = value ?? ""; shown = false; Render(); }
    }

    public PmcAddressDisplay()
    {
        Padding = new Padding(0);
        address.Font = PmcTypography.Make(PmcStyle.FontCaption);
        address.ForeColor = PmcStyle.Muted;
        address.TextAlign = ContentAlignment.MiddleCenter;
        address.AutoEllipsis = true;
        eye.BackColor = Color.White;
        eye.ForeColor = PmcStyle.Green;
        eye.Font = PmcTypography.Make(PmcStyle.FontCaption);
        Controls.Add(address);
        Controls.Add(eye);
        eye.Click += delegate { shown = !shown; Render(); };
        SizeChanged += delegate { Arrange(); };
        // Hiding the card masks the address again, so the full text is not still showing when the
        // card reappears.
        VisibleChanged += delegate { if (!Visible) { shown = false; Render(); } };
        Render();
    }

    private void Arrange()
    {
        // The label leaves about 112 scaled units on the right for the button, and Math.Max keeps
        // both its width and height at 20 or more on small cards.
        address.SetBounds(PmcDpi.U(this, 10), PmcDpi.U(this, 2), Math.Max(PmcDpi.U(this, 20), Width - PmcDpi.U(this, 112)), Math.Max(PmcDpi.U(this, 20), Height - PmcDpi.U(this, 4)));
        eye.SetBounds(Math.Max(0, Width - PmcDpi.U(this, 94)), PmcDpi.U(this, 4), PmcDpi.U(this, 88), Math.Max(PmcDpi.U(this, 24), Height - PmcDpi.U(this, 8)));
    }

    private void Render()
    {
        address.Text = shown ? value : Mask(value);
        eye.Text     = shown ? "    Hide" : "    Show";
        eye.AccessibleName = shown ? "Hide wallet address" : "Show wallet address";
        AccessibleName = "Wallet address " + address.Text;
        Arrange();
    }

    public static string Mask(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "No receiving address";
        // Only the text before the first slash counts: "abcd1234/x" gives "•••• •••• 1234", while
        // "ab" gives all dots.
        string primary = value.Split('/')[0];
        return "•••• •••• " + (primary.Length >= 4 ? primary.Substring(primary.Length - 4) : "••••");
    }
}
