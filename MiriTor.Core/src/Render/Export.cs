using System;
using System.Drawing;
using System.Drawing.Imaging;
using MiriTor.Core;

namespace MiriTor.Core.Render
{
    /// <summary>A page as a picture: a bitmap at its paper size, a PNG file, or an EMF metafile.</summary>
    public static class Export
    {
        /// <summary>The page at its paper size (PageWidth × PageScale / DrawingScale) at dpi, on a white page.</summary>
        public static Bitmap Bitmap(VisioDocument doc, Page page, double dpi)
        {
            double s = dpi / PageRenderer.PaperFactor(page);
            var bmp = new Bitmap(Math.Max(1, (int)Math.Ceiling(page.Width * s)), Math.Max(1, (int)Math.Ceiling(page.Height * s)), PixelFormat.Format32bppArgb);
            bmp.SetResolution((float)dpi, (float)dpi);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                new PageRenderer(doc, page).Render(g, PageRenderer.ViewTransform(page, s, 0, 0), new RenderOptions { RecordHits = false });
            }
            return bmp;
        }

        public static void Png(VisioDocument doc, Page page, double dpi, string file)
        {
            using (var bmp = Bitmap(doc, page, dpi)) bmp.Save(file, ImageFormat.Png);
        }

        /// <summary>The page recorded as a metafile through the same renderer, framed at its paper size.</summary>
        public static void EmfFile(VisioDocument doc, Page page, string file)
        {
            double k = PageRenderer.PaperFactor(page);
            using (var reference = new System.Drawing.Bitmap(1, 1))
            using (var rg = Graphics.FromImage(reference))
            {
                IntPtr hdc = rg.GetHdc();
                try
                {
                    var frame = new RectangleF(0, 0, (float)(page.Width / k), (float)(page.Height / k));
                    using (var mf = new Metafile(file, hdc, frame, MetafileFrameUnit.Inch, EmfType.EmfPlusDual))
                    using (var g = Graphics.FromImage(mf))
                    {
                        g.PageUnit = GraphicsUnit.Pixel;
                        new PageRenderer(doc, page).Render(g, PageRenderer.ViewTransform(page, g.DpiX / k, 0, 0), new RenderOptions { RecordHits = false });
                    }
                }
                finally { rg.ReleaseHdc(hdc); }
            }
        }
    }
}
