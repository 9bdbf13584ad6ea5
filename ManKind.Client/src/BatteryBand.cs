using System.Collections.Generic;
using Godot;
using ManKind.Sim.Combat;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;

namespace ManKind.Client;

/// <summary>
/// The lasercom battery's reach drawn on the ground: thin amber rings at the weapon's minimum and maximum
/// range, and between them, in red, the cells no radar covers. The band is rebuilt only when the battery or
/// the radar changes, never per frame.
/// </summary>
public partial class BatteryBand : MeshInstance3D
{
    private readonly ImmediateMesh _mesh = new();
    private PlanetSurface _surface;
    private const int Segments = 120;
    private const double StepMeters = 10;
    private static readonly Color RingColor = new(1.0f, 0.62f, 0.25f, 0.85f);
    private static readonly Color Unseen = new(0.85f, 0.15f, 0.10f, 0.30f);
    private Vec3d? _centre;
    private int _radarKey;

    /// <summary>The cells of the weapon's band that no radar covers.</summary>
    public int UnseenCells { get; private set; }

    public void Initialize(PlanetSurface surface)
    {
        _surface = surface;
        Name = "BatteryBand";
        Mesh = _mesh;
        CastShadow = ShadowCastingSetting.Off;
        MaterialOverride = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            VertexColorUseAsAlbedo = true,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        Visible = false;
    }

    /// <param name="radar">The radar stations, each as its position and its reach.</param>
    public void Show(Vec3d? anchor, IReadOnlyList<(Vec3d Position, double Meters)> radar)
    {
        if (anchor is not { } centre)
        {
            Visible = false;
            // Clearing the centre forces a full rebuild the next time an anchor is given, even at
            // the same place.
            _centre = null;
            return;
        }

        // The count seeds the hash so that order and length both feed the key; each station's
        // position and reach are folded in turn.
        var key = radar.Count;
        foreach (var (p, m) in radar) key = System.HashCode.Combine(key, p.X, p.Y, p.Z, m);
        Visible = true;
        // Redraw is skipped only when both the battery position and the radar hash match the last
        // build; a hash collision between two different radar sets would keep the old band.
        if (_centre == centre && key == _radarKey) return;
        _centre = centre;
        _radarKey = key;

        var radius = _surface.Grid.Radius;
        var range = StructureCatalog.Get(StructureKind.FieldBattery).Weapon.MaxMeters;

        // Only the radar whose circle can reach into the weapon's range, measured from the battery.
        var anywhere = new List<(Vec3d, double)>();
        foreach (var (p, m) in radar)
        {
            // The positions are unit vectors, so the chord length times the planet radius gives
            // the distance in meters, close to the arc for short reaches.
            var arc = (p - centre).Length * radius;
            // A station farther than the weapon's range plus its own reach cannot touch the band,
            // so it is dropped before the per-cell test.
            if (arc <= range + m) anywhere.Add((p, m));
        }

        Build(centre, anywhere);
    }

    /// <summary>Whether any of that radar can see a point.</summary>
    private bool Seen(Vec3d at, IReadOnlyList<(Vec3d Position, double Meters)> radar)
    {
        var radius = _surface.Grid.Radius;
        foreach (var (p, m) in radar)
            if ((p - at).Length * radius <= m) return true;
        return false;
    }

    /// <summary>A point on the sphere, the given meters from the centre in the given direction.</summary>
    private Vec3d At(Vec3d centre, double angle, double meters) =>
        Sphere.OffsetChord(centre, angle, meters, _surface.Grid.Radius);

    /// <summary>
    /// Points are lifted 0.8 units above the terrain so the band is not hidden inside the ground.
    /// </summary>
    private Vector3 Ground(Vec3d p) => Conv.ToGd(p).Normalized() * (_surface.Radius + _surface.GroundHeight(p) + 0.8f);

    private void Build(Vec3d centre, IReadOnlyList<(Vec3d Position, double Meters)> radar)
    {
        // The band, cell by cell: ground between the weapon's minimum and maximum range. A cell the radar
        // covers needs no mark; a cell it doesn't is where a strike lands unseen, and that one is red.
        var weapon = StructureCatalog.Get(StructureKind.FieldBattery).Weapon;
        _mesh.ClearSurfaces();
        _mesh.SurfaceBegin(Mesh.PrimitiveType.Triangles);
        UnseenCells = 0;
        // Rows step outward 10 meters at a time; the count rounds up so a partial last row still
        // covers the outer edge, e.g. a 25 meter span gives 3 rows.
        for (int row = 0, rows = (int)System.Math.Ceiling((weapon.MaxMeters - weapon.MinMeters) / StepMeters); row < rows; row++)
        {
            var rStart = weapon.MinMeters + row * StepMeters;
            // The last row is clipped to the maximum range rather than running a full step past
            // it.
            var rEnd = System.Math.Min(weapon.MaxMeters, rStart + StepMeters);
            var mid = (rStart + rEnd) / 2;
            for (int i = 0; i < Segments; i++)
            {
                var a = i * System.Math.PI * 2 / Segments;
                var b = (i + 1) * System.Math.PI * 2 / Segments;
                // Each cell is judged by its centre alone, so a cell partly covered by radar can
                // still be drawn red.
                var at = At(centre, (a + b) / 2, mid);
                if (Seen(at, radar)) continue;
                UnseenCells++;
                Quad(Ground(At(centre, a, rStart)), Ground(At(centre, a, rEnd)), Ground(At(centre, b, rEnd)), Ground(At(centre, b, rStart)), Unseen);
            }
        }

        // The two edges — the reach, and the rangefinder's minimum — as thin amber rings on the ground.
        foreach (var m in new[] { weapon.MinMeters, weapon.MaxMeters })
            for (int i = 0; i < Segments; i++)
            {
                var a = i * System.Math.PI * 2 / Segments;
                var b = (i + 1) * System.Math.PI * 2 / Segments;
                const double Width = 0.6;
                Quad(Ground(At(centre, a, m - Width)), Ground(At(centre, a, m + Width)),
                    Ground(At(centre, b, m + Width)), Ground(At(centre, b, m - Width)), RingColor);
            }
        _mesh.SurfaceEnd();
    }

    private void Quad(Vector3 o, Vector3 p, Vector3 q, Vector3 r, Color color)
    {
        // Two triangles, o-p-q and o-q-r, split each quad along its o-q diagonal; culling is off,
        // so winding does not matter.
        foreach (var v in new[] { o, p, q, o, q, r })
        {
            _mesh.SurfaceSetColor(color);
            _mesh.SurfaceAddVertex(v);
        }
    }
}
