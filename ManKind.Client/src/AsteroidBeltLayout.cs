/*
 * Generates positions, sizes, orientations, mesh variants and shades for a star system's asteroid
 * belt, in layout coordinates divided by 1000. Create first checks that the system qualifies. It
 * then fits a ring around the star inside the layout bounds. Finally it draws random candidates
 * and keeps each one only if it clears every body and every accepted rock. Accepted rocks are
 * indexed in square X–Z grid cells so that the rock check only examines nearby cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ManKind.Sim.Numerics;
using ManKind.Sim.Space;
using ManKind.Sim.Systems;

namespace ManKind.Client;

/// <summary>
/// Scale holds per-axis sizes applied to a mesh within the unit sphere; Variant selects one of
/// three meshes; Shade is drawn from 0.25 up to 0.9.
/// </summary>
public readonly record struct AsteroidRock(
    Vec3d Position,
    Vec3d Scale,
    Vec3d Rotation,
    int Variant,
    float Shade);

public static class AsteroidBeltLayout
{
    public const double InnerRadiusKm = 30.0;
    public const double OuterRadiusKm = 55.0;
    public const double BodyClearanceKm = 1.0;
    public const double RockClearanceKm = 0.05;
    public const double SmallestScaleKm = 0.12;
    public const double LargestScaleKm = 0.9;
    /// <summary>
    /// Largest bounding radius is 0.9 * √3 ≈ 1.56, so two touching rocks plus clearance are at most
    /// 3.17 apart, which is under one cell; any conflicting rock therefore lies in a neighbouring
    /// cell.
    /// </summary>
    private const double GridSizeKm = 3.2;

    public static double BoundingRadius(AsteroidRock rock) => rock.Scale.Length;

    public static IReadOnlyList<AsteroidRock> Create(StarSystemDef system)
    {
        // Only deep-space systems with a star get a belt; all others get an empty list.
        if (system.Zone != GalaxyZone.DeepSpace || !system.Bodies.Any(b => b.Kind == BodyKind.Star))
            return Array.Empty<AsteroidRock>();
        SpaceLayout layout = SpaceLayout.Of(system);
        SpaceBody star = layout.Bodies.First(b => b.Body.Kind == BodyKind.Star);
        Vec3d centre = star.Centre / 1000.0;

        // The inner edge stays at least 12 beyond the star's surface; a star radius of 25000 gives
        // max(30, 37) = 37.
        double inner = Math.Max(InnerRadiusKm, star.Radius / 1000.0 + 12.0);
        // Half-side of the layout bounds minus the star's larger X or Z offset.
        double innerLimit = layout.BoundsHalfSide / 1000.0
                            - Math.Max(Math.Abs(centre.X), Math.Abs(centre.Z));
        // Leaves room inside that limit for the largest rock's bounding radius plus 1.
        double outer = Math.Min(OuterRadiusKm,
                                innerLimit - LargestScaleKm * Math.Sqrt(3.0) - 1.0);
        // A star that is too large or too near the bounds leaves no ring, and the system gets no
        // rocks.
        if (outer <= inner) return Array.Empty<AsteroidRock>();

        var rng = DetRandom.Derive(0UL, system.Id + ":asteroid-belt");
        // Aims for 900 to 1200 rocks but stops after 80 tries per target rock, so crowded systems
        // can end up with fewer.
        int target = 900 + rng.NextInt(301);
        var rocks = new List<AsteroidRock>(target);
        var grid = new Dictionary<(int, int), List<AsteroidRock>>();
        for (int attempt = 0; rocks.Count < target && attempt < target * 80; attempt += 1)
        {
            double angle = rng.Range(-Math.PI, Math.PI);
            // Square root of a uniform draw over squared radii spreads rocks evenly by area
            // instead of bunching them at the inner edge.
            double radius = Math.Sqrt(rng.Range(inner * inner, outer * outer));
            double lump = rng.NextDouble();
            // Squaring biases sizes toward small rocks; lump runs from 0.16 to 0.90, and a draw of
            // 0.5 gives 0.345.
            lump = 0.16 + 0.74 * lump * lump;
            Vec3d scale = new(
                lump * rng.Range(0.75, 1.0),
                lump * rng.Range(0.75, 1.0),
                lump * rng.Range(0.75, 1.0));
            Vec3d position = new(
                centre.X + radius * DetMath.Cos(angle),
                Math.Min(0.0, centre.Y) + rng.Range(-2.8, -1.6),
                centre.Z + radius * DetMath.Sin(angle));
            var candidate = new AsteroidRock(
                position,
                scale,
                new Vec3d(
                    rng.Range(-Math.PI, Math.PI),
                    rng.Range(-Math.PI, Math.PI),
                    rng.Range(-Math.PI, Math.PI)),
                rng.NextInt(3),
                (float)rng.Range(0.25, LargestScaleKm));
            double r = BoundingRadius(candidate);
            if (ClearOfBodies(layout, candidate.Position, r) && ClearOfRocks(grid, candidate.Position, r))
            {
                rocks.Add(candidate);
                (int, int) cell = Cell(position);
                if (!grid.TryGetValue(cell, out var bucket))
                    grid.Add(cell, bucket = new List<AsteroidRock>());
                bucket.Add(candidate);
            }
        }
        return rocks.AsReadOnly();
    }

    private static (int, int) Cell(Vec3d p)
        => ((int)Math.Floor(p.X / GridSizeKm), (int)Math.Floor(p.Z / GridSizeKm));

    private static bool ClearOfRocks(
        Dictionary<(int, int), List<AsteroidRock>> grid, Vec3d position, double radius)
    {
        (int i, int j) = Cell(position);
        // Scans the 3×3 block of cells around the candidate; the cell size guarantees that any
        // conflicting rock is in it.
        for (int x = i - 1; x <= i + 1; x += 1)
            for (int z = j - 1; z <= j + 1; z += 1)
                if (grid.TryGetValue((x, z), out var bucket))
                    foreach (AsteroidRock other in bucket)
                    {
                        double required = radius + BoundingRadius(other) + RockClearanceKm;
                        if ((position - other.Position).LengthSquared
                            < required * required)
                            return false;
                    }
        return true;
    }

    private static bool ClearOfBodies(SpaceLayout layout, Vec3d position, double radius)
    {
        foreach (SpaceBody body in layout.Bodies)
        {
            // Belt bodies impose no clearance.
            if (body.Body.Kind == BodyKind.AsteroidBelt) continue;
            double minimum = body.AllowanceRadius / 1000.0 + BodyClearanceKm;
            // Gas giants keep rocks at least 16 from their centre, and ringworlds add 6 to their
            // allowance.
            if (body.Body.Kind == BodyKind.GasGiant)
                minimum = Math.Max(minimum, 16.0);
            else if (body.Body.Kind == BodyKind.Ringworld)
                minimum += 6.0;
            minimum += radius;
            // Only X–Z distance counts, so each body excludes a vertical cylinder rather than a
            // sphere.
            double dx = position.X - body.Centre.X / 1000.0;
            double dz = position.Z - body.Centre.Z / 1000.0;
            if (dx * dx + dz * dz < minimum * minimum) return false;
        }
        return true;
    }
}
