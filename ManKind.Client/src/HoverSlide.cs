/*
 * Computes how far a hull, given as stacked convex planform levels, must slide along a direction
 * to stop overlapping a rectangular footprint centred at the origin. FromTriangles builds levels
 * from mesh triangle lists by slicing them into height slabs, taking each slab's flattened convex
 * hull and cutting its vertex count down with Simplify; Plumbline is a ready-made set. Each Level
 * works out outward edge normals when it is built. Direction picks the push direction, and Slide
 * runs a swept separating-axis test of every level below the roof against the box, narrowing the
 * colliding slide interval with Clip and returning the largest interval end.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ManKind.Client;

/// <summary>
/// Stacked planform levels of the hull. Each slab of the hull mesh between two cut heights is
/// flattened onto its plane. Its convex hull is then simplified under a height tolerance into
/// the small-n polygon that slab keeps.
/// </summary>
public static class HoverSlide
{
    /// <summary>Preset planform levels of the hull.</summary>
    public static readonly Level[] Plumbline = new Level[]
    {
        new Level(-5.3f, new Vector2[]{new(-2.55f, -1.06f), new(-1.06f, -2.55f), new(1.06f, -2.55f), new(2.55f, -1.06f), new(2.55f, 1.06f), new(1.06f, 2.55f), new(-1.06f, 2.55f), new(-2.55f, 1.06f)}),
        new(-1.1f, new[]{new Vector2(-5.29f, -8.83f), new(-5.17f, -8.95f), new(5.17f, -8.95f), new(5.29f, -8.83f), new(5.29f, -2.37f), new(0.63f, 8.75f), new(-0.63f, 8.75f), new(-5.29f, -2.37f)}),
        new(-1.1f, new[]{new Vector2(-9.65f, -9f), new(-9.37f, -9.38f), new(-8.6f, -9.73f), new(-7.83f, -9.38f), new(-7.55f, -9f), new(-7.15f, -6.8f), new(-7.55f, -1.79f), new(-7.83f, -1.58f), new(-8.6f, -1.37f), new(-9.37f, -1.58f), new(-9.65f, -1.79f), new(-10.05f, -6.8f)}),
        new(-1.1f, new[]{new Vector2(7.55f, -9f), new(7.83f, -9.38f), new(8.6f, -9.73f), new(9.37f, -9.38f), new(9.65f, -9f), new(10.05f, -6.8f), new(9.65f, -1.79f), new(9.37f, -1.58f), new(8.6f, -1.37f), new(7.83f, -1.58f), new(7.55f, -1.79f), new(7.15f, -6.8f)}),
        new(0f, new[]{new Vector2(-8.83f, -6.08f), new(-8.5f, -6.5f), new(-5.18f, -8.95f), new(5.17f, -8.95f), new(8.5f, -6.5f), new(8.82f, -6.08f), new(9f, -5.55f), new(8.99f, -4.92f), new(0.79f, 13.46f), new(-0.79f, 13.46f), new(-8.93f, -4.78f), new(-9.04f, -5.41f)}),
        new(0f, new[]{new Vector2(-10.39f, -9f), new(-9.95f, -9.92f), new(-9.22f, -10.89f), new(-8.6f, -11.16f), new(-7.98f, -10.89f), new(-7.25f, -9.92f), new(-6.81f, -9f), new(-6.81f, -1.79f), new(-7.25f, -1.26f), new(-7.99f, -0.69f), new(-8.6f, -0.56f), new(-9.21f, -0.69f), new(-9.95f, -1.26f), new(-10.39f, -1.79f)}),
        new(0f, new[]{new Vector2(6.81f, -9f), new(7.25f, -9.92f), new(7.98f, -10.89f), new(8.6f, -11.16f), new(9.22f, -10.89f), new(9.95f, -9.92f), new(10.39f, -9f), new(10.39f, -1.79f), new(9.95f, -1.26f), new(9.21f, -0.69f), new(8.6f, -0.56f), new(7.99f, -0.69f), new(7.25f, -1.26f), new(6.81f, -1.79f)}),
        new Level(0.5f, new[]{new Vector2(-8.83f, -6.08f), new(-8.5f, -6.5f), new(-5.18f, -8.95f), new(5.17f, -8.95f), new(8.5f, -6.5f), new(8.82f, -6.08f), new(9f, -5.55f), new(8.99f, -4.94f), new(0.8f, 14.9f), new(0.66f, 15.01f), new(-0.66f, 15.01f), new(-0.8f, 14.9f), new(-8.93f, -4.8f), new(-9.04f, -5.41f)}),
        new Level(0.5f, new[]{new Vector2(-10.8f, -9f), new(-10.42f, -10f), new(-9.59f, -11.67f), new(-9.33f, -12f), new(-7.87f, -12f), new(-7.61f, -11.67f), new(-6.78f, -10f), new(-6.4f, -9f), new(-6.4f, -1.79f), new(-6.74f, -1.28f), new(-7.45f, -0.42f), new(-8.16f, 0.01f), new(-9.02f, 0.03f), new(-9.75f, -0.42f), new(-10.46f, -1.28f), new(-10.8f, -1.79f)}),
        new(0.5f, new[]{new Vector2(6.4f, -9f), new(6.78f, -10f), new(7.61f, -11.67f), new(7.87f, -12f), new(9.33f, -12f), new(9.59f, -11.67f), new(10.42f, -10f), new(10.8f, -9f), new(10.8f, -1.79f), new(10.46f, -1.28f), new(9.75f, -0.42f), new(9.04f, 0.01f), new(8.18f, 0.03f), new(7.45f, -0.42f), new(6.74f, -1.28f), new(6.4f, -1.79f)}),
        new Level(1f, new[]{new Vector2(-10.63f, -6.69f), new(-10.46f, -7.18f), new(-10.15f, -7.6f), new(-9.76f, -7.96f), new(-9.19f, -8.21f), new(-5.18f, -8.95f), new(5.17f, -8.95f), new(9.19f, -8.21f), new(9.76f, -7.96f), new(10.27f, -7.48f), new(10.6f, -6.86f), new(10.71f, -6.17f), new(10.59f, -5.54f), new(1.82f, 13.43f), new(0.72f, 15.04f), new(-0.72f, 15.04f), new(-1.82f, 13.43f), new(-10.59f, -5.54f), new(-10.71f, -6.17f)}),
        new Level(1f, new[]{new Vector2(-11.05f, -9f), new(-9.9f, -12.02f), new(-7.3f, -12.02f), new(-6.15f, -9f), new(-6.15f, -1.79f), new(-6.87f, -0.69f), new(-7.52f, 0.09f), new(-8.16f, 0.34f), new(-8.88f, 0.41f), new(-9.68f, 0.09f), new(-10.33f, -0.69f), new(-11.05f, -1.79f)}),
        new Level(1f, new[]{new Vector2(6.15f, -9f), new(7.3f, -12.02f), new(9.9f, -12.02f), new(11.05f, -9f), new(11.05f, -1.79f), new(10.33f, -0.69f), new(9.68f, 0.09f), new(9.04f, 0.34f), new(8.32f, 0.41f), new(7.52f, 0.09f), new(6.87f, -0.69f), new(6.15f, -1.79f)}),
        new Level(1.5f, new[]{new Vector2(-10.99f, -6.78f), new(-10.79f, -7.36f), new(-10.3f, -8.01f), new(-9.78f, -8.35f), new(-9.22f, -8.6f), new(-5.17f, -8.96f), new(5.17f, -8.96f), new(9.22f, -8.6f), new(9.78f, -8.35f), new(10.3f, -8.01f), new(10.79f, -7.36f), new(10.99f, -6.78f), new(11.08f, -6.17f), new(10.94f, -5.43f), new(2.1f, 13.72f), new(1.59f, 14.3f), new(0.66f, 14.89f), new(-0.66f, 14.89f), new(-1.59f, 14.3f), new(-2.1f, 13.72f), new(-10.94f, -5.43f), new(-11.08f, -6.17f)}),
        new Level(1.5f, new[]{new Vector2(-11.15f, -9f), new(-10.11f, -12.02f), new(-7.09f, -12.02f), new(-6.05f, -9f), new(-6.05f, -1.79f), new(-6.7f, -0.69f), new(-7.31f, 0.12f), new(-8.27f, 0.61f), new(-8.93f, 0.61f), new(-9.89f, 0.12f), new(-10.5f, -0.69f), new(-11.15f, -1.79f)}),
        new Level(1.5f, new[]{new Vector2(6.05f, -9f), new(7.09f, -12.02f), new(10.11f, -12.02f), new(11.15f, -9f), new(11.15f, -1.79f), new(10.5f, -0.69f), new(9.89f, 0.12f), new(8.93f, 0.61f), new(8.27f, 0.61f), new(7.31f, 0.12f), new(6.7f, -0.69f), new(6.05f, -1.79f)}),
        new Level(2f, new[]{new Vector2(-10.99f, -6.78f), new(-10.79f, -7.36f), new(-10.3f, -8.01f), new(-9.61f, -8.47f), new(-8.88f, -8.66f), new(8.88f, -8.66f), new(9.61f, -8.47f), new(10.3f, -8.01f), new(10.8f, -7.36f), new(10.99f, -6.78f), new(11.08f, -6.17f), new(10.94f, -5.43f), new(2.1f, 13.72f), new(1.53f, 14.36f), new(0.7f, 14.79f), new(-0.24f, 14.88f), new(-0.91f, 14.68f), new(-1.53f, 14.36f), new(-2.1f, 13.72f), new(-10.94f, -5.43f), new(-11.08f, -6.17f)}),
        new Level(2f, new[]{new Vector2(-11.2f, -9f), new(-10.17f, -12.02f), new(-7.03f, -12.02f), new(-6f, -9f), new(-6f, -1.79f), new(-6.65f, -0.69f), new(-7.25f, 0.11f), new(-8.15f, 0.61f), new(-9.05f, 0.61f), new(-9.95f, 0.11f), new(-10.55f, -0.69f), new(-11.2f, -1.79f)}),
        new Level(2f, new[]{new Vector2(6f, -9f), new(7.03f, -12.02f), new(10.17f, -12.02f), new(11.2f, -9f), new(11.2f, -1.79f), new(10.55f, -0.69f), new(9.95f, 0.11f), new(9.05f, 0.61f), new(8.15f, 0.61f), new(7.25f, 0.11f), new(6.65f, -0.69f), new(6f, -1.79f)}),
    };

    /// <summary>
    /// The slide direction: the vector away from the camera, pushed along the heading by however
    /// far the camera is inside the larger half-extent. Falls back to the heading when that
    /// vector vanishes.
    /// </summary>
    public static Vector2 Direction(Vector2 cam, Vector2 heading, Vector2 half)
    {
        // Negating the camera position gives the vector from the camera toward the origin; its
        // length is the camera's distance from that point.
        var toward = -cam;
        float need = MathF.Max(half.X, half.Y);
        // When the camera is nearer the origin than the larger half-extent, the heading is added,
        // scaled by the shortfall; e.g. cam (1,0), heading (0,1), half (3,2): toward (-1,0) has
        // length 1, need is 3, so eff = (-1,2). At or beyond that distance the heading adds
        // nothing.
        var eff = toward + heading * MathF.Max(0f, need - toward.Length());
        // eff can vanish, for instance with the camera at the origin and a zero heading or zero
        // half-size; the heading is then returned as given, not normalised.
        return eff.LengthSquared() > 1e-8f ? Vector2.Normalize(eff) : heading;
    }

    /// <summary>
    /// How far along <paramref name="dir"/> the hull must slide so that none of its levels below the
    /// scaffold roof (<paramref name="top"/>, the levels hanging from <paramref name="belly"/>) overlaps the
    /// site's footprint of half-size <paramref name="half"/>: the end of the span of slides that still
    /// collide, tested on every box and planform axis; zero when the hull is already clear.
    /// </summary>
    public static float Slide(Vector2 cam, float camHeight, Vector2 half, float top, float belly, Vector2 nose, Vector2 starboard, Vector2 dir, Level[] levels)
    {
        // Running maximum, over levels, of the slide at which each level stops touching the box;
        // if no level collides for any non-negative slide, zero is returned.
        float need = 0f;
        foreach (var level in levels)
        {
            // Levels whose height above the belly reaches the roof are not tested.
            if (belly + level.Height >= top) continue;
            var pts = new Vector2[level.Planform.Length];
            // Places planform x along starboard and y along nose, so the hull's orientation is
            // applied here rather than stored in the planform.
            for (int i = 0; i < pts.Length; i++) pts[i] = starboard * level.Planform[i].X + nose * level.Planform[i].Y;
            // The slide starts confined to [0, ∞); each axis can only raise tIn or lower tOut,
            // leaving the slides for which the shapes overlap on every axis tested so far.
            float tIn = 0f, tOut = float.PositiveInfinity;
            bool miss = false;
            // Axes 0 and 1 are the box's own normals, the rest the level's edge normals rotated
            // like the points; two convex shapes overlap only if their projections overlap on all
            // of these.
            for (int a = 0; a < level.Normals.Length + 2 && !miss; a++)
            {
                var n = a == 0 ? Vector2.UnitX : a == 1 ? Vector2.UnitY
                    : starboard * level.Normals[a - 2].X + nose * level.Normals[a - 2].Y;
                // Zero normals, stored for zero-length planform edges, give no axis.
                if (n.LengthSquared() < 1e-12f) continue;
                float lo = float.PositiveInfinity, hi = float.NegativeInfinity;
                foreach (var q in pts) { float d = Vector2.Dot(n, q); lo = MathF.Min(lo, d); hi = MathF.Max(hi, d); }
                // box is the footprint's half-width projected on n; k is how far the level's
                // projection moves per unit of slide.
                float box = MathF.Abs(n.X) * half.X + MathF.Abs(n.Y) * half.Y, k = Vector2.Dot(n, dir);
                // Overlap on this axis while lo + k·t <= box and hi + k·t >= -box.
                Clip(box - lo, k, ref tIn, ref tOut, ref miss);
                // Example: a unit square at the origin, box half (2,2), slide along x: lo = -1, hi
                // = 1, box = 2, k = 1, so tOut = 3 and tIn stays 0; after sliding 3 the square
                // just touches x = 2.
                Clip(hi + box, -k, ref tIn, ref tOut, ref miss);
            }
            // An empty interval means no collision at any non-negative slide. An infinite tOut
            // arises only when no axis moves with the slide, as with a zero dir, and is ignored.
            if (!miss && tIn <= tOut && float.IsFinite(tOut)) need = MathF.Max(need, tOut);
        }
        return need;
    }

    /// <summary>
    /// Intersects [tIn, tOut] with d·t &lt;= h: positive d caps t at h/d, negative d raises the
    /// lower bound to h/d because dividing by a negative flips the inequality.
    /// </summary>
    static void Clip(float h, float d, ref float tIn, ref float tOut, ref bool miss)
    {
        // With d near zero the constraint does not depend on t: it holds for every slide if h >= 0
        // and for none if h < 0, separating the level on this axis.
        if (MathF.Abs(d) < 1e-7f)
        {
            if (h < 0f) miss = true;
            return;
        }
        if (d > 0f) tOut = MathF.Min(tOut, h / d);
        else tIn = MathF.Max(tIn, h / d);
    }

    /// <summary>
    /// Z of (a − o) × (b − o): positive when o, a, b turn counter-clockwise, zero when collinear.
    /// </summary>
    static float Cross(Vector2 o, Vector2 a, Vector2 b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

    /// <summary>
    /// Slices each triangle soup (every three vertices one triangle) into the slabs between
    /// consecutive cuts above the belly height, the last slab open upward. Each slab's points are
    /// flattened to (x, -z), wrapped in a convex hull and simplified under the tolerance.
    /// </summary>
    public static Level[] FromTriangles(IReadOnlyList<Vector3[]> pieces, float bellyY, float[] cuts, float tolerance = 0.05f)
    {
        var levels = new List<Level>();
        var pts = new List<Vector2>();
        for (int c = 0; c < cuts.Length; c++)
        {
            float lo = bellyY + cuts[c];
            // Bounds are absolute heights; the final cut's slab has no upper bound, so everything
            // above it falls in the top level.
            float hi = c + 1 < cuts.Length ? bellyY + cuts[c + 1] : float.PositiveInfinity;
            foreach (var tris in pieces)
            {
                pts.Clear();
                // Vertices are taken in triples; one or two leftover vertices are ignored.
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        var a = tris[i + j]; var b = tris[i + (j + 1) % 3];
                        // Each vertex is tested once as an edge start; lower bound inclusive,
                        // upper exclusive.
                        if (a.Y >= lo && a.Y < hi) pts.Add(new(a.X, -a.Z));
                        foreach (float y in new[] { lo, hi })
                        {
                            // A strict sign change means the edge crosses the plane; an endpoint
                            // exactly on it adds nothing. With hi infinite both factors are
                            // negative infinity, so the open top adds no crossings.
                            if ((a.Y - y) * (b.Y - y) < 0f)
                            {
                                // Crossing points let a slab keep an outline even when no vertex
                                // lies inside it.
                                var p = Vector3.Lerp(a, b, (y - a.Y) / (b.Y - a.Y));
                                pts.Add(new(p.X, -p.Z));
                            }
                        }
                    }
                }
                if (pts.Count >= 3)
                {
                    var hull = Simplify(Hull(pts), tolerance);
                    // The stored height is the cut offset, which Slide adds back onto the belly.
                    // Levels come out cut by cut, one per piece whose hull keeps at least three
                    // corners.
                    if (hull.Count >= 3) levels.Add(new Level(cuts[c], hull.ToArray()));
                }
            }
        }
        return levels.ToArray();
    }

    /// <summary>
    /// Monotone chain: points sorted by x then y are swept forward for the lower chain and backward
    /// for the upper, giving counter-clockwise order.
    /// </summary>
    static List<Vector2> Hull(List<Vector2> input)
    {
        var pts = new List<Vector2>(input);
        pts.Sort((a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
        var hull = new List<Vector2>();
        for (int pass = 0; pass < 2; pass++)
        {
            // start stops the upper pass from popping points of the lower chain.
            int start = hull.Count;
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[pass == 0 ? i : pts.Count - 1 - i];
                while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 1e-9f) hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
            // Each chain's last point begins the next chain, so it is removed; identical input
            // points leave fewer than three vertices, which FromTriangles rejects.
            hull.RemoveAt(hull.Count - 1);
        }
        return hull;
    }

    /// <summary>Repeatedly replaces the edge whose neighbours' extensions meet lowest above it
    /// (within the tolerance) by that meeting point, down to four corners.</summary>
    static List<Vector2> Simplify(List<Vector2> P, float tol)
    {
        while (P.Count > 4)
        {
            int best = -1;
            // Starting at the tolerance admits only joins that push the outline out by at most
            // tol, and the smallest push wins.
            float bestRise = tol;
            Vector2 bestAt = default;
            int n = P.Count;
            for (int i = 0; i < n; i++)
            {
                // The neighbours' edges prev→a and next→b are extended to meet; that point
                // replaces a and b, removing one vertex.
                var prev = P[(i - 1 + n) % n]; var a = P[i]; var b = P[(i + 1) % n]; var next = P[(i + 2) % n];
                var da = a - prev; var db = b - next;
                float den = da.X * db.Y - da.Y * db.X;
                if (MathF.Abs(den) < 1e-9f) continue;
                // Solves prev + da·t = next + db·s by Cramer's rule; den near zero means parallel
                // edges that never meet.
                float t = ((next.X - prev.X) * db.Y - (next.Y - prev.Y) * db.X) / den;
                var meet = prev + da * t;
                var edge = b - a;
                // Signed distance of meet beyond edge a→b, positive outside a counter-clockwise
                // outline; e.g. prev (0,0), a (2,0), b (3,1), next (3,3): t = 1.5, meet (3,0),
                // rise ≈ 0.71, too far for the default 0.05.
                float rise = ((meet.X - a.X) * edge.Y - (meet.Y - a.Y) * edge.X) / edge.Length();
                // Also skipped: meets inside the outline, and meets lying behind a or b along
                // their own edges.
                if (rise < -1e-6f || rise > bestRise || Vector2.Dot(meet - a, a - prev) < 0f || Vector2.Dot(meet - b, b - next) < 0f) continue;
                best = i; bestRise = rise; bestAt = meet;
            }
            if (best < 0) break;
            P[best] = bestAt;
            // When b is index 0 its removal shifts a down one place, after a was already updated.
            P.RemoveAt((best + 1) % n);
        }
        return P;
    }

    /// <summary>One level of the hierarchy: its height and its convex planform, with the
    /// outward edge normals and offsets precomputed.</summary>
    public sealed class Level
    {
        public readonly float Height;
        public readonly Vector2[] Planform;       // counter-clockwise hull
        internal readonly Vector2[] Normals;      // outward
        /// <summary>
        /// Each offset is the normal dotted with its edge's start point.
        /// </summary>
        internal readonly float[] Offsets;

        public Level(float height, Vector2[] planform)
        {
            Height = height; Planform = planform;
            int n = planform.Length; float area = 0f;
            // Shoelace sum, twice the signed area; positive for counter-clockwise order.
            for (int i = 0; i < n; i++) { var a = planform[i]; var b = planform[(i + 1) % n]; area += a.X * b.Y - a.Y * b.X; }
            // Lets a clockwise planform still get outward normals; zero area counts as
            // counter-clockwise.
            float sign = area >= 0 ? 1f : -1f;
            Normals = new Vector2[n]; Offsets = new float[n];
            for (int i = 0; i < n; i++)
            {
                var a = planform[i]; var e = planform[(i + 1) % n] - a;
                // (e.Y, −e.X) points outward for counter-clockwise order; e.g. square
                // (−1,−1),(1,−1),(1,1),(−1,1) gives normal (0,−1), offset 1 for its first edge.
                // Zero-length edges get a zero normal.
                var nrm = e.LengthSquared() > 1e-12f ? Vector2.Normalize(new(e.Y, -e.X)) * sign : Vector2.Zero;
                Normals[i] = nrm; Offsets[i] = Vector2.Dot(nrm, a);
            }
        }
    }
}
