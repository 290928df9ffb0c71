using System.Drawing;
/// <summary>
/// The brand colours: a light panel, dark ink and a blue accent.
/// </summary>
static class ValriVexPalette
{
    public static readonly Color Ink = Color.FromArgb(31, 35, 41), Muted = Color.FromArgb(110, 117, 128),
        Board = Color.FromArgb(246, 247, 249), Panel = Color.White, Accent = Color.FromArgb(37, 99, 235),
        Hover = Color.FromArgb(241, 243, 246), Line = Color.FromArgb(225, 229, 235);
    /// <summary>
    /// A new bitmap of image, owned by the caller; the source may be disposed right after.
    /// </summary>
    public static Bitmap BrandImage(Image image) { return new Bitmap(image); }
}
