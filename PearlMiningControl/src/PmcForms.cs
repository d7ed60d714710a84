/*
 * Supplies owner-drawn WinForms buttons, tiles and quick actions, plus helpers for a saved send
 * amount. Each control turns on user painting, clears to its parent's colour, fills a rounded path
 * whose colour follows its PmcHoverMotion amount, and draws text with TextRenderer at sizes scaled
 * through PmcDpi. PmcSendPreferences estimates a fee reserve and spendable balance to eight
 * decimals. It also stores one custom amount with Windows DPAPI for the current user.
 * PmcCustomAmountDialog edits that amount within the same range that Save accepts.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
public class PmcButton : Button
{
    private bool hover;
    private bool pressed;
    private readonly PmcHoverMotion motion;

    public PmcButton()
    {
        motion = new PmcHoverMotion(this);
        // With these styles OnPaint draws every pixel, double-buffered, and the control repaints
        // on each resize.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
    }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears pressed, so dragging out with the button held does not keep the darkened
    /// look.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { hover = pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { pressed = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
    protected override void OnPaint(PaintEventArgs e)
    {
        // Below 3 pixels the inset rectangle (Width - 3, Height - 3) would be empty or negative.
        if (Width < 3 || Height < 3)
            return;
        // Clearing to the parent colour makes the corners outside the rounded path match the
        // surroundings.
        Graphics graphics = e.Graphics; graphics.SmoothingMode = SmoothingMode.AntiAlias; graphics.Clear(Parent == null ? PmcStyle.Paper : Parent.BackColor);
        bool dark = BackColor.GetBrightness() < 0.4f;
        // Disabled buttons use a fixed light grey, and pressed ones are darkened by 8 percent.
        // Otherwise the fill blends from BackColor toward a 15 percent lighter shade by
        // motion.Amount.
        Color color = !Enabled ? Color.FromArgb(232,232,237) : pressed ? ControlPaint.Dark(BackColor, 0.08f) : PmcMotion.Mix(BackColor, ControlPaint.Light(BackColor, 0.15f), motion.Amount);
        using (GraphicsPath path = PmcStyle.Round(new RectangleF(1, 1, Width - 3, Height - 3), PmcDpi.U(this, 10)))
        {
            using (SolidBrush brush = new SolidBrush(color)) graphics.FillPath(brush, path);
            // Only light backgrounds other than Paper get an outline; a brightness below 0.4
            // counts as dark.
            if (!dark && BackColor != PmcStyle.Paper) using (Pen pen = new Pen(PmcStyle.Border)) graphics.DrawPath(pen, path);
            if (Focused && ShowFocusCues)
                using (Pen pen = new Pen(PmcStyle.Green, 2f)) graphics.DrawPath(pen, path);
        }
        // The text is inset 12 units on each side and 2 units top and bottom. It is left-aligned
        // only for MiddleLeft and centred otherwise; NoPrefix shows "&" literally.
        TextRenderer.DrawText(graphics, Text, Font, new Rectangle(PmcDpi.U(this, 12), PmcDpi.U(this, 2), Width - PmcDpi.U(this, 24), Height - PmcDpi.U(this, 4)), Enabled ? ForeColor : PmcStyle.Muted,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | (TextAlign == ContentAlignment.MiddleLeft ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter));
    }
}
public sealed class PmcRenameButton : PmcButton
{
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e); Graphics graphics = e.Graphics; graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (Pen pen = new Pen(PmcStyle.Green, 1.8f))
        {
            pen.StartCap = pen.EndCap = LineCap.Round;
            // The Graphics state is saved so the centring translation and DPI scale do not leak
            // into later drawing on the same surface.
            GraphicsState state = graphics.Save();
            graphics.TranslateTransform(Width / 2f, Height / 2f); graphics.ScaleTransform(PmcDpi.F(this,1f), PmcDpi.F(this,1f));
            const float x = 0f, y = 0f;
            // The pencil outline is drawn around the button centre in unscaled units. The next
            // line adds the nib crease and a baseline at y + 10.
            graphics.DrawPolygon(pen, new PointF[] { new PointF(x - 7, y + 6), new PointF(x - 5, y + 1), new PointF(x + 5, y - 9), new PointF(x + 9, y - 5), new PointF(x - 1, y + 5) });
            graphics.DrawLine(pen, x + 3, y - 7, x + 7, y - 3); graphics.DrawLine(pen, x - 9, y + 10, x + 9, y + 10);
            graphics.Restore(state);
        }
    }
}
public static class PmcSendPreferences
{
    public static decimal Reserve(decimal rate, int inputs)
    {
        // Estimates size as 150 per input plus 100, divided by 1000, with a floor of 1, and counts
        // zero or negative inputs as one. Example: 2 inputs give 0.4, raised to 1; 10 inputs give
        // 1.6.
        decimal feeEstimate = Math.Max(1m, (150m * Math.Max(1,inputs)+100m) / 1000m);
        // Rounds up to eight decimals so the reserve is never below the exact product, e.g.
        // 0.000000011 becomes 0.00000002.
        return decimal.Ceiling(rate * feeEstimate * 100000000m) / 100000000m;
    }
    public static decimal Spendable(decimal confirmed, decimal rate, int inputs) {
        // Clamped at zero when the reserve exceeds the confirmed balance.
        return Math.Max(0m, confirmed - Reserve(rate, inputs));
    }
    public static decimal Fraction(decimal available, decimal part) {
        // Rounds down to eight decimals, e.g. 1.00000001 × 0.5 = 0.500000005 becomes 0.50000000.
        return decimal.Floor(available * part * 100000000m) / 100000000m;
    }
    public static void Save(string path, decimal amount)
    {
        if (amount <= 0 || amount > 100000000m || decimal.Round(amount, 8) != amount) throw new ArgumentException("Enter a positive amount with up to eight decimals.");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The invariant culture keeps "." as the separator. CurrentUser scope means only the same
        // Windows user can unprotect the file.
        byte[] protectedValue = System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(amount.ToString(System.Globalization.CultureInfo.InvariantCulture)), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        // Writing to a temporary file and then replacing or moving it keeps a half-written file
        // from becoming the saved value.
        string temporary = path+".tmp"; File.WriteAllBytes(temporary, protectedValue);
        if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
    }
    public static decimal? Load(string path) {
        // Returns null for a missing file, a failed unprotect, unparsable text, or a value outside
        // 0 to 100,000,000.
        try { decimal value = decimal.Parse(Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(path), null, System.Security.Cryptography.DataProtectionScope.CurrentUser)), System.Globalization.CultureInfo.InvariantCulture); return value>0 && value<=100000000m ? value : (decimal?)null; }
        catch { return null; }
    }
}
public sealed class PmcCustomAmountDialog : Form
{
    private NumericUpDown value = new NumericUpDown();
    public decimal Value { get { return value.Value; } }
    public PmcCustomAmountDialog(decimal saved)
    {
        Text = "Saved custom amount"; ClientSize = new Size(490, 235); StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; Font = PmcTypography.Make(10f, FontStyle.Regular);
        Controls.Add(new Label { Text="Amount in PRL. Saving replaces your previous custom amount on this network, on this PC only.", Bounds=new Rectangle(24,22,442,55) });
        // The saved value is raised to the minimum, so passing 0 opens the box at 0.00000001.
        value.SetBounds(24,92,442,44); value.DecimalPlaces=8; value.Minimum=0.00000001m; value.Maximum=100000000m; value.Value=Math.Max(value.Minimum,saved); Controls.Add(value);
        Button ok=new PmcButton{Text="Save amount",Bounds=new Rectangle(270,170,196,42),DialogResult=DialogResult.OK}; Controls.Add(ok);
        Button cancel=new PmcButton{Text="Cancel",Bounds=new Rectangle(24,170,170,42),DialogResult=DialogResult.Cancel}; Controls.Add(cancel);
        AcceptButton=ok; CancelButton=cancel; WalletDialogTheme.Apply(this);
    }
}
public sealed class PmcSettingsTile : Button
{
    private readonly string title, description;
    private bool hover;
    private readonly PmcHoverMotion motion;

    public PmcSettingsTile(string title, string description)
    {
        this.title=title; this.description=description; motion = new PmcHoverMotion(this);
        // The screen-reader name combines the title and the description, which are drawn but not
        // set as Text.
        AccessibleName=title+". "+description; Cursor=Cursors.Hand;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics; graphics.Clear(Parent.BackColor); graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = PmcStyle.Round(new RectangleF(1, 1, Width-3, Height-3), PmcDpi.U(this,12)))
        {
            // The fill blends from white to pale green by the hover amount, and the border turns
            // green when focused.
            using (SolidBrush brush = new SolidBrush(PmcMotion.Mix(Color.White, Color.FromArgb(225, 244, 234), motion.Amount))) graphics.FillPath(brush, path);
            using (Pen pen = new Pen(Focused ? PmcStyle.Green : PmcStyle.Border)) graphics.DrawPath(pen, path);
        }
        // Without a description the title is vertically centred at 13 pt. With one, the title sits
        // 25 units down at 15 pt and the description wraps below at 70 units.
        int titleTop = string.IsNullOrEmpty(description)?(Height-PmcDpi.U(this,34))/2:PmcDpi.U(this,25);
        using (Font font=PmcTypography.Make(string.IsNullOrEmpty(description)?13:15, FontStyle.Bold))
        TextRenderer.DrawText(graphics,title,font,new Rectangle(PmcDpi.U(this,24),titleTop,Width-PmcDpi.U(this,48),PmcDpi.U(this,34)),
            PmcStyle.Ink,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix);
        using (Font font=PmcTypography.Make(10, FontStyle.Regular))
        TextRenderer.DrawText(graphics,description,font,new Rectangle(PmcDpi.U(this,24),PmcDpi.U(this,70),Width-PmcDpi.U(this,48),PmcDpi.U(this,42)),
            PmcStyle.Muted,TextFormatFlags.HorizontalCenter|TextFormatFlags.WordBreak|TextFormatFlags.NoPrefix);
    }
}
public sealed class PmcQuickAction : Button
{
    private readonly string title;
    /// <summary>
    /// Selects the icon glyph: 0 draws "W", 1 draws an arrow, and any other value draws "?".
    /// </summary>
    private readonly int kind;
    private readonly PmcHoverMotion motion;

    public PmcQuickAction(string text, int icon)
    {
        title=text; kind=icon; AccessibleName=text; Cursor=Cursors.Hand;
        motion = new PmcHoverMotion(this);
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics=e.Graphics; graphics.Clear(Parent.BackColor); graphics.SmoothingMode=SmoothingMode.AntiAlias;
        using (GraphicsPath path=PmcStyle.Round(new RectangleF(1,1,Width-3,Height-3),PmcDpi.U(this,13)))
        { using (SolidBrush brush=new SolidBrush(PmcMotion.Mix(Color.White, Color.FromArgb(225,244,234), motion.Amount))) graphics.FillPath(brush,path);
            // Unless focused, the border moves toward green at 60 percent of the hover amount.
            using (Pen pen=new Pen(Focused?PmcStyle.Green:PmcMotion.Mix(PmcStyle.Border, PmcStyle.Green, motion.Amount*0.6f))) graphics.DrawPath(pen,path); }
        using (Font titleFont=PmcTypography.Make(11,FontStyle.Bold))
        {
            // Centres a group made of a 40-unit circle, a 14-unit gap and the title. Example at
            // 100 percent scale: width 300 and title 100 give contentLeft (300 - 100 - 54) / 2 =
            // 73, so the text starts at 127.
            int w=TextRenderer.MeasureText(graphics,title,titleFont,Size.Empty,TextFormatFlags.NoPadding|TextFormatFlags.SingleLine).Width;
            int contentLeft=(Width-w-PmcDpi.U(this,54))/2;
            int iconTop=(Height-PmcDpi.U(this,40))/2;
            using (SolidBrush brush=new SolidBrush(Color.FromArgb(225,244,234))) graphics.FillEllipse(brush,contentLeft,iconTop,PmcDpi.U(this,40),PmcDpi.U(this,40));
            using (Font iconFont=PmcTypography.Make(15,FontStyle.Bold))
            TextRenderer.DrawText(graphics,kind==0?"W":kind==1?"→":"?",iconFont,new Rectangle(contentLeft,iconTop,PmcDpi.U(this,40),PmcDpi.U(this,40)),PmcStyle.Green,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(graphics,title,titleFont,new Rectangle(contentLeft+PmcDpi.U(this,54),0,w+PmcDpi.U(this,12),Height),PmcStyle.Ink,TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis|TextFormatFlags.SingleLine|TextFormatFlags.NoPrefix|TextFormatFlags.NoPadding);
        }
    }
}
