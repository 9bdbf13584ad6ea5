using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ManKind.Net;
using ManKind.Sim;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Terrain;
using Godot;

namespace ManKind.Client;

/// <summary>
/// The mesh-side wrapper around <see cref="PlanetTerrain"/>: corner heights + blended vertex
/// colors precomputed at load, plus per-call overlay colors and positions. Point sampling goes
/// through the terrain's cells, so mesh vertices and queries agree.
/// </summary>
public sealed partial class PlanetSurface {
	public PlanetTerrain Terrain { get; }
	public PlanetGrid Grid => Terrain.Grid;
	public int N => Grid.N;              // cells per face edge
	public float Radius => (float)Grid.Radius;

	public static readonly Color OceanColor = new(0.08f, 0.28f, 0.52f, 0.78f);

	/// <summary>Per-ore-type color for overlays and the resource points (semantics, not theme colors).</summary>
	public static Color ResourceColor(ResourceType r) => r switch {
		ResourceType.Soil => new Color(0.55f, 0.35f, 0.18f), ResourceType.Iron => new Color(0.75f, 0.75f, 0.78f),
		ResourceType.Water => new Color(0.2f, 0.55f, 1f), ResourceType.Food => new Color(0.4f, 0.95f, 0.3f),
		ResourceType.Uranium => new Color(0.85f, 0.4f, 0.3f), ResourceType.Copper => new Color(1f, 0.6f, 0.2f),
		ResourceType.Oil => new Color(0.15f, 0.1f, 0.1f), ResourceType.Gold => new Color(0.9f, 0.9f, 0.3f),
		ResourceType.Titanium => new Color(0.7f, 0.85f, 1f), ResourceType.Iridium => new Color(0.85f, 0.55f, 1f),
		ResourceType.Runnel => new Color(0.45f, 1f, 0.25f), ResourceType.Hydrogen => new Color(0.6f, 0.9f, 1f),
		ResourceType.Gas => new Color(0.3f, 1f, 0.8f), ResourceType.Silver => new Color(1f, 0.72f, 0.05f),
		ResourceType.Polymer => new Color(1f, 0.2f, 0.55f), ResourceType.Rock => new Color(0.78f, 0.74f, 0.66f),
		ResourceType.Concrete => new Color(0.65f, 0.45f, 0.95f),
		_ => Colors.White
	};
	public ResourceType? Overlay { get; private set; }
	public bool MiningOverlay { get; private set; }
	public void SetMiningOverlay(bool active) => MiningOverlay = active;
	public bool SurveyOverlay { get; private set; }
	public void SetSurveyOverlay(bool active) => SurveyOverlay = active;

	/// <summary>
	/// Survey cache: per-cell resource knowledge for this planet. Drives the mining overlay and
	/// the surveyed test. Null until set.
	/// </summary>
	public KnownResourceMap? ResourceKnowledge { get; set; }

	/// <summary>
	/// What the surface shows of resources: the cache revision; falls back to the radar revision
	/// while there is no cache.
	/// </summary>
	public long ResourceRevision => ResourceKnowledge?.Revision ?? RadarRevision;

	/// <summary>Surveyed test: from the cache if present, else whether the cell lies within radar.</summary>
	public bool IsSurveyed(CellId cell) => ResourceKnowledge?.Contains(cell) ?? InRadar(Grid.CellCenter(cell));
	public bool IsSurveyed(IReadOnlyList<CellId> cells) => ResourceKnowledge?.IsSurveyed(cells) ?? cells.All(IsSurveyed);

	/// <summary>The mining yield for surveyed cells from cache/truth, nothing otherwise.</summary>
	public IReadOnlyList<MiningFootprint.Yield> Survey(IReadOnlyList<CellId> cells, Sim.Simulation.StructureKind kind) =>
		IsSurveyed(cells)
			? ResourceKnowledge?.Survey(cells, kind)
				?? MiningFootprint.Survey(Terrain, cells, kind)
			: Array.Empty<MiningFootprint.Yield>();

	/// <summary>Structure sensor contacts (dir + footprint radius).</summary>
	public IReadOnlyList<(Vec3d Dir, double FootprintRadius)>? Radar { get; private set; }

	/// <summary>Bumps on every radar change, to refresh overlays that gate on it.</summary>
	public int RadarRevision { get; private set; }

	public void SetRadar(IReadOnlyList<(Vec3d Dir, double FootprintRadius)>? radar) {
		// Bump the revision only when the set really changed (endpoint + footprint, count
		// included), including the first frame.
		var changed = Radar == null != (radar == null)
			|| Radar?.Count != radar?.Count;
		// Element-wise comparison runs only when both lists exist and have equal length. This is
		// what makes the Radar! dereference below hold.
		if (!changed && radar != null)
			for (var i = 0; i < radar.Count && !changed; i++)
				changed = Radar![i] != radar[i];
		Radar = radar;
		if (changed) ++RadarRevision;
	}

	/// <summary>Whether the world direction lies within any structure's sensor circle (chord distance).</summary>
	public bool InRadar(Vec3d dir) {
		// With no sensor data everything counts as in range. Until the first SetRadar, IsSurveyed
		// therefore reports every cell as surveyed when there is no cache.
		if (Radar == null) return true; // no structure data yet
		foreach (var (center, radius) in Radar)
			if ((dir - center).Length * Grid.Radius <= radius) return true;
		return false;
	}

	// Per-face row-major (N+1)^2 corner arrays: precomputed terrain per corner.
	private readonly float[][] _heightM = new float[6][];
	private readonly Color[][] _color = new Color[6][];

	public PlanetSurface(PlanetTerrain terrain) {
		Terrain = terrain;
		var stride = N + 1;
		for (var f = 0; f < 6; f++) { _heightM[f] = new float[stride * stride]; _color[f] = new Color[stride * stride]; }

		// Rows are independent and the sampling is pure.
		Parallel.For(0, 6 * stride, row => {
			var f = row / stride; var j = row % stride;
			// Four slots, since a corner touches at most four cells. On a cube corner n is
			// smaller, so every average below divides by n and not by 4.
			Span<CellId> cs = stackalloc CellId[4];
			for (var i = 0; i < stride; i++) {
				var n = Grid.CellsAroundCorner((CubeFace)(byte)f, i, j, cs);
				float h = 0; var land = 0; var lava = 0; var rock = 0;
				for (var k = 0; k < n; k++) {
					// Terrain heights are divided by 100 so the stored corner height is in metres.
					// Each corner gets the mean of its adjacent cells, which makes neighbouring
					// patches share identical edge heights.
					h += terrain.Height(cs[k]) / 100f;
					var fl = terrain.FlagsOf(cs[k]);
					if ((fl & CellFlags.Land) != 0) land++;
					if ((fl & CellFlags.Lava) != 0) lava++;
					if ((fl & CellFlags.Steep) != 0) rock++;
				}
				h /= n;
				_heightM[f][j * stride + i] = h;
				_color[f][j * stride + i] = BaseColor(terrain.Definition, Grid.CornerDirection((CubeFace)(byte)f, i, j), h,
					land * 2 >= n, lava * 2 > n, rock * 2 > n);
			}
		});
	}

	/// <summary>Height (m, mean of adjacent cells) at a cube corner.</summary>
	public float HeightAtCorner(CubeFace face, int i, int j) => _heightM[(int)face][j * (N + 1) + i];

	/// <summary>Vertex color at a corner with overlays, else base; for whole patches prefer
	/// <see cref="CaptureCornerColors"/>.</summary>
	public Color ColorAtCorner(CubeFace face, int i, int j) {
		// Fast path: with no overlay active the precomputed base color is returned without
		// touching knowledge or radar.
		if (!MiningOverlay && !SurveyOverlay && Overlay == null) return _color[(int)face][j * (N + 1) + i];
		return CaptureCornerColors(face, [(i, j)])[0];
	}

	/// <summary>One patch's colors for all modes, capturing the needed knowledge cells once per patch.</summary>
	public Color[] CaptureCornerColors(CubeFace face, IReadOnlyList<(int I, int J)> corners) {
		var overlay = Overlay;
		var withResources = MiningOverlay || SurveyOverlay;
		var knowledge = ResourceKnowledge;
		// Radar is copied to an array so one patch sees a single radar set, even if SetRadar swaps
		// it mid-call.
		var radar = Radar?.ToArray();
		var result = new Color[corners.Count];
		KnownResourceSnapshot? cells = null;
		// The knowledge snapshot is taken only when some mode will read it. The needed cells are
		// deduplicated first, because adjacent corners share up to four cells.
		if (knowledge is not null && (withResources || overlay is not null)) {
			// Collect every cell around the requested corners.
			var needed = new HashSet<CellId>();
			Span<CellId> buffer = stackalloc CellId[4];
			foreach (var (i, j) in corners) {
				var n = Grid.CellsAroundCorner(face, i, j, buffer);
				for (var k = 0; k < n; k++) needed.Add(buffer[k]);
			}
			cells = knowledge.CaptureCells(needed.ToArray());
		}
		for (var k = 0; k < corners.Count; k++) {
			var (i, j) = corners[k];
			result[k] = SampleCornerColor(face, i, j, overlay, withResources, knowledge is not null, cells, radar);
		}
		return result;
	}

	/// <summary>
	/// One corner's color: the base shading, greyed where none of the corner's cells is surveyed,
	/// and tinted toward a resource's color by its strongest incidence (0..100) among those cells:
	/// the chosen overlay resource, or with the resource modes the richest resource present.
	/// Knowledge comes from the snapshot when there is a cache, else from the terrain within radar.
	/// </summary>
	private Color SampleCornerColor(CubeFace face, int i, int j, ResourceType? overlay, bool withResources,
		bool hasKnowledge, KnownResourceSnapshot? cells, (Vec3d Dir, double FootprintRadius)[]? radar) {
		var color = _color[(int)face][j * (N + 1) + i];
		Span<CellId> around = stackalloc CellId[4];
		var n = Grid.CellsAroundCorner(face, i, j, around);
		var count = ResourceTypes.Count;
		Span<int> best = stackalloc int[count];
		var known = false;
		for (var k = 0; k < n; k++) {
			var cell = around[k];
			if (hasKnowledge) {
				if (cells is null || !cells.TryGet(cell, out var incidences)) continue;
				known = true;
				for (var r = 0; r < count && r < incidences.Count; r++) best[r] = Math.Max(best[r], incidences[r]);
			} else {
				if (radar is not null && !Covered(Grid.CellCenter(cell), radar)) continue;
				known = true;
				for (var r = 0; r < count; r++) best[r] = Math.Max(best[r], Terrain.Incidence(cell, (ResourceType)r));
			}
		}
		if (!known) return withResources || overlay is not null ? UnknownColor(color) : color;
		ResourceType? shown = overlay;
		if (shown is null && withResources) {
			var top = 0;
			for (var r = 0; r < count; r++)
				if (best[r] > top) { top = best[r]; shown = (ResourceType)r; }
		}
		if (shown is not { } resource || (int)resource >= count || best[(int)resource] <= 0) return color;
		return color.Lerp(ResourceColor(resource), 0.25f + 0.6f * Math.Clamp(best[(int)resource] / 100f, 0f, 1f));
	}

	private bool Covered(Vec3d dir, (Vec3d Dir, double FootprintRadius)[] radar) {
		foreach (var (center, radius) in radar)
			if ((dir - center).Length * Grid.Radius <= radius) return true;
		return false;
	}

	/// <summary>Dark gray derived from a color, for unsurveyed cells.</summary>
	private static Color UnknownColor(Color c) {
		// Mean brightness is scaled to 55% with a slight blue tint. For example, (0.6, 0.3, 0.0)
		// gives v = 0.165, or about (0.165, 0.165, 0.173).
		var v = (c.R + c.G + c.B) / 3f * 0.55f;
		return new Color(v, v, v * 1.05f, 1f);
	}

	public void SetOverlay(ResourceType? resource) {
		Overlay = resource;
		// Picking a resource overlay switches the survey overlay off, but the mining overlay is
		// left as it is.
		SurveyOverlay = false; // mutually exclusive survey modes
	}

	public Vector3 CornerPosition(CubeFace face, int i, int j, float lift = 0f) =>
		Conv.ToGd(Grid.CornerDirection(face, i, j)) * (Radius + HeightAtCorner(face, i, j) + lift);

	/// <summary>Planet-local surface height (m) at a direction, from the cell containing it.</summary>
	public float GroundHeight(Vec3d dir) => (float)Terrain.SurfaceMeters(Grid.CellOf(dir));

	/// <summary>Base terrain color: the planet's rock palette for dry land where it applies, else the
	/// generic biome shading below.</summary>
	public static Color BaseColor(PlanetDefinition world, Vec3d direction, float h, bool land, bool lava, bool steep) {
		// The rock palette is tried only for dry, non-lava corners, and it may decline. Water and
		// lava always fall through to biome shading.
		if (land && !lava && PlanetRockPalette.TryColor(world, direction, h, steep, out var zone))
			return zone;
		return BaseColor(world.Biome, h, land, lava, steep);
	}

	/// <summary>Biome shading without a world zone.</summary>
	public static Color BaseColor(Biome biome, float h, bool land, bool lava, bool steep) {
		if (!land) {
			var ocean = new Color(0.16f, 0.22f, 0.3f, 1f);
			// Seabed shading depends on depth: at h = 0 it gives the shore colour, at h = -15 the
			// halfway blend, and at h = -30 or below it is fully ocean-dark.
			return ocean.Lerp(new Color(0.35f, 0.38f, 0.33f, 1f), Math.Clamp(1f + h / 30f, 0f, 1f)); // seabed bands near shore
		}
		if (lava) return new Color(0.55f, 0.13f, 0.05f, 1f);
		if (steep) return biome switch {
			Biome.Desert => new Color(0.2f, 0.18f, 0.17f, 1f),
			Biome.Frozen => new Color(0.55f, 0.62f, 0.7f, 1f),
			_ => new Color(0.42f, 0.4f, 0.37f, 1f) // bare stone bands on steep slopes
		};
		// Land shades run from the low colour to the high colour over the first 60 m. Metal uses a
		// 5 m range instead, and Vegetated and the default case show sand below 1.5 m and 1 m
		// respectively.
		var alt = Math.Clamp(h / 60f, 0f, 1f);
		return biome switch {
			Biome.Desert => new Color(0.3f, 0.25f, 0.22f, 1f).Lerp(new Color(0.45f, 0.4f, 0.36f, 1f), alt),
			Biome.Barren => new Color(0.72f, 0.55f, 0.36f, 1f).Lerp(new Color(0.58f, 0.4f, 0.3f, 1f), alt),
			Biome.Volcanic => new Color(0.28f, 0.29f, 0.31f, 1f).Lerp(new Color(0.54f, 0.55f, 0.57f, 1f), Math.Clamp(h / 5f, 0f, 1f)),
			Biome.Frozen => new Color(0.76f, 0.83f, 0.9f, 1f).Lerp(new Color(0.94f, 0.97f, 1f, 1f), alt),
			Biome.Temperate => h < 1.5f ? new Color(0.78f, 0.72f, 0.52f, 1f) : new Color(0.32f, 0.55f, 0.28f, 1f).Lerp(new Color(0.45f, 0.5f, 0.35f, 1f), alt),
			// Anything else: shore sand, then green to grey with altitude
			_ => h < 1f ? new Color(0.74f, 0.69f, 0.5f, 1f) : new Color(0.25f, 0.5f, 0.22f, 1f).Lerp(new Color(0.55f, 0.5f, 0.38f, 1f), alt)
		};
	}

	/// <summary>Translucent ocean material.</summary>
	public static StandardMaterial3D OceanMaterial() => new() {
		AlbedoColor = OceanColor,
		Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
		Roughness = 0.15f,
		Metallic = 0.1f,
	};
}
