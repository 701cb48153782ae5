using System.Collections.Generic;
using System.Drawing;
using MiriTor.Core;

namespace MiriTor.Core.Render
{
    /// <summary>What the reader wants drawn on top of the file's own art.</summary>
    public sealed class RenderOptions
    {
        public bool Guides;
        public bool BackgroundPages = true;
        public bool PageFill = true;     // draw the page's own fill
        public Color PageColor = Color.White;
        public Shape Selected;
        public HashSet<Shape> Marked;

        // selection orange, and the more transparent orange for marked shapes
        public Color SelectColor = Color.FromArgb(255, 253, 174, 69);
        /// <summary>
        /// The same orange as SelectColor, with alpha 0x5a so marked shapes still show through.
        /// </summary>
        public Color MarkColor = Color.FromArgb(0x5a, 253, 174, 69);
        public bool RecordHits = true;
    }

    /// <summary>Per-shape record used by hit-testing.</summary>
    public sealed class HitInfo
    {
        public Shape Shape;     // the shape actually drawn here
        public Shape Top;       // the page-level shape it belongs to
        /// <summary>
        /// Maps the shape's local coordinates, in W by H, onto the page for hit-testing.
        /// </summary>
        public Affine ToPage;
        public double W, H;     // local extents
        public bool OneD;
        public List<VPath> Paths;      // geometry, for shape-accurate hit-testing
        /// <summary>
        /// Transform applied to Paths before ToPage; it is the identity unless it is set.
        /// </summary>
        public Affine GeomXf = Affine.Identity;
    }
}
