using System.Drawing;
using System.Windows.Forms;
/// <summary>
/// A thin bar: the Line-coloured track with an Accent-coloured part for Value (0–100).
/// </summary>
class BrandProgress : Control
{
    int value;
    public BrandProgress() { DoubleBuffered = true; }
    public int Value { get { return value; } set { this.value = value; Invalidate(); } }
    protected override void OnPaint(PaintEventArgs e)
    {
        using (var track = new SolidBrush(ValriVexPalette.Line)) e.Graphics.FillRectangle(track, ClientRectangle);
        using (var done = new SolidBrush(ValriVexPalette.Accent)) e.Graphics.FillRectangle(done, 0, 0, Width * value / 100, Height);
    }
}
