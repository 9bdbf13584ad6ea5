using System;
using ManKind.Sim.Numerics;

namespace ManKind.Sim.Grid;

/// <summary>
/// Six cube faces, each divided into an <c>n×n</c> grid by equal-angle gnomonic projection.
/// </summary>
public sealed class PlanetGrid
{
    /// <summary>Cells per face edge.</summary>
    public int N { get; }

    /// <summary>Sphere radius in metres.</summary>
    public double Radius { get; }

    /// <summary>Arc length of one cell edge in metres.</summary>
    public double CellSize => Radius * (Math.PI / 2) / N;

    /// <summary>Central angle of one cell edge in radians.</summary>
    public double CellAngle => (Math.PI / 2) / N;

    public int CellCount => 6 * N * N;

    private readonly double[] _centerTan;   // tan of the angle at each cell centre, length N+2
    private readonly double[] _edgeTan;     // tan of the angle at each cell corner, length N+1

    public PlanetGrid(double radius, int cellsPerFaceEdge)
    {
        if (cellsPerFaceEdge < 2) throw new ArgumentOutOfRangeException(nameof(cellsPerFaceEdge));
        if (radius <= 0) throw new ArgumentOutOfRangeException(nameof(radius));

        Radius = radius;
        N = cellsPerFaceEdge;

        // Covers k = -1..N at index k + 1, so Direction can place the virtual cell one step past
        // each face edge.
        _centerTan = new double[N + 2];
        for (int k = -1; k <= N; k++)
            _centerTan[k + 1] = DetMath.Tan(CenterAngle(k));

        _edgeTan = new double[N + 1];
        for (int k = 0; k <= N; k++)
            _edgeTan[k] = DetMath.Tan((-1.0 + 2.0 * k / N) * (Math.PI / 4));
        // Exact boundaries: tan(π/4) rounds to 0.99999999999999989, which would otherwise
        // leave a sliver of the face unowned by any cell.
        _edgeTan[0] = -1;
        _edgeTan[N] = 1;

        // Must follow the _edgeTan setup, since CellOf below searches it. Layout is face, then
        // direction, then position k along the crossed edge, giving 24N entries.
        _edgeNeighbors = new CellId[24 * N];
        for (int face = 0; face < 6; face++)
        {
            for (int d = 0; d < 4; d++)
            {
                for (int k = 0; k < N; k++)
                {
                    var dir = (GridDir)d;
                    int i, j;
                    switch (dir)
                    {
                        // Centre of the virtual cell just past the edge; CellOf maps it onto the
                        // adjacent face.
                        case GridDir.PlusI: i = N;    j = k;  break;
                        case GridDir.MinusI: i = -1;   j = k;  break;
                        case GridDir.PlusJ:  i = k;    j = N;  break;
                        default:             i = k;    j = -1; break;
                    }
                    _edgeNeighbors[((face * 4) + d) * N + k] =
                        CellOf(Direction((CubeFace)face, i, j));
                }
            }
        }
    }

    /// <summary>Pick the <c>n</c> whose cell edge length is closest to the requested one.</summary>
    public static PlanetGrid ForCellSize(double radius, double targetCellSize)
    {
        // Quarter great circle over the target: radius 6371000 and target 1000 give about 10007.5,
        // so n = 10008. Clamped to the constructor's minimum of 2.
        int n = (int)Math.Round(radius * (Math.PI / 2) / targetCellSize);
        return new PlanetGrid(radius, Math.Max(2, n));
    }

    private double CenterAngle(int k) => (-1.0 + (k + 0.5) * 2.0 / N) * (Math.PI / 4);

    public Vec3d CellCenter(CellId c) => Direction(c.Face, c.I, c.J);

    private Vec3d Direction(CubeFace face, int i, int j)
    {
        var f = FaceBasis.Of(face);
        return (f.Normal + f.U * _centerTan[i + 1] + f.V * _centerTan[j + 1]).Normalized();
    }

    /// <summary>
    /// Direction of the plane corner <c>(i,j)</c>, i.e. the nodes of the full <c>(N+1)²</c>
    /// lattice.
    /// </summary>
    public Vec3d CornerDirection(CubeFace face, int i, int j) =>
        DirectionFromPlane(face, _edgeTan[i], _edgeTan[j]);

    /// <summary>
    /// The distinct cells (up to four) meeting at a lattice corner, found by sampling a quarter
    /// cell angle off the corner in each diagonal direction of the tangent frame.
    /// </summary>
    public int CellsAroundCorner(CubeFace face, int i, int j, Span<CellId> result)
    {
        var dir = CornerDirection(face, i, j);
        var (right, forward) = TangentFrame(dir);
        // A quarter cell keeps each sample inside a cell touching the corner. Only three cells
        // meet at a cube corner, hence the dedupe.
        double d = CellAngle * 0.25;
        int count = 0;
        for (int k = 0; k < 4; k++)
        {
            double si = (k & 1) == 0 ? d : -d;
            double sj = (k & 2) == 0 ? d : -d;
            // The sample is not renormalised. ToPlane divides by the normal component, so scale
            // does not change the cell.
            var o = CellOf(dir + right * si + forward * sj);
            bool seen = false;
            for (int t = 0; t < count; t++) if (result[t] == o) { seen = true; break; }
            if (!seen) result[count++] = o;
        }
        return count;
    }

    public static Vec3d DirectionFromPlane(CubeFace face, double x, double y)
    {
        var f = FaceBasis.Of(face);
        return (f.Normal + f.U * x + f.V * y).Normalized();
    }

    /// <summary>Inverse of <see cref="DirectionFromPlane"/>; exact for unit input.</summary>
    public static (CubeFace Face, double X, double Y) ToPlane(Vec3d dir)
    {
        var face = FaceBasis.FaceOf(dir);
        var f = FaceBasis.Of(face);
        // Positive, since FaceOf picks the largest component with matching sign; hence |x| and |y|
        // are at most 1.
        double a = dir.Dot(f.Normal);
        return (face, dir.Dot(f.U) / a, dir.Dot(f.V) / a);
    }

    /// <summary>Locate the cell containing a unit direction.</summary>
    public CellId CellOf(Vec3d dir)
    {
        var (face, x, y) = ToPlane(dir);
        return new CellId(face, IndexOf(x), IndexOf(y));
    }

    private int IndexOf(double t)
    {
        // Largest k in [0, N-1] with _edgeTan[k] <= t. The range is clamped so that a
        // coordinate on the far edge of the face still maps to the last cell.
        int lo = 0, hi = N - 1;
        while (lo < hi)
        {
            // Upper midpoint, so lo = mid always makes progress.
            int mid = (lo + hi + 1) >> 1;
            if (_edgeTan[mid] <= t) lo = mid; else hi = mid - 1;
        }
        return lo;
    }

    /// <summary>
    /// Edge-adjacent neighbour. Steps that run off a face continue onto the neighbouring
    /// face through a table built by locating, with <see cref="CellOf"/>, the centre of the
    /// virtual cell one step beyond the edge.
    /// </summary>
    public CellId Neighbor(CellId c, GridDir dir)
    {
        switch (dir)
        {
            case GridDir.PlusI:  if (c.I + 1 < N) return c with { I = c.I + 1 }; break;
            case GridDir.MinusI: if (c.I > 0)     return c with { I = c.I - 1 }; break;
            case GridDir.PlusJ:  if (c.J + 1 < N) return c with { J = c.J + 1 }; break;
            case GridDir.MinusJ: if (c.J > 0)     return c with { J = c.J - 1 }; break;
        }
        int k = dir <= GridDir.MinusI ? c.J : c.I;
        return _edgeNeighbors[((int)c.Face * 4 + (int)dir) * N + k];
    }

    /// <summary>
    /// result needs room for four entries, indexed by GridDir.
    /// </summary>
    public void Neighbors(CellId c, Span<CellId> result)
    {
        result[(int)GridDir.PlusI]  = Neighbor(c, GridDir.PlusI);
        result[(int)GridDir.MinusI] = Neighbor(c, GridDir.MinusI);
        result[(int)GridDir.PlusJ]  = Neighbor(c, GridDir.PlusJ);
        result[(int)GridDir.MinusJ] = Neighbor(c, GridDir.MinusJ);
    }

    /// <summary>Great-circle distance between two cell centres, in metres.</summary>
    public double Distance(CellId a, CellId b) =>
        Radius * Vec3d.AngleBetweenUnit(CellCenter(a), CellCenter(b));

    /// <summary>
    /// Orthonormal east/north axes in the tangent plane at <paramref name="up"/>.
    /// East is the projection of the face's U axis onto the tangent plane; north
    /// completes the frame as <c>up × east</c>.
    /// </summary>
    public static (Vec3d East, Vec3d North) TangentFrame(Vec3d up)
    {
        var f = FaceBasis.Of(FaceBasis.FaceOf(up));
        // up must be unit for this projection. U is never parallel to up, because up has a
        // positive normal component.
        var east = (f.U - up * f.U.Dot(up)).Normalized();
        return (east, up.Cross(east));
    }

    private readonly CellId[] _edgeNeighbors;
}
