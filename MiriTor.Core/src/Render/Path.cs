using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace MiriTor.Core.Render
{
    /// <summary>A point or vector in drawing coordinates.</summary>
    public struct Pt
    {
        public double X;
        public double Y;

        public Pt(double x, double y) { X = x; Y = y; }

        public static Pt operator +(Pt a, Pt b) => new Pt(a.X + b.X, a.Y + b.Y);
        public static Pt operator -(Pt a, Pt b) => new Pt(a.X - b.X, a.Y - b.Y);
        public static Pt operator *(Pt a, double k) => new Pt(a.X * k, a.Y * k);

        public double Len => Math.Sqrt(X * X + Y * Y);
        public PointF F => new PointF((float)X, (float)Y);

        public override string ToString() =>
            X.ToString("0.###", CultureInfo.InvariantCulture) + "," + Y.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A 2-D affine transform in the GDI+ matrix layout: x' = A x + C y + E, y' = B x + D y + F.
    /// </summary>
    public struct Affine
    {
        public double A, B, C, D, E, F;

        /// <summary>
        /// The identity has A = D = 1 with no shear and no translation.
        /// </summary>
        public static readonly Affine Identity = new Affine { A = 1, D = 1 };

        public static Affine Translate(double x, double y) => new Affine { A = 1, D = 1, E = x, F = y };
        public static Affine Scale(double sx, double sy) => new Affine { A = sx, D = sy };
        public static Affine Rotate(double rad)
        {
            double c = Math.Cos(rad), s = Math.Sin(rad);
            return new Affine { A = c, B = s, C = -s, D = c };
        }

        /// <summary>This transform, followed by <paramref name="then"/>.</summary>
        public Affine Then(Affine then) => new Affine
        {
            A = A * then.A + B * then.C, B = A * then.B + B * then.D,
            C = C * then.A + D * then.C, D = C * then.B + D * then.D,
            E = E * then.A + F * then.C + then.E, F = E * then.B + F * then.D + then.F,
        };

        public Pt Apply(Pt p) => new Pt(A * p.X + C * p.Y + E, B * p.X + D * p.Y + F);
        public Pt ApplyVector(Pt p) => new Pt(A * p.X + C * p.Y, B * p.X + D * p.Y);

        public double Det => A * D - B * C;
        /// <summary>
        /// This is the square root of the area scale. For example, Scale(2,8) gives 4, and a mirror
        /// still gives a positive value.
        /// </summary>
        public double ScaleFactor => Math.Sqrt(Math.Abs(Det));

        /// <summary>The inverse transform; a singular transform yields the identity.</summary>
        public Affine Inverse()
        {
            var det = Det;
            // A near-zero determinant returns the identity instead of dividing by zero.
            if (Math.Abs(det) < 1e-300) return Identity;
            double a = D / det, b = -B / det, c = -C / det, d = A / det;
            // The translation is the original offset pushed through the inverse linear part,
            // negated.
            return new Affine { A = a, B = b, C = c, D = d, E = -(E * a + F * c), F = -(E * b + F * d) };
        }

        public Matrix ToMatrix() => new Matrix((float)A, (float)B, (float)C, (float)D, (float)E, (float)F);
    }

    /// <summary>
    /// The drawing primitive: a list of move, line, cubic and close segments, mapped
    /// onto the sheet by one affine when drawn.
    /// </summary>
    public sealed class VPath
    {
        public readonly List<Seg> Segs = new List<Seg>();
        public bool NoFill, NoLine;
        Pt _cur, _start;

        public bool Empty => Segs.Count == 0;
        /// <summary>Where the next segment starts: the last point drawn, or the point set
        /// after <see cref="Break"/>.</summary>
        public Pt Current => _cur;
        public bool HasCurrent => _open;
        bool _open;              // a sub-path is in progress (MoveTo starts one, Break ends it)

        public void MoveTo(Pt p) { Segs.Add(new Seg { Kind = SegKind.Move, P = p }); _cur = _start = p; _open = true; }

        /// <summary>
        /// After Break, or before any MoveTo, this opens a sub-path at the current point, which
        /// starts as (0,0).
        /// </summary>
        void Ensure() { if (!_open) MoveTo(_cur); }

        public void LineTo(Pt p) { Ensure(); Segs.Add(new Seg { Kind = SegKind.Line, P = p }); _cur = p; }

        public void CubicTo(Pt c1, Pt c2, Pt p) { Ensure(); Segs.Add(new Seg { Kind = SegKind.Cubic, C1 = c1, C2 = c2, P = p }); _cur = p; }

        public void Close() { if (_open) { Segs.Add(new Seg { Kind = SegKind.Close, P = _start }); _cur = _start; } }

        /// <summary>End the sub-path in progress, so the next LineTo or CubicTo starts a
        /// new one with an implicit MoveTo from the current point.</summary>
        public void Break() => _open = false;

        /// <summary>
        /// Only the current point moves here. No segment is added and no sub-path is opened.
        /// </summary>
        public void SetCurrent(Pt p) { _cur = p; }

        /// <summary>An elliptical arc about centre <paramref name="c"/>, rotated by
        /// <paramref name="rot"/>, appended as cubic Béziers of at most a quarter turn each.</summary>
        public void ArcAround(Pt c, double rx, double ry, double rot, double a0, double sweep)
        {
            // This gives one segment per started quarter turn. The -1e-9 keeps an exact quarter
            // turn at one segment, so π becomes 2 and zero sweep still becomes 1.
            int k = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 2) - 1e-9));
            // h is the Bézier handle length as a fraction of the radius. A quarter turn gives
            // about 0.5523.
            double a = sweep / k, h = 4.0 / 3 * Math.Tan(a / 4), cr = Math.Cos(rot), sr = Math.Sin(rot);
            Pt At(double x, double y) => new Pt(c.X + x * cr - y * sr, c.Y + x * sr + y * cr);
            for (int i = 0; i < k; i++)
            {
                // Control points lie along the ellipse tangents at both ends of the piece, scaled
                // by h.
                double t0 = a0 + i * a, t1 = t0 + a, x1 = Math.Cos(t0) * rx, y1 = Math.Sin(t0) * ry, x2 = Math.Cos(t1) * rx, y2 = Math.Sin(t1) * ry;
                CubicTo(At(x1 - h * Math.Sin(t0) * rx, y1 + h * Math.Cos(t0) * ry), At(x2 + h * Math.Sin(t1) * rx, y2 - h * Math.Cos(t1) * ry), At(x2, y2));
            }
        }

        /// <summary>The whole path mapped through one transform into a GraphicsPath.</summary>
        public GraphicsPath ToGraphicsPath(Affine m, FillMode mode = FillMode.Alternate)
        {
            var g = new GraphicsPath(mode);
            PointF cur = PointF.Empty;
            bool open = false;
            foreach (var s in Segs)
                switch (s.Kind)
                {
                    case SegKind.Move:
                        // Each Move starts a new GDI+ figure, so sub-paths are not joined by a
                        // line.
                        g.StartFigure();
                        cur = m.Apply(s.P).F;
                        open = true;
                        break;
                    case SegKind.Line:
                        var lp = m.Apply(s.P).F;
                        // A Line before any Move starts a figure from the origin-mapped point.
                        if (!open) { g.StartFigure(); open = true; }
                        g.AddLine(cur, lp);
                        cur = lp;
                        break;
                    case SegKind.Cubic:
                        var e = m.Apply(s.P).F;
                        g.AddBezier(cur, m.Apply(s.C1).F, m.Apply(s.C2).F, e);
                        cur = e;
                        break;
                    case SegKind.Close:
                        g.CloseFigure();
                        // After CloseFigure the pen sits back at the contour start, as VPath.Close
                        // leaves it.
                        cur = m.Apply(s.P).F;
                        break;
                }
            return g;
        }

        /// <summary>The open ends of the path – the start of the first open contour and the
        /// end of the last one – with the direction pointing out of the path at each,
        /// taken from the nearest control point that does not coincide with the end;
        /// closed contours have no ends.</summary>
        public void Ends(out Pt? start, out Pt? startDir, out Pt? end, out Pt? endDir)
        {
            start = end = startDir = endDir = null;
            int s = -1;
            // The loop runs one past the end so that the last contour is also flushed.
            for (int i = 0; i <= Segs.Count; i++)
            {
                if ((i == Segs.Count || Segs[i].Kind == SegKind.Move) && s >= 0)
                {
                    int e = i - 1;   // last segment of the contour
                    // A contour ending in Close, or holding only its Move, has no ends.
                    if (Segs[e].Kind != SegKind.Close && e > s)
                    {
                        // The start comes from the first open contour only, while each later open
                        // contour overwrites the end.
                        if (start == null)
                        {
                            start = Segs[s].P;
                            var dir = Segs[s + 1];
                            startDir = start.Value - (dir.Kind == SegKind.Cubic ? Pick(dir.C1, dir.C2, dir.P, start.Value) : dir.P);
                        }
                        end = Segs[e].P;
                        var last = Segs[e];
                        var prev = e - 1 >= s ? Segs[e - 1].P : Segs[s].P;
                        endDir = end.Value - (last.Kind == SegKind.Cubic ? Pick(last.C2, last.C1, prev, end.Value) : prev);
                    }
                }
                if (i < Segs.Count && Segs[i].Kind == SegKind.Move)
                    s = i;
            }
        }
        /// <summary>
        /// This skips control points that coincide with the end, so a zero-length handle still
        /// gives a direction. If all coincide, c is returned as is.
        /// </summary>
        static Pt Pick(Pt a, Pt b, Pt c, Pt not) => (a - not).Len > 1e-9 ? a : (b - not).Len > 1e-9 ? b : c;
    }
}
