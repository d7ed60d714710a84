// Stand-in for System.Windows.Forms.DataVisualization.Charting, whose Mono build is not implemented
// (adding a chart area throws NotImplementedException). Only the members Belterel calls; a plain renderer
// that draws titles, line series on a time axis, a doughnut, the legend and text annotations, and redraws
// when points, annotation visibility or axis bounds change.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>
    /// Paints everything in OnPaint in a fixed order: titles shrink the plot from the top or
    /// bottom, the legend takes a strip along the bottom, then each series is drawn into what
    /// remains and visible annotations over the whole control.
    /// </summary>
    public enum Docking { Top, Right, Bottom, Left }
    public enum SeriesChartType { Line, Doughnut }
    public enum ChartValueType { Auto, Double, DateTime }
    public enum AxisType { Primary, Secondary }
    public enum AxisEnabled { Auto, True, False }
    [Flags] public enum LabelAutoFitStyles { None = 0, DecreaseFont = 2 }

    public class NamedCollection<T> : Collection<T> where T : class
    {
        private readonly Func<T, string> name;
        public NamedCollection(Func<T, string> name) { this.name = name; }
        public T this[string key] { get { return this.First(x => name(x) == key); } }
    }

    public class LabelStyle { public string Format = ""; public Font Font; }
    public class Grid { public bool Enabled = true; public Color LineColor = Color.LightGray; }

    /// <summary>
    /// LabelStyle, MajorGrid, Title, Enabled and the auto-fit settings are stored but never drawn,
    /// whereas the library renders axis labels, grid lines and axis titles.
    /// </summary>
    public class Axis
    {
        public readonly LabelStyle LabelStyle = new LabelStyle();
        public readonly Grid MajorGrid = new Grid();
        public string Title = "";
        private double minimum = double.NaN, maximum = double.NaN;
        /// <summary>
        /// Touch is static, so setting a bound repaints every live Chart, not only the one that
        /// owns this axis as in the library.
        /// </summary>
        public double Minimum { get { return minimum; } set { minimum = value; Chart.Touch(); } }
        public double Maximum { get { return maximum; } set { maximum = value; Chart.Touch(); } }
        public AxisEnabled Enabled = AxisEnabled.Auto;
        public bool IsLabelAutoFit = true;
        public int LabelAutoFitMinFontSize = 6, LabelAutoFitMaxFontSize = 10;
        public LabelAutoFitStyles LabelAutoFitStyle;
        public Color LineColor = Color.Gray;
    }

    public class ChartArea
    {
        public ChartArea(string name) { Name = name; }
        public string Name;
        public Color BackColor = Color.White;
        public readonly Axis AxisX = new Axis(), AxisY = new Axis(), AxisX2 = new Axis(), AxisY2 = new Axis();
    }

    public class DataPoint
    {
        public double XValue;
        public double[] YValues = new double[1];
        public bool IsEmpty;
        public Color Color = Color.Empty;
        public string AxisLabel = "";
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        public int AddXY(object x, params object[] y)
        {
            var point = new DataPoint { YValues = y.Select(v => Convert.ToDouble(v)).ToArray() };
            if (x is string) { point.AxisLabel = (string)x; point.XValue = Count + 1; } else point.XValue = Convert.ToDouble(x);
            Add(point); return Count - 1;
        }
        protected override void InsertItem(int index, DataPoint item) { base.InsertItem(index, item); Chart.Touch(); }
        protected override void ClearItems() { base.ClearItems(); Chart.Touch(); }
    }

    public class EmptyPointStyle { public Color Color; }

    /// <summary>
    /// ToolTip, XValueType, ChartArea and the custom properties are kept but unused in drawing; the
    /// library shows tooltips and places a series in its named area.
    /// </summary>
    public class Series
    {
        private readonly Dictionary<string, string> custom = new Dictionary<string, string>();
        public Series(string name) { Name = name; }
        public string Name, ChartArea = "", ToolTip = "";
        public SeriesChartType ChartType;
        public int BorderWidth = 1;
        public Color Color = Color.SteelBlue;
        public ChartValueType XValueType;
        public AxisType YAxisType;
        public readonly EmptyPointStyle EmptyPointStyle = new EmptyPointStyle();
        public readonly DataPointCollection Points = new DataPointCollection();
        public string this[string name] { get { string v; return custom.TryGetValue(name, out v) ? v : ""; } set { custom[name] = value; } }
    }

    public class Title
    {
        public Title(string text, Docking docking, Font font, Color color) { Text = text; Docking = docking; Font = font; ForeColor = color; }
        public string Text; public Docking Docking; public Font Font; public Color ForeColor;
    }

    public class Legend { public Docking Docking = Docking.Right; public Font Font; }

    public class TextAnnotation
    {
        public string Name = "", Text = "";
        public double X, Y, Width, Height;
        public Color ForeColor = Color.Black;
        public Font Font;
        public ContentAlignment Alignment;
        private bool visible = true;
        public bool Visible { get { return visible; } set { visible = value; Chart.Touch(); } }
    }

    public class Chart : Control
    {
        public readonly NamedCollection<ChartArea> ChartAreas = new NamedCollection<ChartArea>(x => x.Name);
        public readonly NamedCollection<Series> Series = new NamedCollection<Series>(x => x.Name);
        public readonly Collection<Title> Titles = new Collection<Title>();
        public readonly Collection<Legend> Legends = new Collection<Legend>();
        public readonly NamedCollection<TextAnnotation> Annotations = new NamedCollection<TextAnnotation>(x => x.Name);

        private static event EventHandler Changed;
        internal static void Touch() { if (Changed != null) Changed(null, EventArgs.Empty); }

        public Chart() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); Changed += Redraw; }
        private void Redraw(object sender, EventArgs e) { Invalidate(); }
        protected override void Dispose(bool disposing) { Changed -= Redraw; base.Dispose(disposing); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.Clear(BackColor); g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var plot = new Rectangle(8, 8, Width - 16, Height - 16);
            foreach (Title title in Titles)
            {
                var size = TextRenderer.MeasureText(title.Text, title.Font ?? Font);
                TextRenderer.DrawText(g, title.Text, title.Font ?? Font, new Rectangle(plot.X, title.Docking == Docking.Top ? plot.Y : plot.Bottom - size.Height, plot.Width, size.Height), title.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
                if (title.Docking == Docking.Top) plot.Y += size.Height; plot.Height -= size.Height;
            }
            // The legend is always laid out in one row along the bottom, ignoring Legend.Docking,
            // which the library honours.
            if (Legends.Count > 0)
            {
                int height = TextRenderer.MeasureText("Ag", Legends[0].Font ?? Font).Height, x = plot.X;
                foreach (Series series in Series)
                    foreach (var item in series.ChartType == SeriesChartType.Doughnut ? series.Points.Select(p => Tuple.Create(p.AxisLabel, p.Color)) : new[] { Tuple.Create(series.Name, series.Color) })
                    {
                        using (var brush = new SolidBrush(item.Item2)) g.FillRectangle(brush, x, plot.Bottom - height + 4, 10, 10);
                        TextRenderer.DrawText(g, item.Item1, Legends[0].Font ?? Font, new System.Drawing.Point(x + 14, plot.Bottom - height), ForeColor);
                        x += 24 + TextRenderer.MeasureText(item.Item1, Legends[0].Font ?? Font).Width;
                    }
                plot.Height -= height + 4;
            }
            if (plot.Width > 20 && plot.Height > 20) foreach (Series series in Series) if (series.ChartType == SeriesChartType.Doughnut) DrawDoughnut(g, series, plot); else DrawLine(g, series, plot);
            foreach (TextAnnotation note in Annotations) if (note.Visible)
                TextRenderer.DrawText(g, note.Text, note.Font ?? Font, new Rectangle((int)(Width * note.X / 100), (int)(Height * note.Y / 100), (int)(Width * note.Width / 100), (int)(Height * note.Height / 100)), note.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }

        private void DrawLine(Graphics g, Series series, Rectangle plot)
        {
            if (ChartAreas.Count == 0) return;
            ChartArea area = ChartAreas[0]; Axis y = series.YAxisType == AxisType.Secondary ? area.AxisY2 : area.AxisY;
            // Unset bounds are not computed from the data as the library does: without both X
            // bounds nothing is drawn, and a Y axis without bounds spans 0 to 1.
            double left = area.AxisX.Minimum, right = area.AxisX.Maximum, bottom = double.IsNaN(y.Minimum) ? 0 : y.Minimum, top = double.IsNaN(y.Maximum) ? 1 : y.Maximum;
            if (double.IsNaN(left) || double.IsNaN(right) || right <= left || top <= bottom) return;
            using (var axis = new Pen(area.AxisX.LineColor)) g.DrawLine(axis, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
            using (var pen = new Pen(series.Color, series.BorderWidth))
            {
                PointF? previous = null;
                foreach (DataPoint point in series.Points)
                {
                    if (point.IsEmpty) { previous = null; continue; }
                    var current = new PointF(plot.Left + (float)((point.XValue - left) / (right - left) * plot.Width), plot.Bottom - (float)((point.YValues[0] - bottom) / (top - bottom) * plot.Height));
                    if (previous.HasValue) g.DrawLine(pen, previous.Value, current);
                    previous = current;
                }
            }
        }

        private static void DrawDoughnut(Graphics g, Series series, Rectangle plot)
        {
            double total = series.Points.Sum(p => p.YValues[0]);
            if (total <= 0) return;
            int size = Math.Min(plot.Width, plot.Height);
            var bounds = new Rectangle(plot.X + (plot.Width - size) / 2, plot.Y + (plot.Height - size) / 2, size, size);
            float angle = -90;
            foreach (DataPoint point in series.Points)
            {
                float sweep = (float)(point.YValues[0] / total * 360);
                using (var brush = new SolidBrush(point.Color.IsEmpty ? series.Color : point.Color)) g.FillPie(brush, bounds, angle, sweep);
                angle += sweep;
            }
            int hole = size / 2;
            using (var brush = new SolidBrush(Color.White)) g.FillEllipse(brush, bounds.X + (size - hole) / 2, bounds.Y + (size - hole) / 2, hole, hole);
        }
    }
}
