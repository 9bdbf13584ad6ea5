/*
 * Builds a planet's hover card from its system body and its catalogue definition. Only planets and
 * gas giants qualify, and definition values win over the body's own values when a PlanetId
 * resolves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;

namespace ManKind.Client;

/// <summary>The public facts a planet hover card shows: catalogue data only, never surveyed deposits.</summary>
public sealed class PlanetOverview
{
    public string Name { get; init; }
    public string PlanetId { get; init; }
    public string SystemName { get; init; }
    public SystemRegion Region { get; init; }
    public int TechLevel { get; init; }
    public bool IsGasGiant { get; init; }
    public bool Colonizable { get; init; }
    public Biome? Biome { get; init; }
    public double RadiusMeters { get; init; }
    public double? SurfaceAreaKm2 { get; init; }
    public double? FeatureAreaFraction { get; init; }
    public int Hills { get; init; }
    public int Craters { get; init; }
    public bool SkimmerAvailable { get; init; }
    public bool HasResourceProfile { get; init; }
    public IReadOnlyList<PlanetResourceExpectation> ExpectedResources { get; init; } = [];

    /// <summary>Null for bodies that are no planet (stars, stations, gates, anchors).</summary>
    public static PlanetOverview Create(StarSystemDef system, SystemBody body)
    {
        // Every other body kind, and a null body, gives no card.
        if (body is null || body.Kind is not (BodyKind.Planet or BodyKind.GasGiant)) return null;
        // A body without a PlanetId, or one that Worlds does not know, falls back to the body's
        // own name and radius.
        PlanetDefinition def = body.PlanetId is { } id ? Worlds.ById(id) : null;
        double radius = def?.Radius ?? body.Radius;
        var features = def?.SurfaceFeatures;
        // Area is 4πr² in m², divided by 1e6 to give km²: r = 6,371,000 gives about 5.1e8 km². The
        // feature fraction appears only when there is at least one hill or crater. Resources of
        // richness None are dropped; the rest are sorted richest first, with ties ordered by key.
        return new PlanetOverview
        {
            Name = def?.DisplayName ?? body.Name,
            PlanetId = body.PlanetId,
            SystemName = system.Name,
            Region = system.Region,
            TechLevel = system.TechLevel,
            IsGasGiant = body.Kind == BodyKind.GasGiant,
            Colonizable = body.Landable && def is not null,
            Biome = def?.Biome,
            RadiusMeters = radius,
            SurfaceAreaKm2 = radius > 0 ? 4 * Math.PI * radius * radius / 1e6 : null,
            FeatureAreaFraction = features is { Hills: > 0 } or { Craters: > 0 } ? features.AreaFraction : null,
            Hills = features?.Hills ?? 0,
            Craters = features?.Craters ?? 0,
            SkimmerAvailable = system.HasStation && system.SkimmerGiant is not null,
            HasResourceProfile = def is not null,
            ExpectedResources = def is null ? [] : def.Resources
                .Where(r => r.Value != Richness.None)
                .OrderByDescending(r => r.Value).ThenBy(r => r.Key)
                .Select(r => new PlanetResourceExpectation(r.Key, r.Value)).ToList()
        };
    }
}
