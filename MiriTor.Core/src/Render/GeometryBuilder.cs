/*
 * Turns a section's geometry rows into one VPath by walking the rows in order and sending each, by
 * its type name, to a line, Bézier, arc, ellipse or spline builder. Each builder takes the path's
 * current point as the start of its segment, so rows must be handled in sequence and each one must
 * leave the current point at its row's end. Relative rows multiply X by the width and Y by the
 * height. NURBS, polyline and spline rows gather control points, knots and weights, and all three
 * share one De Boor sampler; FormulaArgs pulls their numbers out of formula text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MiriTor.Core;

namespace MiriTor.Core.Render
{
    /// <summary>
    /// Compiles the ShapeSheet geometry rows into drawable paths: ArcTo bulges, elliptical-arc rows,
    /// and NURBS/PolylineTo via their embedded control data.
    /// </summary>
    public static class GeometryBuilder
    {
        /// <summary>Geometry for a (possibly transformed) width/height; honours `NoFill`/`NoLine`.</summary>
        public static VPath Build(Section sec, double w, double h)
        {
            // NoFill and NoLine cells become flags on the path; a missing or non-numeric cell
            // reads as false.
            var p = new VPath { NoFill = Flag(sec, "NoFill"), NoLine = Flag(sec, "NoLine") };
            var rows = sec.Rows;
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                double x = r.Num("X"), y = r.Num("Y");
                // A row that throws is logged and replaced by a straight line to its X,Y, so one
                // bad row does not stop the rest of the geometry.
                try
                {
                    // Row types not listed here add nothing to the path.
                    switch (r.T)
                    {
                        case "MoveTo": p.MoveTo(new Pt(x, y)); break;
                        // Relative rows hold fractions of the shape size; for example, X=0.5 with
                        // w=200 gives 100.
                        case "RelMoveTo": p.MoveTo(new Pt(x * w, y * h)); break;
                        case "LineTo": p.LineTo(new Pt(x, y)); break;
                        case "RelLineTo": p.LineTo(new Pt(x * w, y * h)); break;

                        case "ArcTo": ArcTo(p, new Pt(x, y), r.Num("A")); break;

                        case "EllipticalArcTo":   // A,B = control point, C = angle, D = minor/major ratio
                            // Absolute arcs pass a scale of 1,1, so EllArc's unscaling and
                            // rescaling of the current point change nothing.
                            EllArc(p, new Pt(x, y), new Pt(r.Num("A"), r.Num("B")), r.Num("C"), r.Num("D", 1.0), 1, 1);
                            break;
                        case "RelEllipticalArcTo":
                            EllArc(p, new Pt(x, y), new Pt(r.Num("A"), r.Num("B")), r.Num("C"), r.Num("D", 1.0), w, h);
                            break;

                        case "RelCubBezTo": p.CubicTo(new Pt(r.Num("A") * w, r.Num("B") * h), new Pt(r.Num("C") * w, r.Num("D") * h), new Pt(x * w, y * h)); break;
                        case "RelQuadBezTo":
                            {
                                var c0 = p.Current; var ctl = new Pt(r.Num("A") * w, r.Num("B") * h); var p2 = new Pt(x * w, y * h);
                                // Degree elevation: the quadratic with control point ctl becomes a
                                // cubic whose inner controls lie two thirds of the way from each
                                // end toward ctl, which traces the same curve.
                                p.CubicTo(c0 + (ctl - c0) * (2.0 / 3), p2 + (ctl - p2) * (2.0 / 3), p2);
                                break;
                            }

                        case "Ellipse": Ellipse(p, new Pt(x, y), new Pt(r.Num("A"), r.Num("B")), new Pt(r.Num("C"), r.Num("D"))); break;

                        case "NURBSTo": Nurbs(p, r, w, h); break;
                        case "PolylineTo": Polyline(p, r, w, h); break;

                        case "SplineStart":
                            {
                                // The current point is the spline's first control point and this
                                // row's X,Y is its second; each following SplineKnot row adds one
                                // control point and one knot.
                                var ctrls = new List<Pt> { p.Current, new Pt(x, y) };
                                // Knot order is B, then A, then each SplineKnot's A, then C last.
                                var knots = new List<double> { r.Num("B"), r.Num("A") };
                                // Degree D defaults to 3, is rounded and is clamped to 1..9.
                                int deg = Math.Max(1, Math.Min(9, (int)Math.Round(r.Num("D", 3))));
                                double lastKnot = r.Num("C"); int k = i + 1;
                                while (k < rows.Count && rows[k].T == "SplineKnot") { ctrls.Add(new Pt(rows[k].Num("X"), rows[k].Num("Y"))); knots.Add(rows[k].Num("A")); k++; }
                                // Setting i to the last consumed row makes the loop's i++ resume
                                // at the first row that is not a SplineKnot, so those knots are
                                // not drawn again as lines.
                                i = k - 1; knots.Add(lastKnot);
                                // Spline rows carry no weights, so every control point gets weight
                                // 1.
                                var wts = new List<double>(); foreach (var _ in ctrls) wts.Add(1.0);
                                Spline(p, ctrls, knots, wts, deg); break;
                            }
                        // Only reached for a SplineKnot that no SplineStart consumed; it is drawn
                        // as a straight line.
                        case "SplineKnot": p.LineTo(new Pt(x, y)); break;
                    }
                }
                catch (Exception e) { Log.D("geom", r.T + " row failed: " + e.Message); p.LineTo(new Pt(x, y)); }
            }
            return p;
        }

        private static bool Flag(Section s, string n)
        {
            // Any nonzero number counts as set.
            if (s.Cells.TryGetValue(n, out var c) && c.TryNum(out var v)) return v != 0;
            return false;
        }

        // ---- ArcTo: generalized bulge = chord distance from the chord midpoint to the mid-sagitta point --
        static void ArcTo(VPath p, Pt p1, double bow)
        {
            var p0 = p.Current;
            var d = p1 - p0;
            double chord = d.Len;
            // A bow near zero or a near-zero chord draws a straight line, which also keeps the
            // divisions by chord and by s below away from zero.
            if (Math.Abs(bow) < 1e-9 || chord < 1e-12) { p.LineTo(p1); return; }
            var u = d * (1.0 / chord);                 // unit chord
            var n = new Pt(u.Y, -u.X);                 // perpendicular (sagitta direction)
            var mid = (p0 + p1) * 0.5;
            // bulge point = chord midpoint + signed sagitta.
            // circle through p0,p1 with that point: sagitta s, R = (4 s^2 + c^2) / (8 |s|)
            double s = Math.Abs(bow);
            double R = (4 * s * s + chord * chord) / (8 * s);
            double sgn = Math.Sign(bow);
            // The centre lies on the perpendicular through the chord midpoint, at distance R−s
            // from it. Example: p0=(0,0), p1=(2,0), bow=1 gives chord 2, R=(4+4)/8=1 and centre
            // (1,0), which is a half circle.
            var c = mid - n * (sgn * (R - s));
            double a0 = Math.Atan2(p0.Y - c.Y, p0.X - c.X);
            double a1 = Math.Atan2(p1.Y - c.Y, p1.X - c.X);
            double sweep = a1 - a0;
            // A positive bow forces a positive sweep and a negative bow a negative one; in the
            // example a0=π and a1=0, so a sweep of −π becomes π.
            if (bow > 0) { while (sweep <= 0) sweep += 2 * Math.PI; } else { while (sweep >= 0) sweep -= 2 * Math.PI; }
            p.ArcAround(c, R, R, 0, a0, sweep);
        }

        // ---- EllipticalArcTo: ellipse from its control point ---------------------------------------------
        // Map the problem into the ellipse's own frame: rotate so the major axis is x, divide out ratio, scale.
        // There p0, ctl and p1 lie on one circle, found in closed form; sweep its angle.
        static void EllArc(VPath p, Pt p1, Pt ctl, double angle, double ratio, double sx, double sy)
        {
            var p0 = p.Current;
            // the current point is already scaled; bring it back into the row's own units like ctl and p1.
            var pz0 = new Pt(p0.X / sx, p0.Y / sy);
            // A zero or NaN ratio is treated as 1 so that the 1/ratio scale stays finite.
            if (ratio == 0 || double.IsNaN(ratio)) ratio = 1.0;
            // toF maps row units into a frame where the ellipse is a circle by undoing the
            // rotation and then stretching by 1/ratio; toW reverses both and also applies the
            // shape scale sx,sy.
            Func<Pt, Pt> toF = Affine.Rotate(-angle).Then(Affine.Scale(1 / ratio, 1)).Apply;
            Func<Pt, Pt> toW = Affine.Scale(ratio, 1).Then(Affine.Rotate(angle)).Then(Affine.Scale(sx, sy)).Apply;
            var a = toF(pz0); var cF = toF(ctl); var e = toF(p1);

            // D is zero when the three points are collinear; no circle passes through them then,
            // so a straight line to the end is drawn.
            double D = 2 * (a.X * (cF.Y - e.Y) + cF.X * (e.Y - a.Y) + e.X * (a.Y - cF.Y));
            if (Math.Abs(D) < 1e-12) { p.LineTo(new Pt(p1.X * sx, p1.Y * sy)); return; }
            double A2 = a.X * a.X + a.Y * a.Y, B2 = cF.X * cF.X + cF.Y * cF.Y, C2 = e.X * e.X + e.Y * e.Y;
            // The closed-form circumcentre of a, cF and e.
            var o = new Pt((A2 * (cF.Y - e.Y) + B2 * (e.Y - a.Y) + C2 * (a.Y - cF.Y)) / D,
                           (A2 * (e.X - cF.X) + B2 * (a.X - e.X) + C2 * (cF.X - a.X)) / D);
            double rad = (a - o).Len;
            double ta = Math.Atan2(a.Y - o.Y, a.X - o.X), tc = Math.Atan2(cF.Y - o.Y, cF.X - o.X), te = Math.Atan2(e.Y - o.Y, e.X - o.X);
            double dE = Norm(te - ta), dC = Norm(tc - ta);
            // Angles are measured counterclockwise from a. If the control point comes before the
            // end in that direction, the sweep is +dE; otherwise it goes the other way by 2π−dE,
            // so the arc still passes through the control point. For example, dE=π/2 and dC=3π/2
            // give a sweep of −3π/2.
            double sweep = dC <= dE ? dE : dE - 2 * Math.PI;     // the arc passes through the control point

            // The arc is built in the circle frame in a scratch path, and only its cubic segments
            // are mapped back; its MoveTo is dropped because p already sits at the start.
            var tmp = new VPath();
            tmp.MoveTo(a);
            tmp.ArcAround(o, rad, rad, 0, ta, sweep);
            foreach (var sg in tmp.Segs)
                if (sg.Kind == SegKind.Cubic) p.CubicTo(toW(sg.C1), toW(sg.C2), toW(sg.P));
            // Sets the current point to the exact scaled end point so that rounding in the mapped
            // curves cannot move where the next row starts.
            p.SetCurrent(new Pt(p1.X * sx, p1.Y * sy));
        }

        /// <summary>
        /// Wraps an angle into [0, 2π); for example, −π/2 becomes 3π/2.
        /// </summary>
        static double Norm(double x) { while (x < 0) x += 2 * Math.PI; while (x >= 2 * Math.PI) x -= 2 * Math.PI; return x; }

        // ---- Ellipse row ---------------------------------------------------------------------------------
        static void Ellipse(VPath p, Pt c, Pt a, Pt b)
        {
            // The affine sends the unit circle's (1,0) to a, its (0,1) to b and its origin to c,
            // so a and b are axis end points around centre c.
            var mx = new Affine { A = a.X - c.X, B = a.Y - c.Y, C = b.X - c.X, D = b.Y - c.Y, E = c.X, F = c.Y };
            var unit = new VPath();
            unit.MoveTo(new Pt(1, 0));
            unit.ArcAround(new Pt(0, 0), 1, 1, 0, 0, 2 * Math.PI);
            p.MoveTo(mx.Apply(new Pt(1, 0)));
            foreach (var sg in unit.Segs)
                if (sg.Kind == SegKind.Cubic) p.CubicTo(mx.Apply(sg.C1), mx.Apply(sg.C2), mx.Apply(sg.P));
            // The ellipse is a closed figure of its own and does not join the current point.
            p.Close(); p.Break();
        }

        // ---- PolylineTo(X,Y, POLYLINE(type, angle, x1, y1, ...)) -----------------------------------------
        static void Polyline(VPath p, Row r, double w, double h)
        {
            // The formula text is used when present; otherwise the value is used.
            string f = r.Get("A")?.F ?? r.Get("A")?.V;
            var args = FormulaArgs(f, "POLYLINE");
            if (args != null && args.Count >= 2)
            {
                // A type argument of 0 makes that coordinate a fraction scaled by w or h; any
                // other value leaves it absolute.
                bool xRel = args[0] == 0;
                bool yRel = args[1] == 0;
                // Points follow in x,y pairs from index 2, and an unpaired trailing number is
                // ignored.
                for (int k = 2; k + 1 < args.Count; k += 2)
                    p.LineTo(new Pt(xRel ? args[k] * w : args[k], yRel ? args[k + 1] * h : args[k + 1]));
            }
            // X,Y ends the polyline and is taken unscaled.
            p.LineTo(new Pt(r.Num("X"), r.Num("Y")));
        }

        // ---- NURBSTo: control data in A–E, decoded from the E formula -----------------------------------
        static void Nurbs(VPath p, Row r, double w, double h)
        {
            var end = new Pt(r.Num("X"), r.Num("Y"));
            string f = r.Get("E")?.F ?? r.Get("E")?.V;
            var args = FormulaArgs(f, "NURBS");
            // Without the four leading arguments (last knot, degree, x type, y type) the row falls
            // back to a straight line.
            if (args == null || args.Count < 4) { p.LineTo(end); return; }
            double lastKnot = args[0];
            int degree = Math.Max(1, Math.Min(9, (int)Math.Round(args[1])));
            bool xRel = args[2] == 0, yRel = args[3] == 0;

            var ctrl = new List<Pt> { p.Current };            // the curve starts at the current point
            var knots = new List<double> { r.Num("C") };
            var wts = new List<double> { r.Num("D", 1.0) };
            // Each inner control point takes four arguments in the order x, y, knot, weight; an
            // incomplete trailing group is ignored.
            for (int k = 4; k + 3 < args.Count; k += 4)
            {
                ctrl.Add(new Pt(xRel ? args[k] * w : args[k], yRel ? args[k + 1] * h : args[k + 1]));
                knots.Add(args[k + 2]); wts.Add(args[k + 3]);
            }
            ctrl.Add(end);                                    // X,Y is the end point itself
            // The end point's knot comes from A, defaulting to the last knot, and its weight comes
            // from B, defaulting to 1.
            knots.Add(r.Num("A", lastKnot)); wts.Add(r.Num("B", 1));
            knots.Add(lastKnot);                              // closing knot
            Spline(p, ctrl, knots, wts, degree);
        }

        // De Boor evaluation of a NURBS, sampled into the path.
        public static void Spline(VPath p, List<Pt> ctrl, List<double> knots, List<double> weights, int degree)
        {
            // The path is assumed to be at ctrl[0] already, as both callers here arrange, so
            // sampling starts one step past the first parameter.
            int n = ctrl.Count;
            if (n < 2) return;
            // n points cannot support a degree above n−1, so the degree is lowered to fit.
            degree = Math.Min(degree, n - 1);
            // pad the knot vector at the end to the length the degree needs
            var kv = new List<double>(knots);
            while (kv.Count < n + degree + 1) kv.Add(kv[kv.Count - 1]);
            // The valid range runs from kv[degree] to kv[n]; for example, 4 points of degree 3
            // need 8 knots and use kv[3]..kv[4].
            double t0 = kv[degree], t1 = kv[n];
            // An empty or reversed range draws the control polygon instead of a curve.
            if (t1 <= t0) { for (int i = 1; i < n; i++) p.LineTo(ctrl[i]); return; }
            // About 12 samples per control point, kept between 16 and 2000; 4 points give 48.
            int samples = Math.Min(2000, Math.Max(16, n * 12));
            for (int s = 1; s <= samples; s++)
            {
                double t = t0 + (t1 - t0) * s / samples;
                // The last sample is pinned to the final control point so the curve ends exactly
                // at the row's end point.
                p.LineTo(s == samples ? ctrl[n - 1] : DeBoor(t, ctrl, kv, weights, degree));
            }
        }

        static Pt DeBoor(double t, List<Pt> ctrl, List<double> k, List<double> wts, int p)
        {
            int n = ctrl.Count;
            // span is the knot interval holding t; it starts at p and stops at n−1, so t equal to
            // the last knot stays in range.
            int span = p;
            while (span < n - 1 && t >= k[span + 1]) span++;
            var px = new double[p + 1]; var py = new double[p + 1]; var pw = new double[p + 1];
            for (int i = 0; i <= p; i++)
            {
                // The index is clamped so that short lists cannot reach outside the control list.
                int idx = Math.Max(0, Math.Min(n - 1, i + span - p));
                // Missing weights count as 1 and zero weights become tiny, so the final division
                // stays defined.
                double w = (wts.Count > idx ? wts[idx] : 1.0); if (w == 0) w = 1e-9;
                // De Boor works in homogeneous coordinates so each control point is weighted (NURBS)
                px[i] = ctrl[idx].X * w; py[i] = ctrl[idx].Y * w; pw[i] = w;
            }
            // Each pass blends neighbouring points by af; running i downward means px[i-1] still
            // holds the previous pass's value when it is read.
            for (int r = 1; r <= p; r++)
                for (int i = p; i >= r; i--)
                {
                    int idx = i + span - p;
                    // Knot indices are clamped to the list bounds, and a zero-length interval
                    // gives af=0.
                    double den = k[Math.Min(k.Count - 1, idx + p - r + 1)] - k[Math.Max(0, idx)];
                    double af = den == 0 ? 0 : (t - k[Math.Max(0, idx)]) / den;
                    px[i] = (1 - af) * px[i - 1] + af * px[i];
                    py[i] = (1 - af) * py[i - 1] + af * py[i];
                    pw[i] = (1 - af) * pw[i - 1] + af * pw[i];
                }
            // Dividing by the blended weight leaves homogeneous coordinates; a zero weight is
            // treated as 1.
            double ww = pw[p] == 0 ? 1 : pw[p];
            return new Pt(px[p] / ww, py[p] / ww);
        }

        // Pull the numeric arguments out of a formula like "POLYLINE(0,0,a,b,...)" / "NURBS(1,3,0,0,...)".
        public static List<double> FormulaArgs(string f, string func)
        {
            if (string.IsNullOrEmpty(f)) return null;
            // The match ignores case; for example, "=POLYLINE(0, 1, 0.5 mm, x)" gives [0, 1, 0.5,
            // 0].
            int i = f.IndexOf(func + "(", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;
            int j = f.LastIndexOf(')');
            // The body ends at the last ')' in the string; if none follows the name, it runs to
            // the end.
            if (j < i) j = f.Length;
            string body = f.Substring(i + func.Length + 1, j - i - func.Length - 1);
            var list = new List<double>();
            foreach (var tok in body.Split(','))
            {
                var t = tok.Trim();
                int sp = t.IndexOf(' ');                       // "282 mm"
                if (sp > 0) t = t.Substring(0, sp);
                // A token that cannot be parsed becomes 0, so later arguments keep their
                // positions.
                if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) list.Add(v);
                else list.Add(0);
            }
            return list;
        }
    }
}
