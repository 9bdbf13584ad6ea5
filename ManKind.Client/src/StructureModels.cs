using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Mat = Godot.StandardMaterial3D;
using MeshNode = Godot.MeshInstance3D;
using ManKind.Sim.Numerics;
using ManKind.Sim.Placement;
using ManKind.Sim.Simulation;

namespace ManKind.Client;

/// <summary>
/// The procedural models structures are drawn with until imported art
/// replaces them. Each model fits its declared footprint, and each carries
/// lamp meshes the state drives: lit while running, dark when dormant.
/// </summary>
public static class StructureModels
{
	/// <summary>The kinds that have a placeholder model; the rest refuse to
	/// draw rather than masquerade as something they are not.</summary>
	private static readonly HashSet<StructureKind> Placeholders =
		[
			StructureKind.OutpostCore,
			StructureKind.Extractor,
			StructureKind.Depot,
			StructureKind.Generator,
			StructureKind.ResearchLab,
			StructureKind.VehicleWorkshop,
			StructureKind.SensorMast,
			StructureKind.HeavyGenerator,
			StructureKind.LargeDepot,
			StructureKind.VehicleBay,
			StructureKind.ProcessingPlant,
			StructureKind.Habitat,
			StructureKind.AssemblyPlant,
			StructureKind.CommandCore,
			StructureKind.SentryTurret,
			StructureKind.FieldBattery,
			StructureKind.CityHousing,
			StructureKind.CityServices,
		];

	/// <summary>Imported kits, cached: null is remembered so a missing file
	/// is not reloaded every draw call.</summary>
	private static readonly Dictionary<StructureKind, PackedScene?> Scenes = [];

	/// <summary>The accent colour of an owner's structures.</summary>
	public static Color TeamColor(bool own) => own ? ShipModels.Own : ShipModels.Rival;

	private static readonly Mat Concrete = Mat(new Color(0.5f, 0.51f, 0.52f), 0.95f);

	private static readonly Mat Panel = Mat(new Color(0.7f, 0.71f, 0.73f), 0.55f, 0.25f);
	private static readonly Mat Dark = Mat(new Color(0.17f, 0.18f, 0.2f), 0.7f, 0.3f);

	private static readonly Mat Glass = new()
	{
		AlbedoColor = new Color(0.3f, 0.32f, 0.33f, 0.6f),
		Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
		Metallic = 0.3f,
		Roughness = 0.08f,
	};

	/// <summary>Lamp while lit.</summary>
	private static readonly Mat LampOn = Glow(new Color(1.0f, 0.896f, 0.748f));

	/// <summary>Lamp that stays lit regardless of state: beacons and
	/// clerestories.</summary>
	private static readonly Mat FinishedLamp = Glow(new Color(1.0f, 0.896f, 0.748f));

	/// <summary>Lamp while the structure is dormant.</summary>
	private static readonly Mat LampOff = new()
	{
		AlbedoColor = new Color(0.206f, 0.215f, 0.229f),
		Roughness = 0.6f,
		Metallic = 0.4f,
	};

	private static readonly Dictionary<Color, Mat> Accents = [];

	/// <summary>How fast a builder's crane runs between its rest and its
	/// reach, in multiples of that distance per second.</summary>
	private const float CraneSpeed = 0.5f;

	/// <summary>How long the crane waits at either end before moving
	/// again, in seconds.</summary>
	private const float CranePause = 4f;

	/// <summary>The kit surface shader with the team mask.</summary>
	private static readonly Shader SurfaceShader =
		GD.Load<Shader>("res://Assets/Structures/team_mask.gdshader")
		?? throw new System.InvalidOperationException("res://Assets/Structures/team_mask.gdshader is missing");

	/// <summary>The surface shader without normal mapping, for surfaces
	/// that carry no normal texture.</summary>
	private static readonly Shader SurfaceFlat = new() { Code = WithoutNormals(SurfaceShader.Code) };

	/// <summary>The surface shader drawn from both sides, for reveal copies.</summary>
	private static readonly Shader RevealOpaque = new()
	{
		Code = SurfaceShader.Code.Replace("cull_back", "cull_disabled"),
	};

	/// <summary>
	/// Glass blends by alpha yet still writes depth; the alpha line takes the place of a
	/// placeholder comment in the shader source.
	/// </summary>
	private static readonly Shader RevealGlass = new()
	{
		Code =
			RevealOpaque.Code.Replace(
				"cull_disabled;",
				"cull_disabled, blend_mix, depth_draw_opaque;"
			).Replace("// GLASS_ALPHA", "ALPHA = albedo.a * a.a;"),
	};

	/// <summary>Flat-normal counterparts of the reveal pair.</summary>
	private static readonly Shader RevealOpaqueFlat = new() { Code = WithoutNormals(RevealOpaque.Code) };

	private static readonly Shader RevealGlassFlat = new() { Code = WithoutNormals(RevealGlass.Code) };

	/// <summary>Team-masked hull copies, one per structure kind and owner
	/// colour.</summary>
	private static readonly Dictionary<(StructureKind Kind, Color Team), ShaderMaterial> Masked = [];

	/// <summary>Scene metadata marking a lamp mesh.</summary>
	private const string LampMeta = "lamp";

	/// <summary>Scene metadata marking a lamp mesh as belonging to recipe
	/// slot n: lit only while that recipe runs.</summary>
	private const string RecipeMeta = "recipe";

	/// <summary>Scene metadata marking a lamp mesh as lit only while the
	/// structure is busy.</summary>
	private const string BusyMeta = "busy";

	/// <summary>Scene metadata marking a bay lamp with the dock it
	/// belongs to.</summary>
	private const string PadMeta = "pad";

	/// <summary>Footprint metadata set on each model root (metres, x and z).</summary>
	private const string SizeMeta = "size";

	/// <summary>Marks a root as built from an imported kit.</summary>
	private const string ImportedMeta = "imported";

	/// <summary>The metre scale an import applied to its kit.</summary>
	private const string ScaleMeta = "import_scale";

	/// <summary>The yaw a quarter-turn import applied to its kit, in
	/// radians.</summary>
	private const string TurnMeta = "import_turn";

	/// <summary>Scene metadata on a crane node holding its rest position;
	/// <c>CraneReachMeta</c> holds the raised one.</summary>
	private const string CraneRestMeta = "crane_rest";

	private const string CraneReachMeta = "crane_reach";

	/// <summary>The crane's last motion, x: position between rest and
	/// reach, y: direction of travel, z: pause remaining.</summary>
	private const string CraneStateMeta = "crane_state";

	/// <summary>Scene metadata marking a placeholder drum that turns while
	/// the structure is busy.</summary>
	private const string PlaceholderDrumMeta = "placeholder_drum";

	/// <summary>Extractor: low plinth, a tapered frame, the main stack with a
	/// team-colour band and a mill housing with its drum.</summary>
	private static void Extractor(Node3D r, float s, Material a)
	{
		Box(r, new Vector3(s * 0.88f, 0.5f, s * 0.88f), new Vector3(0f, 0.25f, 0f), Concrete);
		Cyl(r, 0.25f, s * 0.36f, 8.5f, new Vector3(-s * 0.08f, 4.75f, -s * 0.08f), Dark, 4, open: true);
		Cyl(r, 0.35f, 0.35f, 9f, new Vector3(-s * 0.08f, 4f, -s * 0.08f), Panel, 10); // main stack
		Cyl(r, 0.6f, 0.6f, 0.6f, new Vector3(-s * 0.08f, 8.9f, -s * 0.08f), a, 10);   // team-colour band
		Box(r, new Vector3(s * 0.30f, 2.2f, s * 0.30f), new Vector3(s * 0.28f, 1.6f, s * 0.28f), a);  // mill housing; team colour
		Box(r, new Vector3(s * 0.32f, 0.3f, s * 0.32f), new Vector3(s * 0.28f, 2.85f, s * 0.28f), Dark); // mill drum
		Box(r, new Vector3(0.6f, 0.25f, s * 0.5f), new Vector3(s * 0.10f, 2.2f, s * 0.10f), Dark).Rotation =
			new Vector3(0.45f, Mathf.Pi / 4f, 0f);
	}

	/// <summary>High, narrow warehouse with a service hatch: plinth, hall,
	/// team-colour gable and the worker cars parked at the hatch.</summary>
	private static void Depot(Node3D r, float sx, float sz, Material a)
	{
		// Along the longer footprint axis (small items footprint 2x1).
		bool alongX = sx >= sz;
		Vector3 L(float along, float y, float across) =>
			alongX ? new Vector3(along, y, across) : new Vector3(across, y, along);
		Vector3 S(float along, float y, float across) =>
			alongX ? new Vector3(along, y, across) : new Vector3(across, y, along);

		float longer = Mathf.Max(sx, sz) * 0.78f;
		float shorter = Mathf.Min(sx, sz) * 0.72f;
		Box(r, S(Mathf.Max(sx, sz) * 0.94f, 0.4f, Mathf.Min(sx, sz) * 0.92f), new Vector3(0f, 0.2f, 0f), Concrete);
		Box(r, S(longer, 3.2f, shorter), L(-longer * 0.08f, 2f, 0f), Panel);
		MeshNode roof = new() { Mesh = new PrismMesh { Size = new Vector3(shorter * 1.08f, 1.5f, longer * 1.04f) }, MaterialOverride = a };
		roof.Position = L(-longer * 0.08f, 4.35f, 0f);
		roof.Rotation = new Vector3(0f, alongX ? Mathf.Pi / 2f : 0f, 0f);
		r.AddChild(roof); // team-colour gable cap
		Box(r, S(0.2f, 2.4f, shorter * 0.55f), L(longer * 0.42f, 1.6f, 0f), Dark);                       // hatch recess
		Box(r, new Vector3(1.4f, 1.1f, 1.4f), L(longer * 0.47f, 0.95f, shorter * 0.30f), Dark);          // parked
		Box(r, new Vector3(1.4f, 1.1f, 1.4f), L(longer * 0.47f, 0.95f, shorter * 0.30f - 1.6f), a);      // car
		Box(r, new Vector3(1.4f, 1.1f, 1.4f), L(longer * 0.47f, 2.05f, shorter * 0.30f - 0.8f), Dark);   // truck
	}

	/// <summary>The outpost's core: a central reactor drum with a dome and a
	/// beacon, corner bunkers, and lamp strips at the approaches.</summary>
	private static void OutpostCore(Node3D r, float sx, float sz, float s, Material a)
	{
		Box(r, new Vector3(sx * 0.92f, 1f, sz * 0.92f), new Vector3(0f, 0.5f, 0f), Concrete);

		// Central reactor drum with a dome and the beacon.
		Cyl(r, s * 0.27f, s * 0.31f, 5.5f, new Vector3(0f, 3.75f, 0f), Panel, 8);
		Cyl(r, s * 0.315f, s * 0.315f, 0.8f, new Vector3(0f, 3.2f, 0f), a, 8);
		Dome(r, s * 0.27f, new Vector3(0f, 6.5f, 0f), Dark);
		Cyl(r, 0.12f, 0.18f, 4f, new Vector3(0f, 9.2f, 0f), Dark, 6);
		Ball(r, 0.35f, new Vector3(0f, 11.3f, 0f), LampOn);

		// Corner bunkers with team-colour domes.
		foreach ((float x, float z) in Corners(sx * 0.34f, sz * 0.34f))
		{
			Cyl(r, s * 0.10f, s * 0.11f, 3.2f, new Vector3(x, 2.6f, z), Panel, 10);
			Dome(r, s * 0.10f, new Vector3(x, 4.2f, z), a);
			Box(r, new Vector3(Mathf.Abs(x) * 0.9f, 0.5f, 0.9f), new Vector3(x * 0.5f, 1.6f, z), Dark);
		}

		// Lamp strips at approaches.
		Box(r, new Vector3(sx * 0.8f, 0.15f, 0.25f), new Vector3(0f, 1.05f, sz * 0.46f), LampOn);
		Box(r, new Vector3(sx * 0.8f, 0.15f, 0.25f), new Vector3(0f, 1.05f, -sz * 0.46f), LampOn);
	}

	/// <summary>The generator: a turbine drum with a team band, clerestory
	/// ribs, and a stack off one corner with a lamp at its top.</summary>
	private static void Generator(Node3D r, float s, Material a)
	{
		Box(r, new Vector3(s * 0.88f, 0.5f, s * 0.88f), new Vector3(0f, 0.25f, 0f), Concrete);
		Cyl(r, s * 0.24f, s * 0.26f, 3.6f, new Vector3(-s * 0.06f, 2.3f, 0f), Panel, 14);
		Cyl(r, s * 0.265f, s * 0.265f, 0.5f, new Vector3(-s * 0.06f, 3.6f, 0f), a, 14);
		for (int clerestory = -1; clerestory <= 1; clerestory++)
		{
			Box(r, new Vector3(0.18f, 2.6f, s * 0.55f), new Vector3(-s * 0.06f + clerestory * s * 0.09f, 1.8f, 0f), Dark);
		}
		Cyl(r, 0.45f, 0.6f, 7.5f, new Vector3(s * 0.3f, 4.25f, s * 0.25f), Dark, 10);
		Cyl(r, 0.47f, 0.47f, 0.35f, new Vector3(s * 0.3f, 8.1f, s * 0.25f), LampOn, 10);
	}

	/// <summary>The research lab: a block with a team collar, a glass
	/// observation dome, a dish on a spindle, and lamps on the front face.</summary>
	private static void ResearchLab(Node3D r, float s, Material a)
	{
		Box(r, new Vector3(s * 0.84f, 2.6f, s * 0.84f), new Vector3(0f, 1.3f, 0f), Panel);
		Box(r, new Vector3(s * 0.86f, 0.4f, s * 0.86f), new Vector3(0f, 2.6f, 0f), a);  // team collar
		Cyl(r, s * 0.30f, s * 0.31f, 0.6f, new Vector3(0f, 3.1f, 0f), Dark, 24);        // base bearing
		Dome(r, s * 0.29f, new Vector3(0f, 3.4f, 0f), Glass);                           // observation dome
		Cyl(r, 0.12f, 0.12f, 2.4f, new Vector3(s * 0.33f, 3.9f, s * 0.33f), Dark, 6);   // spindle
		Cyl(r, 1.2f, 0.25f, 0.45f, new Vector3(s * 0.33f, 5.2f, s * 0.33f), Panel).Rotation =
			new Vector3(0.6f, -0.8f, 0f);
		for (int face = 0; face < 3; face++)
		{
			Box(r, new Vector3(s * 0.18f, 0.6f, 0.1f),
				new Vector3((face - 1) * s * 0.26f, 1.6f, s * 0.42f + 0.02f), LampOn);
		}
	}

	/// <summary>The vehicle workshop: a long shop with a half-round
	/// team-colour canopy, a garage bay opening with a lintel, and a gantry
	/// with a vent stack over the back.</summary>
	private static void Workshop(Node3D r, float sx, float sz, Material a)
	{
		// Long axis: x for the six-metre Construction unit.
		bool alongX = sx >= sz;
		float longer = Mathf.Max(sx, sz);
		float shorter = Mathf.Min(sx, sz);
		Vector3 L(float along, float y, float across) =>
			alongX ? new Vector3(along, y, across) : new Vector3(across, y, along);
		Box(r, alongX ? new Vector3(longer * 0.95f, 0.3f, shorter * 0.92f) : new Vector3(shorter * 0.92f, 0.3f, longer * 0.95f), new Vector3(0f, 0.15f, 0f), Concrete);
		float hall = longer * 0.72f;
		Box(r, alongX ? new Vector3(hall, 4.2f, shorter * 0.78f) : new Vector3(shorter * 0.78f, 4.2f, hall), L(-longer * 0.1f, 2.4f, 0f), Panel);
		MeshNode canopy = new()
		{
			Mesh = new CylinderMesh { TopRadius = shorter * 0.39f, BottomRadius = shorter * 0.39f, Height = hall, RadialSegments = 18 },
			MaterialOverride = a,
			Position = L(-longer * 0.1f, 4.5f, 0f),
			Rotation = alongX ? new Vector3(0f, 0f, Mathf.Pi / 2f) : new Vector3(Mathf.Pi / 2f, 0f, 0f),
			Scale = alongX ? new Vector3(0.45f, 1f, 1f) : new Vector3(1f, 1f, 0.45f),
		};
		r.AddChild(canopy); // team-colour canopy
		// Garage bay opening at the front end.
		Box(r, alongX ? new Vector3(0.25f, 3.4f, shorter * 0.5f) : new Vector3(shorter * 0.5f, 3.4f, 0.25f), L(longer * 0.26f + 0.05f, 2f, 0f), Dark);
		Box(r, alongX ? new Vector3(0.3f, 0.4f, shorter * 0.58f) : new Vector3(shorter * 0.58f, 0.4f, 0.3f), L(longer * 0.26f + 0.08f, 3.9f, 0f), Dark); // lintel
		// Gantry posts at the back.
		foreach (float zOffset in new float[] { -1f, 1f })
		{
			Box(r, new Vector3(0.35f, 3.2f, 0.35f), L(-longer * 0.25f, 6.6f, zOffset * shorter * 0.3f), Dark);
		}
		Box(r, alongX ? new Vector3(0.45f, 0.45f, shorter * 0.66f) : new Vector3(shorter * 0.66f, 0.45f, 0.45f), L(-longer * 0.25f, 8.3f, 0f), Dark); // beam
		Box(r, new Vector3(0.6f, 0.9f, 0.6f), L(-longer * 0.25f, 7.6f, shorter * 0.1f), Dark); // vent stack
	}

	/// <summary>The sensor mast: lattice mast on a base pad, a power cabinet
	/// in the team colour, a tilted dish and a beacon at the crown.</summary>
	private static void SensorMast(Node3D r, float s, Material a)
	{
		Box(r, new Vector3(s * 0.70f, 0.6f, s * 0.70f), new Vector3(0f, 0.3f, 0f), Concrete); // base pad
		Box(r, new Vector3(s * 0.3f, 1.6f, s * 0.3f), new Vector3(s * 0.2f, 1.4f, s * 0.2f), a); // power cabinet; team colour
		Cyl(r, 0.18f, 1.3f, 14f, new Vector3(0f, 7.5f, 0f), Dark, 4, open: true);
		Cyl(r, 0.12f, 0.12f, 14f, new Vector3(0f, 7.5f, 0f), Panel, 6);
		Cyl(r, 2.3f, 0.4f, 0.6f, new Vector3(0f, 13.2f, 0.4f), Panel, 20).Rotation = new Vector3(-0.55f, 0f, 0f);
		Ball(r, 0.3f, new Vector3(0f, 15.2f, 0f), LampOn); // aviation beacon
	}

	/// <summary>The reactor: two open cooling towers with lamp rings and a
	/// control cab in the team colour.</summary>
	private static void HeavyGenerator(Node3D r, float sx, float sz, float s, Material a)
	{
		Box(r, new Vector3(sx * 0.9f, 0.4f, sz * 0.9f), new Vector3(0f, 0.2f, 0f), Concrete);
		foreach (float side in new float[] { -1f, 1f })
		{
			Vector3 offset = new(side * sx * 0.24f, 0f, -sz * 0.08f);
			Cyl(r, s * 0.15f, s * 0.2f, 5.5f, offset + new Vector3(0f, 3.15f, 0f), Concrete, 20, open: true);
			Cyl(r, s * 0.165f, s * 0.15f, 3f, offset + new Vector3(0f, 7.4f, 0f), Concrete, 20, open: true);
			Cyl(r, s * 0.13f, s * 0.13f, 0.4f, offset + new Vector3(0f, 8.3f, 0f), LampOn, 20);
		}
		Box(r, new Vector3(sx * 0.42f, 3.2f, sz * 0.32f), new Vector3(0f, 2f, sz * 0.26f), a); // control cab; team colour
		Box(r, new Vector3(sx * 0.44f, 0.4f, sz * 0.34f), new Vector3(0f, 3.8f, sz * 0.26f), Dark);
	}

	/// <summary>The stockpile: three upright drums with team-colour bands,
	/// a ridge beam over them and a truck bay opening.</summary>
	private static void LargeDepot(Node3D r, float sx, float sz, Material a)
	{
		bool alongX = sx >= sz;
		Vector3 L(float along, float y, float across) =>
			alongX ? new Vector3(along, y, across) : new Vector3(across, y, along);
		float longer = Mathf.Max(sx, sz);
		float shorter = Mathf.Min(sx, sz);
		Box(r, alongX ? new Vector3(longer * 0.94f, 0.4f, shorter * 0.9f) : new Vector3(shorter * 0.9f, 0.4f, longer * 0.94f), new Vector3(0f, 0.2f, 0f), Concrete);
		float drumRadius = Mathf.Min(longer / 7.2f, shorter * 0.30f);
		for (int d = -1; d <= 1; d++)
		{
			Vector3 drumAt = L(d * longer * 0.3f, 0f, -shorter * 0.05f);
			Cyl(r, drumRadius, drumRadius, 8f, drumAt + new Vector3(0f, 4.4f, 0f), Panel, 18);
			Cyl(r, drumRadius * 1.02f, drumRadius * 1.02f, 0.6f, drumAt + new Vector3(0f, 2.4f, 0f), a, 18);   // lower team band
			Cyl(r, drumRadius * 1.02f, drumRadius * 1.02f, 0.6f, drumAt + new Vector3(0f, 6.4f, 0f), a, 18);   // upper team band
			Dome(r, drumRadius, drumAt + new Vector3(0f, 8.4f, 0f), Dark);
		}
		// Ridge beam over the drums.
		Box(r, alongX ? new Vector3(longer * 0.62f, 0.35f, 0.9f) : new Vector3(0.9f, 0.35f, longer * 0.62f), L(0f, 8.6f, -shorter * 0.05f), Dark);
		// Truck bay opening.
		Box(r, alongX ? new Vector3(longer * 0.7f, 1.6f, shorter * 0.22f) : new Vector3(shorter * 0.22f, 1.6f, longer * 0.7f), L(0f, 1.2f, shorter * 0.33f), Dark);
	}

	/// <summary>The vehicle bay: an open block with four team-colour stall
	/// slabs, overhead girders on posts, and a workbench cabinet with a
	/// window.</summary>
	private static void VehicleBay(Node3D r, float sx, float sz, Material a)
	{
		Box(r, new Vector3(sx * 0.95f, 0.3f, sz * 0.95f), new Vector3(0f, 0.15f, 0f), Concrete);
		foreach ((float x, float z) in Corners(sx * 0.20f, sz * 0.20f))
		{
			// Stall: a low team-colour step under a dark pad.
			Box(r, new Vector3(sx * 0.30f, 0.06f, sz * 0.30f), new Vector3(x - sx * 0.05f, 0.33f, z), a);
			Box(r, new Vector3(sx * 0.26f, 0.08f, sz * 0.26f), new Vector3(x - sx * 0.05f, 0.35f, z), Dark);
		}
		foreach (int row in new[] { -1, 0, 1 })
		{
			float x = row * sx * 0.20f - sx * 0.05f;
			Box(r, new Vector3(0.4f, 5f, 0.4f), new Vector3(x, 2.8f, -sz * 0.42f), Panel);
			Box(r, new Vector3(0.4f, 5f, 0.4f), new Vector3(x, 2.8f, sz * 0.42f), Panel);
			Box(r, new Vector3(0.5f, 0.6f, sz * 0.88f), new Vector3(x, 5.5f, 0f), Dark);    // overhead girder
		}
		Box(r, new Vector3(sx * 0.16f, 3.2f, sz * 0.20f), new Vector3(sx * 0.38f, 1.9f, 0f), Panel);  // workbench cabinet
		Box(r, new Vector3(sx * 0.165f, 0.9f, sz * 0.205f), new Vector3(sx * 0.38f, 2.6f, 0f), Glass); // work window
	}

	/// <summary>The construction scaffold: a lattice box of the structure's
	/// footprint and height, with posts, a ledger ring every 2.5 m, diagonal
	/// braces on each face and working boards at the top.</summary>
	public static Node3D Scaffold(float sx, float sz, float height)
	{
		Node3D plan = new() { Name = "Scaffold" };
		float px = sx * 0.49f;
		float pz = sz * 0.49f;
		// Posts every few metres of floor edge, faces and corners alike
		int slots = Mathf.Max(2, Mathf.RoundToInt(sx / 4f));
		int cross = Mathf.Max(2, Mathf.RoundToInt(sz / 4f));
		for (int post = 0; post <= slots; post++)
		{
			foreach (float z in new[] { -pz, pz })
			{
				Box(plan, new Vector3(0.16f, height, 0.16f), new Vector3(-px + 2f * px * post / slots, height / 2f, z), Dark);
			}
		}
		// The side faces skip both ends, because the corner posts are already laid along the long
		// faces.
		for (int post = 1; post < cross; post++)
		{
			foreach (float x in new[] { -px, px })
			{
				Box(plan, new Vector3(0.16f, height, 0.16f), new Vector3(x, height / 2f, -pz + 2f * pz * post / cross), Dark);
			}
		}
		// The small allowance keeps a deck at the very top when the height is a multiple of 2.5,
		// even after float drift.
		for (float deck = 2.5f; deck < height + 0.01f; deck += 2.5f)
		{
			Box(plan, new Vector3(sx * 0.98f, 0.12f, 0.12f), new Vector3(0f, deck, pz), Dark);
			Box(plan, new Vector3(sx * 0.98f, 0.12f, 0.12f), new Vector3(0f, deck, -pz), Dark);
			Box(plan, new Vector3(0.12f, 0.12f, sz * 0.98f), new Vector3(px, deck, 0f), Dark);
			Box(plan, new Vector3(0.12f, 0.12f, sz * 0.98f), new Vector3(-px, deck, 0f), Dark);
		}
		// Diagonal braces down the whole height, one per face.
		float longFace = Mathf.Sqrt(sx * sx * 0.96f + height * height);
		float shortFace = Mathf.Sqrt(sz * sz * 0.96f + height * height);
		foreach (float z in new[] { -pz, pz })
		{
			Box(plan, new Vector3(longFace, 0.1f, 0.1f), new Vector3(0f, height / 2f, z), Dark).Rotation =
				new Vector3(0f, 0f, Mathf.Atan2(height, 2f * px) * (z > 0f ? 1f : -1f));
		}
		foreach (float x in new[] { -px, px })
		{
			Box(plan, new Vector3(0.1f, 0.1f, shortFace), new Vector3(x, height / 2f, 0f), Dark).Rotation =
				new Vector3(Mathf.Atan2(height, 2f * pz) * (x > 0f ? 1f : -1f), 0f, 0f);
		}
		// Working boards at the top, just inside each long face.
		foreach (float z in new[] { -pz + 0.6f, pz - 0.6f })
		{
			Box(plan, new Vector3(sx * 0.96f, 0.08f, 1f), new Vector3(0f, height, z), Concrete);
		}
		return plan;
	}

	private static System.Collections.Generic.IEnumerable<MeshNode> Meshes(Node node)
	{
		if (node is MeshNode mesh)
		{
			yield return mesh;
		}
		foreach (Node child in node.GetChildren())
		{
			foreach (MeshNode nested in Meshes(child))
			{
				yield return nested;
			}
		}
	}

	/// <summary>Transform of a node in the model root's own frame.</summary>
	private static Transform3D Local(Node3D model, Node3D node)
	{
		Transform3D local = Transform3D.Identity;
		// The walk stops at the model root, so the root's own transform is left out; nodes outside
		// the root would be summed all the way up to the scene root.
		for (Node? at = node; at is not null && at != model; at = at.GetParent())
		{
			if (at is Node3D step)
			{
				local = step.Transform * local;
			}
		}
		return local;
	}
	/// <summary>Top of the model's geometry in the root's frame. Zero for a
	/// model without meshes, which callers treat as unknown.</summary>
	public static float Height(Node3D model)
	{
		float height = 0f;
		foreach (MeshNode mesh in Meshes(model))
		{
			if (mesh.Mesh is not null)
			{
				// Each mesh's box is carried into the root frame first, so that scaled or turned
				// kit children measure their true top.
				height = Mathf.Max(height, (Local(model, mesh) * mesh.GetAabb()).End.Y);
			}
		}
		return height;
	}

	/// <summary>Named <c>M_*</c> anchors the model carries, in the root's
	/// frame.</summary>
	public static IReadOnlyDictionary<string, Vector3> Markers(Node3D model)
	{
		Dictionary<string, Vector3> located = [];
		foreach (Node node in model.FindChildren("M_*", recursive: true, owned: false))
		{
			if (node is Node3D marker)
			{
				// A later marker with the same name overwrites an earlier one.
				located[((StringName)marker.Name).ToString()] = Local(model, marker).Origin;
			}
		}
		return located;
	}

	private static string WithoutNormals(string code) =>
		code.Replace("NORMAL_MAP = texture(normal_tex, UV).rgb;", string.Empty).Replace(
			"NORMAL_MAP_DEPTH = normal_scale;",
			string.Empty
		);

	/// <summary>A copy of a kit material on the structure surface shader,
	/// optionally with the team mask switched on.</summary>
	/// <param name="shaderOverride">Forces a specific shader instead of the
	/// surface shader.</param>
	internal static ShaderMaterial Surface(BaseMaterial3D source, bool teamMask = false, Color team = default, Shader? shaderOverride = null)
	{
		bool hasNormal = source.NormalEnabled && source.NormalTexture is not null;
		ShaderMaterial copy = new()
		{
			Shader = shaderOverride ?? (hasNormal ? SurfaceShader : SurfaceFlat),
		};
		copy.SetShaderParameter("albedo", source.AlbedoColor);
		copy.SetShaderParameter("roughness", source.Roughness);
		copy.SetShaderParameter("metallic", source.Metallic);
		copy.SetShaderParameter("albedo_tex", source.AlbedoTexture);
		copy.SetShaderParameter("has_albedo", source.AlbedoTexture is not null);
		copy.SetShaderParameter("roughness_tex", source.RoughnessTexture);
		copy.SetShaderParameter("has_roughness", source.RoughnessTexture is not null);
		copy.SetShaderParameter("roughness_channel", (int)source.RoughnessTextureChannel);
		copy.SetShaderParameter("metallic_tex", source.MetallicTexture);
		copy.SetShaderParameter("has_metallic", source.MetallicTexture is not null);
		copy.SetShaderParameter("metallic_channel", (int)source.MetallicTextureChannel);
		copy.SetShaderParameter("ao_tex", source.AOTexture);
		copy.SetShaderParameter(
			"has_ao",
			source.AOEnabled && source.AOTexture is not null
		);
		copy.SetShaderParameter("ao_channel", (int)source.AOTextureChannel);
		if (source.NormalTexture is not null)
		{
			copy.SetShaderParameter("normal_tex", source.NormalTexture);
		}
		copy.SetShaderParameter("has_normal", hasNormal);
		copy.SetShaderParameter("normal_scale", source.NormalScale);
		copy.SetShaderParameter("uv_scale", source.Uv1Scale);
		copy.SetShaderParameter("uv_offset", source.Uv1Offset);
		copy.SetShaderParameter("team_mask", teamMask);
		copy.SetShaderParameter("team_color", team);
		if (source.EmissionEnabled)
		{
			copy.SetShaderParameter("emission_color", source.Emission);
			copy.SetShaderParameter("emission_energy", source.EmissionEnergyMultiplier);
		}
		return copy;
	}

	/// <summary>Binds an imported model's materials by name: textured
	/// <c>hull</c> surfaces get the team-masked copy, <c>team</c> surfaces
	/// the owner's accent and <c>emissive</c> surfaces the lamp material.
	/// Meshes under a <c>Lamp_*</c> group are tagged for <c>ShowState</c>.</summary>
	private static void Dress(Node3D model, StructureKind kind, Color team)
	{
		foreach (MeshNode mesh in Meshes(model))
		{
			if (mesh.Mesh is null)
			{
				continue;
			}
			// A surface name not listed here draws as authored.
			for (int surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++)
			{
				switch (mesh.GetActiveMaterial(surface))
				{
					case BaseMaterial3D { ResourceName: "hull" } source:
						// Only textured hull surfaces take the team mask;
						// untextured ones draw as authored.
						if (source.AlbedoTexture is null)
						{
							break;
						}
						// One masked copy is kept per kind and team colour, so the first textured
						// hull surface of a kind sets the textures for every hull of that kind and
						// team.
						if (!Masked.TryGetValue((kind, team), out ShaderMaterial? masked))
						{
							Masked[(kind, team)] = masked = Surface(source, teamMask: true, team);
						}
						mesh.SetSurfaceOverrideMaterial(surface, masked);
						break;
					case Material { ResourceName: "team" }:
						mesh.SetSurfaceOverrideMaterial(surface, Accent(team));
						break;
					case Material { ResourceName: "emissive" }:
						mesh.SetSurfaceOverrideMaterial(surface, LampOn);
						break;
				}
			}
			// Meshes under a Lamp_* group heading take that group's lamp
			// role.
			string? group = LampGroup(model, mesh);
			if (group is not null)
			{
				TagLamp(mesh, kind, group);
			}
		}
	}

	/// <summary>The nearest <c>Lamp_*</c> node above a mesh, up to the
	/// model root.</summary>
	private static string? LampGroup(Node3D model, MeshNode mesh)
	{
		for (Node? at = mesh; at is not null && at != model; at = at.GetParent())
		{
			if (at.Name.ToString().StartsWith("Lamp_", System.StringComparison.Ordinal))
			{
				return at.Name.ToString();
			}
		}
		return null;
	}

	private static void TagLamp(MeshNode mesh, StructureKind kind, string group)
	{
		// Beacon and clerestory lamps take FinishedLamp and no lamp tag, so ShowState never
		// darkens them.
		if (group is "Lamp_Beacon" or "Lamp_Clerestory")
		{
			// Beacons and clerestories stay lit regardless of state.
			mesh.MaterialOverride = FinishedLamp;
			return;
		}
		if (Index(group, "Lamp_Pad_") is int pad)
		{
			// One group per dock: lit while a unit is parked there.
			mesh.SetMeta(PadMeta, pad);
			mesh.MaterialOverride = LampOff;
			return;
		}
		mesh.SetMeta(LampMeta, true);
		mesh.MaterialOverride = LampOn;
		// A recipe lamp follows its recipe slot instead of the busy state, even for kinds whose
		// lamps follow work.
		if (Index(group, "Lamp_Recipe_") is int recipe)
		{
			mesh.SetMeta(RecipeMeta, recipe);
			return;
		}
		if (WorkLamps(kind))
		{
			mesh.SetMeta(BusyMeta, true);
		}
	}


	/// <summary>The number after a group name's prefix, or none when the
	/// name does not carry it.</summary>
	private static int? Index(string name, string prefix) =>
		name.StartsWith(prefix, System.StringComparison.Ordinal)
		&& int.TryParse(name.AsSpan(prefix.Length), out int index)
			? index
			: null;

	/// <summary>Whether a kind's plain lamps follow the busy state rather
	/// than only the running state.</summary>
	public static bool WorkLamps(StructureKind kind)
	{
		StructureActivity activity = StructureCatalog.ActivityOf(kind);
		// Kinds with no activity, storage among them, keep their plain lamps on the running state
		// alone.
		return activity is not StructureActivity.None;
	}

	/// <summary>Switches a model's materials to reveal copies and returns
	/// them: the shared lamp materials are replaced by the dark lamp, so the
	/// model keeps its lamps dark until <c>ShowState</c> lights them.</summary>
	public static List<ShaderMaterial> MakeRevealing(Node3D model)
	{
		// Animations start over from their unfinished state.
		Extraction(model)?.SetFinished(false);
		Storage(model)?.SetFinished(false);
		Generation(model)?.SetFinished(false);
		Research(model)?.SetFinished(false);
		WorkshopProduction(model)?.SetFinished(false);
		Outpost(model)?.SetFinished(false);
		Processing(model)?.SetFinished(false);
		Command(model)?.SetFinished(false);
		Sensing(model)?.SetFinished(false);
		Bay(model)?.SetFinished(false);
		Assembly(model)?.SetFinished(false);
		// Keyed by source material: kit surfaces share one material across
		// many meshes, so a small converted set carries a large model.
		Dictionary<Material, ShaderMaterial> copies = [];
		ShaderMaterial Copy(Material source)
		{
			// Lamps reveal dark.
			if (source == LampOn || source == FinishedLamp)
			{
				source = LampOff;
			}
			// Copies are keyed by source material, so every mesh that shares a kit material also
			// shares the same reveal copy, and the returned list holds each copy once.
			if (copies.TryGetValue(source, out ShaderMaterial? existing))
			{
				return existing;
			}
			ShaderMaterial converted;
			// A surface that already uses the kit shader is duplicated rather than edited, so the
			// shared team-masked material in Masked is left untouched.
			if (source is ShaderMaterial { Shader: Shader shader } already
				&& (shader == SurfaceShader || shader == SurfaceFlat))
			{
				converted = (ShaderMaterial)already.Duplicate(false);
			}
			else if (source is BaseMaterial3D likeBase)
			{
				converted = Surface(likeBase);
			}
			else
			{
				// Any other material kind has no matching parameters on the surface shader, so it
				// fails loudly instead of revealing wrong.
				throw new System.InvalidOperationException(
					"Building material "
						+ source.ResourceName
						+ " cannot be revealed; use the kit's hull, team and emissive materials"
				);
			}
			// Transparent surfaces take the glass variant.
			bool transparent = source is BaseMaterial3D likeGlass && likeGlass.Transparency != BaseMaterial3D.TransparencyEnum.Disabled;
			bool hasNormal = converted.GetShaderParameter("has_normal").AsBool();
			converted.Shader = transparent
				? (hasNormal ? RevealGlass : RevealGlassFlat)
				: (hasNormal ? RevealOpaque : RevealOpaqueFlat);
			converted.SetShaderParameter("revealing", true);
			copies[source] = converted;
			return converted;
		}
		foreach (MeshNode mesh in Meshes(model))
		{
			if (mesh.Mesh is null)
			{
				continue;
			}
			// An override material covers every surface, so it is converted once and the
			// per-surface materials are skipped.
			if (mesh.MaterialOverride is Material overridden)
			{
				mesh.MaterialOverride = Copy(overridden);
				continue;
			}
			// Every surface, not surface 0: imported kits carry their own
			// per-surface materials; a surface without a material is left
			// as it is.
			for (int surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++)
			{
				if (mesh.GetActiveMaterial(surface) is Material painted)
				{
					mesh.SetSurfaceOverrideMaterial(surface, Copy(painted));
				}
			}
		}
		return [.. copies.Values];
	}

	#region Builders
	/// <summary>Housing: a ground hall with a porch and lit entrance, a
	/// team-colour band over the first floor, and a tower of alternating
	/// floors with a roof slab and cap.</summary>
	private static void Housing(Node3D r, float s, Material a)
	{
		float P(float q) => q / 16f * s;
		MeshNode Block(float x0, float x1, float y0, float y1, float z0, float z1, Material m) =>
			Box(r, new Vector3(P(x1 - x0), y1 - y0, P(z1 - z0)), new Vector3(P((x0 + x1) / 2f), (y0 + y1) / 2f, P((z0 + z1) / 2f)), m);

		Block(-7.7f, 7.7f, 0f, 0.3f, -7.7f, 7.7f, Concrete);
		Block(-7.4f, 7.4f, 0.3f, 4.5f, -4.4f, 7.4f, Concrete);
		foreach (float side in new float[] { -1f, 1f })
		{
			Block(side < 0f ? -7.4f : 2.6f, side < 0f ? -2.6f : 7.4f, 0.3f, 4.5f, -6f, -4.4f, Concrete);
		}
		Block(-2.6f, 2.6f, 3.7f, 4.5f, -6f, -4.4f, Concrete);
		foreach (float z in new float[] { -3.2f, 0.8f, 4.8f })
		{
			foreach (float side in new float[] { -1f, 1f })
			{
				Block(side < 0f ? -7.7f : 7.4f, side < 0f ? -7.4f : 7.7f, 0.3f, 4.5f, z - 0.5f, z + 0.5f, Concrete);
			}
		}
		foreach (float x in new float[] { -4.4f, 0f, 4.4f })
		{
			Block(x - 0.5f, x + 0.5f, 0.3f, 4.5f, 7.4f, 7.7f, Concrete);
		}
		Block(-2.6f, 2.6f, 0.3f, 3.7f, -4.44f, -4.4f, Dark); // entrance
		Block(-2.6f, 2.6f, 0.3f, 0.36f, -7.6f, -4.44f, Dark);
		// Porch walls, angled outward.
		foreach (float side in new float[] { -1f, 1f })
		{
			float half = 1.3f;
			float angle = Mathf.Pi / 6f;
			Box(r, new Vector3(P(2f * half), 3.4f, P(0.35f)), new Vector3(side * P(2.6f + half * Mathf.Cos(angle)), 2f, P(-6f - half * Mathf.Sin(angle))), Panel, side * angle);
		}
		Block(-3f, 3f, 3.9f, 4.3f, -7f, -6f, Panel); // porch canopy
		Block(-2.5f, 2.5f, 4.3f, 4.4f, -6.9f, -6.1f, LampOn).Name = "Lamp_State_0";
		Block(-6f, 6f, 4.5f, 7.3f, -4.4f, 6.2f, Concrete);
		Block(-6f, 6f, 7.3f, 7.36f, -4.4f, 6.2f, a); // team-colour band
		Block(-5f, 5f, 7.36f, 9.5f, -2.8f, 5.2f, Concrete);
		// Tower: four floors, wider and narrower in turn, with slabs between.
		float level = 9.5f;
		for (int floor = 0; floor < 4; floor++)
		{
			bool wide = floor % 2 == 0;
			Block(wide ? -4.4f : -4f, wide ? 4.4f : 4f, level, level + 4.4f, wide ? -1.4f : -1.8f, wide ? 4.4f : 4.8f, Dark);
			level += 4.4f;
			if (floor == 3)
			{
				break;
			}
			Block(-3.8f, 3.8f, level, level + 0.5f, -1.2f, 4.2f, Dark);
			level += 0.5f;
		}
		Block(-3.7f, 3.7f, 28.6f, 28.75f, -1.5f, 4.5f, Dark);
		Block(-1.6f, 1.6f, 28.75f, 30f, 0.4f, 2.6f, Concrete);
	}

	/// <summary>City services: an office block with a lit roof and team
	/// band, two tanks joined by pipes, pipe racks, and a power link box
	/// with its <c>M_LinkPower</c> anchor.</summary>
	private static void CityServices(Node3D r, float sx, float sz, Material a)
	{
		bool alongX = sx >= sz;
		float len = Mathf.Max(sx, sz);
		float wid = Mathf.Min(sx, sz);
		float k = Mathf.Min(len / 12f, wid / 8f);
		float X(float m) => m / 12f * len;
		float Z(float m) => m / 8f * wid;
		Vector3 L(float along, float y, float across) =>
			alongX ? new Vector3(along, y, across) : new Vector3(across, y, along);
		MeshNode Block(float a0, float a1, float y0, float y1, float c0, float c1, Material m) =>
			Box(r, L(X(a1 - a0), y1 - y0, Z(c1 - c0)), L(X((a0 + a1) / 2f), (y0 + y1) / 2f, Z((c0 + c1) / 2f)), m);
		void Pipe(float a0, float a1, float y, float across, float radius, Material m) =>
			Cyl(r, radius * k, radius * k, X(a1 - a0), L(X((a0 + a1) / 2f), y, Z(across)), m, 10).Rotation =
				alongX ? new Vector3(0f, 0f, Mathf.Pi / 2f) : new Vector3(Mathf.Pi / 2f, 0f, 0f);

		Block(-5.72f, 5.72f, 0f, 0.3f, -3.8f, 3.8f, Concrete);
		Block(-5.5f, -1.6f, 0.3f, 4.1f, -3.4f, 3.4f, Panel); // office block
		Block(-4.3f, -2.3f, 0.3f, 3.1f, -3.5f, -3.4f, Dark); // door
		Block(-5.6f, -1.5f, 4.1f, 4.3f, -3.5f, 3.5f, Dark);
		Block(-5.6f, -4.4f, 4.3f, 4.36f, -3.5f, 3.5f, a);
		Block(-3.2f, -2f, 4.3f, 4.4f, 1f, 2.2f, LampOn).Name = "Lamp_State_0";
		Block(-3.4f, -1.8f, 4.3f, 5f, -2.6f, -1f, Panel);
		foreach (float tank in new float[] { 0.9f, 4.1f })
		{
			Cyl(r, 1.6f * k, 1.6f * k, 3.2f, L(X(tank), 1.9f, Z(0.9f)), Panel, 20);
			Cyl(r, 1.6f * k, 1.6f * k, 0.06f, L(X(tank), 3.53f, Z(0.9f)), a, 20);
		}
		Pipe(-1.6f, 4.1f, 2.6f, 0.9f, 0.3f, Dark);
		foreach (float rack in new float[] { 0.2f, 2.6f, 5f })
		{
			Block(rack - 0.15f, rack + 0.15f, 0.3f, 2f, -3.1f, -1.3f, Dark);
		}
		foreach (float run in new float[] { -2.65f, -1.75f })
		{
			Pipe(-1.6f, 5.3f, 2.2f, run, 0.2f, Panel);
		}
		Block(4.3f, 5.5f, 0.3f, 1.6f, 2.65f, 3.55f, Dark); // power link box
		r.AddChild(new Node3D { Name = "M_LinkPower", Position = L(X(4.9f), 1.6f, Z(3.1f)) });
	}

	/// <summary>The sentry turret: a stepped round base with a team ring, a
	/// turning <c>Head</c> with a team dome and a lamp, and pitching
	/// <c>Barrels</c> carrying the <c>M_Muzzle_L</c>/<c>M_Muzzle_R</c>
	/// anchors.</summary>
	private static void SentryTurret(Node3D r, Material a)
	{
		Box(r, new Vector3(7.68f, 0.3f, 7.68f), new Vector3(0f, 0.15f, 0f), Concrete);
		Cyl(r, 3.6f, 3.6f, 0.4f, new Vector3(0f, 0.5f, 0f), Concrete, 24);
		Cyl(r, 3.2f, 3.2f, 0.5f, new Vector3(0f, 0.95f, 0f), Concrete, 24);
		Cyl(r, 3.2f, 2.45f, 0.02f, new Vector3(0f, 1.21f, 0f), a, 24);
		Cyl(r, 2.4f, 2.4f, 0.3f, new Vector3(0f, 1.35f, 0f), Panel, 24);
		Node3D head = new() { Name = "Head", Position = new Vector3(0f, 1.5f, 0f) };
		r.AddChild(head);
		Cyl(head, 2f, 2f, 1.4f, new Vector3(0f, 0.7f, 0f), Dark, 20);
		Dome(head, 1.6f, new Vector3(0f, 1.4f, 0f), a);
		Box(head, new Vector3(1f, 0.1f, 1f), new Vector3(0f, 3f, 0f), LampOn);
		foreach (float x in new float[] { -0.9f, 0.9f })
		{
			Box(head, new Vector3(0.2f, 1f, 1.2f), new Vector3(x, 2f, -1.8f), Panel); // trunnion cheeks
		}
		Node3D barrels = new() { Name = "Barrels", Position = new Vector3(0f, 2f, -2f) };
		head.AddChild(barrels);
		Cyl(barrels, 0.5f, 0.5f, 1.6f, Vector3.Zero, Dark, 12).Rotation = new Vector3(0f, 0f, Mathf.Pi / 2f);
		foreach (float x in new float[] { -0.5f, 0.5f })
		{
			Cyl(barrels, 0.2f, 0.2f, 1.6f, new Vector3(x, 0f, -0.8f), Dark, 10).Rotation = new Vector3(Mathf.Pi / 2f, 0f, 0f);
			MeshNode muzzle = Cyl(barrels, 0.25f, 0.25f, 0.15f, new Vector3(x, 0f, -1.6f), Panel, 10);
			muzzle.Rotation = new Vector3(Mathf.Pi / 2f, 0f, 0f);
			muzzle.Name = x < 0f ? "M_Muzzle_L" : "M_Muzzle_R";
		}
		Box(r, new Vector3(0.8f, 0.6f, 0.8f), new Vector3(3f, 0.6f, 3f), Dark);
	}

	/// <summary>Name of the node a gun structure turns to aim sideways.</summary>
	public static string YawNode(StructureKind kind) =>
		kind == StructureKind.FieldBattery ? "Turntable" : "Head";

	/// <summary>Name of the node a gun structure tilts to aim up and down.</summary>
	public static string PitchNode(StructureKind kind) =>
		kind == StructureKind.FieldBattery ? "Barrel" : "Barrels";

	/// <summary>The field battery: a pad with an earth ring, a bunker with a
	/// lit roof, a power link box with its <c>M_LinkPower</c> anchor, and a
	/// <c>Turntable</c> carrying the pitching <c>Barrel</c> with its
	/// <c>M_Muzzle_0</c> anchor.</summary>
	private static void FieldBattery(Node3D r, Material a)
	{
		Box(r, new Vector3(11.6f, 0.3f, 11.6f), new Vector3(0f, 0.15f, 0f), Concrete);
		Add(r, new TorusMesh { InnerRadius = 3.4f, OuterRadius = 5.6f, Rings = 32, RingSegments = 8 }, new Vector3(0f, 0.3f, 0f), Concrete).Scale =
			new Vector3(1f, 1.1818181f, 1f);
		Box(r, new Vector3(2.6f, 2.2f, 1.8f), new Vector3(0f, 1.1f, 4.7f), Concrete); // bunker
		Box(r, new Vector3(1.6f, 1.4f, 0.12f), new Vector3(0f, 0.9f, 3.76f), Dark);
		Box(r, new Vector3(1f, 0.1f, 1f), new Vector3(0f, 2.25f, 4.7f), LampOn).Name = "Lamp_State_0";
		Box(r, new Vector3(0.8f, 0.6f, 0.8f), new Vector3(4.8f, 0.6f, 4.8f), Dark);
		r.AddChild(new Node3D { Name = "M_LinkPower", Position = new Vector3(4.8f, 0.9f, 4.8f) });
		Node3D turntable = new() { Name = "Turntable", Position = new Vector3(0f, 0.3f, 0f) };
		r.AddChild(turntable);
		Cyl(turntable, 3f, 3f, 0.9f, new Vector3(0f, 0.45f, 0f), Panel, 28);
		Cyl(turntable, 2.98f, 2.98f, 0.02f, new Vector3(0f, 0.91f, 0f), a, 28);
		foreach (float x in new float[] { -0.75f, 0.75f })
		{
			Box(turntable, new Vector3(0.4f, 3.8f, 2f), new Vector3(x, 2.8f, 0.4f), Panel); // cradle cheeks
		}
		Node3D barrel = new() { Name = "Barrel", Position = new Vector3(0f, 3.7f, 0.4f) };
		turntable.AddChild(barrel);
		Cyl(barrel, 0.225f, 0.3f, 4.8f, new Vector3(0f, 0f, -2.7f), Dark, 12).Rotation = new Vector3(Mathf.Pi / 2f, 0f, 0f);
		Cyl(barrel, 0.35f, 0.35f, 0.5f, new Vector3(0f, 0f, -5.35f), Panel, 12).Rotation = new Vector3(Mathf.Pi / 2f, 0f, 0f);
		Box(barrel, new Vector3(0.9f, 1f, 1.5f), new Vector3(0f, 0f, 0.45f), Dark); // breech
		foreach (float x in new float[] { -0.5f, 0.5f })
		{
			Box(barrel, new Vector3(0.1f, 0.3f, 0.3f), new Vector3(x, 0f, 0f), Panel);
		}
		barrel.AddChild(new Node3D { Name = "M_Muzzle_0", Position = new Vector3(0f, 0f, -5.6f) });
	}

	#endregion

	#region Imported models and animation hooks

	/// <summary>Whether a kind can be drawn, from a placeholder or an
	/// imported kit.</summary>
	public static bool Has(StructureKind kind) => Placeholders.Contains(kind) || Imported(kind);

	/// <summary>Where a kind's imported kit lives.</summary>
	public static string ModelPath(StructureKind kind) =>
		$"res://Assets/Structures/{kind}.gltf";

	/// <summary>Whether a model is currently drawn from its imported kit
	/// rather than the procedural placeholder.</summary>
	public static bool Imported(StructureKind kind) => Scene(kind) is not null;

	private static PackedScene? Scene(StructureKind kind)
	{
		if (Scenes.TryGetValue(kind, out PackedScene? scene))
		{
			return scene;
		}
		string path = ModelPath(kind);
		// Missing imports fall back rather than crash a viewer.
		scene = StructureCatalog.IsValid(kind) && ResourceLoader.Exists(path)
			? GD.Load<PackedScene>(path)
			: null;
		Scenes[kind] = scene;
		// The warning fires only for a file that is on disk but not imported; a file that is
		// simply absent stays silent.
		if (scene is null && Godot.FileAccess.FileExists(path))
		{
			GD.PushWarning(
				$"{path} is not imported; drawing the placeholder. Run tools/import-models.ps1, or godot --headless --path client/godot --import"
			);
		}
		return scene;
	}

	/// <summary>Builds a structure's model: from its imported kit when there
	/// is one, otherwise from its placeholder builder. The root carries the
	/// team colour and the footprint as metadata.</summary>
	public static Node3D Build(StructureKind kind, float sx, float sz, Color team, int rotation = 0)
	{
		Node3D root = new() { Name = kind.ToString() };
		root.SetMeta("vehicle_team_color", team);
		root.SetMeta(SizeMeta, new Vector2(sx, sz));
		PackedScene? scene = Scene(kind);
		if (scene is not null)
		{
			Import(root, scene, kind, sx, sz, team, rotation);
			return root;
		}
		StandardMaterial3D accent = Accent(team);
		float s = Mathf.Min(sx, sz);
		switch (kind)
		{
			case StructureKind.OutpostCore:
				OutpostCore(root, sx, sz, s, accent);
				break;
			case StructureKind.Extractor:
				Extractor(root, s, accent);
				break;
			case StructureKind.Depot:
				Depot(root, sx, sz, accent);
				break;
			case StructureKind.Generator:
				Generator(root, s, accent);
				break;
			case StructureKind.ResearchLab:
				ResearchLab(root, s, accent);
				break;
			case StructureKind.VehicleWorkshop:
				Workshop(root, sx, sz, accent);
				break;
			case StructureKind.SensorMast:
				SensorMast(root, s, accent);
				break;
			case StructureKind.HeavyGenerator:
				HeavyGenerator(root, sx, sz, s, accent);
				break;
			case StructureKind.LargeDepot:
				LargeDepot(root, sx, sz, accent);
				break;
			case StructureKind.VehicleBay:
				VehicleBay(root, sx, sz, accent);
				break;
			case StructureKind.ProcessingPlant:
				ProcessingPlant(root, sx, sz, accent);
				break;
			case StructureKind.Habitat:
				Habitat(root, sx, sz, accent);
				break;
			case StructureKind.AssemblyPlant:
				AssemblyPlant(root, sx, sz, accent);
				break;
			case StructureKind.CommandCore:
				CommandCore(root, s, accent);
				// The Command Core's animation is attached to its placeholder as well, so both
				// forms respond to docks and state.
				CommandCoreAnimation.Attach(root);
				break;
			case StructureKind.SentryTurret:
				SentryTurret(root, accent);
				break;
			case StructureKind.FieldBattery:
				FieldBattery(root, accent);
				break;
			case StructureKind.CityHousing:
				Housing(root, s, accent);
				break;
			case StructureKind.CityServices:
				CityServices(root, sx, sz, accent);
				break;
		}
		return root;
	}

	/// <summary>Builds a model's root from its imported kit: the declared
	/// footprint turns into a scale, a quarter turn swaps the axes, the
	/// materials are bound and the kind's animation is attached.</summary>
	private static void Import(Node3D root, PackedScene scene, StructureKind kind, float sx, float sz, Color team, int rotation)
	{
		Node3D model = scene.Instantiate<Node3D>();
		// A quarter-turn footprint swaps which side is which.
		bool turned = (rotation & 1) is not 0;
		float across = turned ? sz : sx;
		float along = turned ? sx : sz;
		FootprintSpec footprint = StructureCatalog.Get(kind).Footprint;
		// The kit is authored in half-metre units of its catalogue footprint. For example, 8 m
		// across on a footprint width of 2 gives a scale of 2 on x, and y takes the x scale too.
		float xz = across / (2f * footprint.Width);
		Vector3 scale = new(xz, xz, along / (2f * footprint.Depth));
		// Turn and scale together, composed over the kit's own transform.
		model.Transform = new Transform3D(
			Basis.FromEuler(new Vector3(0f, turned ? Mathf.Pi / 2f : 0f, 0f)) * Basis.FromScale(scale),
			Vector3.Zero
		) * model.Transform;
		root.AddChild(model);
		root.SetMeta(ImportedMeta, true);
		// The smaller axis scale is stored, so that parked units fit the tighter side of a
		// stretched kit.
		root.SetMeta(ScaleMeta, Mathf.Min(scale.X, scale.Z));
		root.SetMeta(TurnMeta, turned ? Mathf.Pi / 2f : 0f);
		// Materials are bound before the animations attach, so any meshes the animations add keep
		// their own materials.
		Dress(root, kind, team);
		if (kind == StructureKind.Extractor)
		{
			ExtractorAnimation.Attach(root);
		}
		if (kind == StructureKind.Depot)
		{
			DepotAnimation.Attach(root);
		}
		if (kind == StructureKind.Generator)
		{
			GeneratorAnimation.Attach(root);
		}
		if (kind == StructureKind.ResearchLab)
		{
			ResearchLabAnimation.Attach(root);
		}
		if (kind == StructureKind.VehicleWorkshop)
		{
			VehicleWorkshopAnimation.Attach(root);
		}
		if (kind == StructureKind.OutpostCore)
		{
			AnchorholdAnimation.Attach(root);
		}
		if (kind == StructureKind.ProcessingPlant)
		{
			ProcessingPlantAnimation.Attach(root);
		}
		if (kind == StructureKind.CommandCore)
		{
			CommandCoreAnimation.Attach(root);
		}
		if (kind == StructureKind.SensorMast)
		{
			SensorMastAnimation.Attach(root);
		}
		if (kind == StructureKind.VehicleBay)
		{
			VehicleBayAnimation.Attach(root);
		}
		if (kind == StructureKind.AssemblyPlant)
		{
			AssemblyPlantAnimation.Attach(root);
		}
	}

	public static ExtractorAnimation? Extraction(Node model) =>
		model.FindChild(nameof(ExtractorAnimation), recursive: true, owned: false)
			as ExtractorAnimation;

	public static DepotAnimation? Storage(Node model) =>
		model.FindChild(nameof(DepotAnimation), recursive: true, owned: false) as DepotAnimation;

	public static GeneratorAnimation? Generation(Node model) =>
		model.FindChild(nameof(GeneratorAnimation), recursive: true, owned: false)
			as GeneratorAnimation;

	public static ResearchLabAnimation? Research(Node model) =>
		model.FindChild(nameof(ResearchLabAnimation), recursive: true, owned: false)
			as ResearchLabAnimation;

	public static VehicleWorkshopAnimation? WorkshopProduction(Node model) =>
		model.FindChild(nameof(VehicleWorkshopAnimation), recursive: true, owned: false)
			as VehicleWorkshopAnimation;

	public static AnchorholdAnimation? Outpost(Node model) =>
		model.FindChild(nameof(AnchorholdAnimation), recursive: true, owned: false)
			as AnchorholdAnimation;

	public static ProcessingPlantAnimation? Processing(Node model) =>
		model.FindChild(nameof(ProcessingPlantAnimation), recursive: true, owned: false)
			as ProcessingPlantAnimation;

	public static CommandCoreAnimation? Command(Node model) =>
		model.FindChild(nameof(CommandCoreAnimation), recursive: true, owned: false)
			as CommandCoreAnimation;

	public static SensorMastAnimation? Sensing(Node model) =>
		model.FindChild(nameof(SensorMastAnimation), recursive: true, owned: false)
			as SensorMastAnimation;

	public static VehicleBayAnimation? Bay(Node model) =>
		model.FindChild(nameof(VehicleBayAnimation), recursive: true, owned: false)
			as VehicleBayAnimation;

	public static AssemblyPlantAnimation? Assembly(Node model) =>
		model.FindChild(nameof(AssemblyPlantAnimation), recursive: true, owned: false)
			as AssemblyPlantAnimation;

	/// <summary>Turns a placeholder drum an eighth of a revolution per second
	/// while the structure runs and is busy.</summary>
	public static void TurnPlaceholderDrum(Node3D drum, PublicState state, double delta)
	{
		if (!drum.HasMeta(PlaceholderDrumMeta) || !state.Running || !state.Busy)
		{
			return;
		}

		const float revolutionsPerSecond = 0.125f;
		drum.RotateObjectLocal(
			Vector3.Up,
			(float)(delta * revolutionsPerSecond * System.Math.PI * 2)
		);
	}

	/// <summary>The processing plant: two machine halls with team bands, a
	/// row of separators, a turning drum, two recipe lamps, product bins and
	/// a stack with a lamp at its top.</summary>
	private static void ProcessingPlant(Node3D r, float sx, float sz, Material a)
	{
		bool alongX = sx >= sz;
		Vector3 L(float along, float y, float across) =>
			alongX ? new Vector3(along, y, across) : new Vector3(across, y, along);
		float longer = Mathf.Max(sx, sz);
		float shorter = Mathf.Min(sx, sz);
		Box(r, L(longer * 0.94f, 0.4f, shorter * 0.9f), new Vector3(0f, 0.2f, 0f), Concrete);
		foreach (float across in new float[] { -0.4f, 0.4f })
		{
			Box(r, L(longer * 0.14f, 3f, shorter * 0.8f), L(longer * across, 1.9f, 0f), Panel); // machine hall
			Box(r, L(longer * 0.15f, 0.3f, shorter * 0.82f), L(longer * across, 3.55f, 0f), a); // team cladding band
		}
		for (int separator = 0; separator < 3; separator++)
		{
			Box(r, new Vector3(1.5f, 2.2f, 1.5f), L(-longer * 0.24f + separator * 1.8f, 2.3f, shorter * 0.2f), Panel); // separator housing
			Box(r, new Vector3(1.6f, 0.4f, 1.6f), L(-longer * 0.24f + separator * 1.8f, 3.6f, shorter * 0.2f), Dark); // drum nozzle
		}
		MeshNode drum = Cyl(
			r,
			shorter * 0.17f,
			shorter * 0.17f,
			longer * 0.26f,
			L(longer * 0.02f, 1.9f, -shorter * 0.12f),
			Panel,
			14
		);
		drum.Name = "Drum";
		drum.Rotation = alongX ? new Vector3(0f, 0f, Mathf.Pi / 2f) : new Vector3(Mathf.Pi / 2f, 0f, 0f);
		// The drum turns while the plant is busy.
		drum.SetMeta(PlaceholderDrumMeta, true);
		Box(r, L(longer * 0.24f, 0.3f, shorter * 0.6f), L(longer * 0.17f, 3.1f, 0f), Dark); // nozzle plate
		// Recipe lamps, one per recipe slot.
		Box(r, new Vector3(1f, 0.15f, 1f), L(longer * 0.11f, 3.3f, 0f), LampOn).SetMeta(RecipeMeta, 0);
		Box(r, new Vector3(1f, 0.15f, 1f), L(longer * 0.23f, 3.3f, 0f), LampOn).SetMeta(RecipeMeta, 1);
		foreach (float across in new float[] { -0.22f, 0.22f })
		{
			Cyl(r, 1f, 1f, 2.6f, L(longer * 0.3f, 1.7f, shorter * across), Panel, 12); // bin drum
			Dome(r, 1f, L(longer * 0.3f, 3f, shorter * across), Dark);
		}
		Cyl(r, 0.3f, 0.42f, 10f, L(longer * 0.42f, 5.4f, -shorter * 0.3f), Dark, 10); // stack
		Cyl(r, 0.5f, 0.5f, 0.4f, L(longer * 0.42f, 10.6f, -shorter * 0.3f), LampOn, 12); // exhaust beacon
	}

	/// <summary>The habitat: a long two-tier hall with team bands,
	/// clerestory lamps along both sides, and a roof beacon lit while the
	/// habitat is busy.</summary>
	private static void Habitat(Node3D r, float sx, float sz, Material a)
	{
		bool alongX = sx >= sz;
		Vector3 L(float along, float y, float across) =>
			alongX ? new Vector3(along, y, across) : new Vector3(across, y, along);
		float longer = Mathf.Max(sx, sz);
		float shorter = Mathf.Min(sx, sz);
		float span = longer * 0.967f;
		float width = shorter * 0.96f;
		float brim = shorter * 0.41f;
		float brimThickness = shorter * 0.15f;
		float clerestoryBeat = shorter * 0.125f;
		Box(r, L(span, 0.3f, width), new Vector3(0f, 0.15f, 0f), Concrete);
		Vector3 core = new(0f, 1.8f, 0f);
		Box(r, L(span, 3f, width), core, Panel);
		foreach (float side in new float[] { -1f, 1f })
		{
			Box(r, L(span, 0.12f, brimThickness), L(0f, 3.36f, side * (width / 2f - brimThickness / 2f)), a); // team cladding band
			Node3D lamp = Box(r, L(span, 0.08f, clerestoryBeat / Mathf.Cos(Mathf.Pi / 6f)), L(0f, 3.69f, side * (brim / 2f + clerestoryBeat / 2f)), FinishedLamp);
			lamp.Rotation = alongX
				? new Vector3(side * Mathf.Pi / 6f, 0f, 0f)
				: new Vector3(0f, 0f, -side * Mathf.Pi / 6f);
		}
		Box(r, L(span, 3f, brim), new Vector3(0f, 4.8f, 0f), Panel);
		Box(r, L(span, 0.15f, brim), new Vector3(0f, 6.375f, 0f), Dark); // brim plate
		// Roof beacon, lit while the habitat is busy.
		MeshNode beacon = Add(
			r,
			new PrismMesh { Size = new Vector3(shorter * 0.3f, 0.55f, longer * 0.8f) },
			new Vector3(0f, 6.725f, 0f),
			LampOn
		);
		beacon.SetMeta(BusyMeta, true);
		if (alongX)
		{
			beacon.Rotation = new Vector3(0f, Mathf.Pi / 2f, 0f);
		}
	}

	/// <summary>The assembly plant: an enclosed hall with sawtooth skylights,
	/// team cladding bands, a lobby at the door with busy lamps, and a
	/// gantry <c>Crane</c> that runs between its rest and reach positions.</summary>
	private static void AssemblyPlant(Node3D r, float sx, float sz, Material a)
	{
		bool alongX = sx >= sz;
		float len = Mathf.Max(sx, sz);
		float wid = Mathf.Min(sx, sz);
		float X(float m) => m / 20f * len;
		float Z(float m) => m / 12f * wid;
		Vector3 L(float along, float y, float across) =>
			alongX ? new Vector3(along, y, across) : new Vector3(across, y, along);
		Box(r, L(X(19.44f), 0.3f, Z(11.6f)), new Vector3(0f, 0.15f, 0f), Concrete);
		// Enclosed hall.
		Box(r, L(X(12f), 7f, Z(11.2f)), L(X(3.6f), 3.8f, 0f), Panel);
		// Sawtooth skylight: one prism and one glass face per section.
		foreach (float section in new float[] { -2.4f, 1.6f, 5.6f })
		{
			MeshNode window = Add(r, new PrismMesh { Size = new Vector3(X(4f), 2.7f, Z(8.6f)), LeftToRight = 0f }, L(X(section + 2f), 8.65f, 0f), Panel);
			if (!alongX)
			{
				window.Rotation = new Vector3(0f, -Mathf.Pi / 2f, 0f);
			}
			Box(r, L(0.08f, 2.5f, Z(8.4f)), L(X(section) - 0.05f, 8.6f, 0f), Glass);
		}
		foreach (float side in new float[] { -1f, 1f })
		{
			float lamp = side * Z(5.05f);
			// Team cladding band along the wall top.
			Box(r, L(X(12.12f), 0.12f, Z(1.5f)), L(X(3.66f), 7.36f, lamp), a);
			// Lobby at the plant door: a beam with a team band, posts either
			// side, and a canopy with a busy lamp.
			Box(r, L(X(7.32f), 1f, Z(1.5f)), L(X(-6.06f), 9.5f, lamp), Dark);
			Box(r, L(X(7.32f), 0.12f, Z(1.5f)), L(X(-6.06f), 10.06f, lamp), a);
			foreach (float post in new float[] { -9.45f, -2.65f })
			{
				Box(r, new Vector3(0.5f, 8.7f, 0.5f), L(X(post), 4.65f, side * Z(5.5f)), Dark);
			}
			Box(r, L(0.2f, 4f, Z(4f)), L(X(-2.4f) - 0.1f, 2.3f, side * Z(2.2f)), Dark);
			Box(r, L(X(1.5f), 0.2f, Z(4f)), L(X(-3.15f), 4.6f, side * Z(2.2f)), Panel);
			Box(r, new Vector3(1f, 0.1f, 1f), L(X(-3.15f), 4.75f, side * Z(2.2f)), LampOn).SetMeta(BusyMeta, true);
		}
		// Gantry crane across the hall.
		Node3D crane = new() { Name = "Crane", Position = L(X(-8.7f), 10f, 0f) };
		r.AddChild(crane);
		Box(crane, L(1f, 0.8f, Z(11.2f)), new Vector3(0f, 0.6f, 0f), Panel);
		foreach (float side in new float[] { -1f, 1f })
		{
			Box(crane, L(X(2f), 0.4f, Z(1.5f)), L(0f, 0.2f, side * Z(5.05f)), Dark); // trolley truck
		}
		Box(crane, new Vector3(1.2f, 0.8f, 1.2f), new Vector3(0f, -0.2f, 0f), Dark); // cab
		crane.SetMeta(CraneRestMeta, crane.Position);
		crane.SetMeta(CraneReachMeta, L(X(-4.5f), 10f, 0f));
	}

	/// <summary>The Command Core: a base block with two doors, a roof
	/// parapet and team-colour roof plates, an octagonal upper block ringed
	/// by a lamp band, a mast with a beacon, and a <c>Dish</c>.</summary>
	private static void CommandCore(Node3D r, float e, Material a)
	{
		float P(float v) => v / 16f * e;
		Box(r, new Vector3(P(15.5f), 5f, P(11.5f)), new Vector3(0f, 2.5f, 0f), Concrete);
		foreach (float z in new float[] { -1f, 1f })
		{
			foreach (float x in new float[] { -1f, 1f })
			{
				Box(
					r,
					new Vector3(P(4.55f), 5f, P(2f)),
					new Vector3(x * P(5.475f), 2.5f, z * P(6.75f)),
					Concrete
				);
			}
			Box(
				r,
				new Vector3(P(6.4f), 2.3f, P(2f)),
				new Vector3(0f, 3.85f, z * P(6.75f)),
				Concrete
			);
			Box(
				r,
				new Vector3(P(6.4f), 0.3f, P(2f)),
				new Vector3(0f, 0.15f, z * P(6.75f)),
				Dark
			);
			Box(
				r,
				new Vector3(P(6.4f), 2.4f, P(0.04f)),
				new Vector3(0f, 1.5f, z * P(5.77f)),
				Dark
			);
			Node3D door =
				new()
				{
					Name = z < 0f ? "Door_0" : "Door_1",
					Position = new Vector3(0f, 0.3f, z * P(5.85f)),
				};
			r.AddChild(door);
			Box(door, new Vector3(P(6f), 2.4f, P(0.15f)), new Vector3(0f, 1.2f, 0f), Dark);
		}

		// Parapet along the roof edge.
		foreach (float side in new float[] { -1f, 1f })
		{
			Box(r, new Vector3(P(15.5f), 0.5f, P(0.4f)), new Vector3(0f, 5.25f, side * P(7.55f)), Concrete);
			Box(r, new Vector3(P(0.4f), 0.5f, P(14.7f)), new Vector3(side * P(7.55f), 5.25f, 0f), Concrete);
		}

		// Team-colour roof plates, one per quarter.
		foreach ((float x, float z, float yaw) in new (float, float, float)[]
		{
			(-1f, 1f, 0f),
			(1f, 1f, Mathf.Pi / 2f),
			(1f, -1f, Mathf.Pi),
			(-1f, -1f, 3f * Mathf.Pi / 2f),
		})
		{
			Add(
				r,
				new PrismMesh
				{
					Size = new Vector3(P(6f), P(6f), 0.08f),
					LeftToRight = 0f,
				},
				new Vector3(x * P(4.35f), 5.04f, z * P(4.35f)),
				a
			).Rotation = new Vector3(-Mathf.Pi / 2f, yaw, 0f);
		}

		// Octagonal upper block.
		Box(
			r,
			new Vector3(P(10.2f), 7f, P(10.2f)),
			new Vector3(0f, 8.5f, 0f),
			Panel,
			Mathf.Pi / 4f
		);

		// Lamp band around the upper block, one strip per diagonal.
		for (int face = 0; face < 4; face++)
		{
			float angle = Mathf.Pi / 4f + face * Mathf.Pi / 2f;
			Vector3 outward = new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
			Vector3 along = new(-Mathf.Sin(angle), 0f, Mathf.Cos(angle));
			Box(
				r,
				new Vector3(P(9.2f), 0.1f, P(1f)),
				outward * P(4.6f) + along * P(0.5f) + new Vector3(0f, 12.05f, 0f),
				LampOn,
				-(angle + Mathf.Pi / 2f)
			);
		}

		// Mast with its beacon.
		Box(r, new Vector3(P(2f), 0.5f, P(2f)), new Vector3(0f, 12.25f, 0f), Dark);
		Cyl(r, 0.12f, 0.18f, 1.1f, new Vector3(0f, 13.05f, 0f), Dark, 6);
		Box(r, new Vector3(P(1f), 0.4f, P(1f)), new Vector3(0f, 13.8f, 0f), FinishedLamp);
		Node3D dish = new() { Name = "Dish", Position = new Vector3(0f, 13.2f, 0f) };
		r.AddChild(dish);
		Box(dish, new Vector3(0.15f, 0.15f, P(2.3f)), new Vector3(0f, 0f, -P(1.15f)), Dark);
		Cyl(dish, P(1.5f), P(0.3f), 0.1f, new Vector3(0f, 0f, -P(2.3f)), Panel).Rotation =
			new Vector3(-Mathf.Pi / 6f, 0f, 0f);
	}

	/// <summary>Runs a crane between its rest and reach positions while
	/// building, pausing at either end; when building stops it returns to
	/// rest. The motion state is kept in the crane's metadata.</summary>
	public static void MoveCrane(Node3D crane, bool building, double delta)
	{
		if (!crane.HasMeta(CraneRestMeta))
		{
			return;
		}
		Vector3 rest = (Vector3)crane.GetMeta(CraneRestMeta);
		Vector3 reach = (Vector3)crane.GetMeta(CraneReachMeta);
		Vector3 seen = crane.HasMeta(CraneStateMeta)
			? (Vector3)crane.GetMeta(CraneStateMeta)
			: new Vector3(0f, 1f, CranePause);
		float progress = seen.X;
		float direction = seen.Y;
		float pause = seen.Z;
		// The step is a fraction of the rest-to-reach run, so the crane moves at CraneSpeed times
		// that distance per second whatever the distance. The 0.01 floor stops a division by zero
		// when rest and reach coincide.
		float step = (float)delta * CraneSpeed / Mathf.Max(0.01f, rest.DistanceTo(reach));
		if (!building)
		{
			// At rest with building stopped there is nothing to do, and the state metadata is left
			// as it is.
			if (progress == 0f)
			{
				return;
			}
			progress = Mathf.Max(0f, progress - step);
			// While it returns, the state is reset so that the next build starts outward after a
			// full pause.
			direction = 1f;
			pause = CranePause;
		}
		else if (pause > 0f)
		{
			pause -= (float)delta;
		}
		else
		{
			progress += direction * step;
			// On reaching either end the progress is clamped to 0..1, the direction flips and the
			// pause starts again.
			if (progress >= 1f || progress <= 0f)
			{
				progress = Mathf.Clamp(progress, 0f, 1f);
				direction = -direction;
				pause = CranePause;
			}
		}
		crane.SetMeta(CraneStateMeta, new Vector3(progress, direction, pause));
		crane.Position = rest.Lerp(reach, progress);
	}

	/// <summary>The scale an import applied to a model, or 1 for a
	/// placeholder.</summary>
	public static float ImportScale(Node3D model) =>
		model.HasMeta(ScaleMeta) ? model.GetMeta(ScaleMeta).AsSingle() : 1f;

	/// <summary>Shows the units parked at a structure: at the kit's
	/// <c>M_Dock_n</c> markers where there are any, in the garage when the
	/// kit has an entry and an interior marker, otherwise on stands. Dock
	/// lamps light for taken docks. Nothing shows while the structure is
	/// still a construction site.</summary>
	public static void ShowParked(Node node, StructureKind kind, UnitKind[] parked)
	{
		Node3D? root = node.FindChild(kind.ToString(), recursive: true, owned: false) as Node3D;
		if (root is null || !root.HasMeta(SizeMeta))
		{
			return;
		}
		// The previous parked set is freed before anything else, so a call that returns early
		// below, on a construction site or for the Command Core, still leaves no stale units
		// behind.
		root.GetNodeOrNull("Parked")?.Free();
		// Nothing is shown while any ancestor is a construction site; the walk runs up to the
		// scene root, not just to the direct parent.
		for (Node? at = root.GetParent(); at is not null; at = at.GetParent())
		{
			if (at is ConstructionSite)
			{
				return;
			}
		}
		// The bay animation gets the parked list before the Command Core check, so it runs for
		// every kind that carries one.
		Bay(root)?.ApplyParked(parked);
		if (kind == StructureKind.CommandCore)
		{
			return;
		}
		Vector2 size = root.GetMeta(SizeMeta).AsVector2();
		float sx = size.X;
		float sz = size.Y;
		bool imported = root.HasMeta(ImportedMeta);
		// Dock markers are only looked up on imported models; placeholders never have docks and
		// always fall through to stalls or stands.
		IReadOnlyDictionary<string, Vector3>? docks = imported ? Markers(root) : null;
		float scale = ImportScale(root);
		float turn = imported && root.HasMeta(TurnMeta) ? root.GetMeta(TurnMeta).AsSingle() : 0f;
		bool garage = docks is not null && docks.ContainsKey("M_GarageEntry") && docks.ContainsKey("M_GarageInterior");
		Node3D r = new() { Name = "Parked" };
		root.AddChild(r);
		if (imported)
		{
			foreach (MeshNode mesh in Meshes(root))
			{
				if (mesh.HasMeta(PadMeta))
				{
					int pad = mesh.GetMeta(PadMeta).AsInt32();
					// A pad lamp lights when the parked list reaches past its index; a pad index
					// counts from zero, so pad 2 lights once three or more units are parked.
					mesh.MaterialOverride = parked.Length > pad || parked.Length > pad + 4 ? LampOn : LampOff;
				}
			}
		}
		if (kind == StructureKind.VehicleBay)
		{
			Vector3[] stalls = Corners(sx * 0.2f, sz * 0.2f)
				.Select(corner => new Vector3(corner.x - sx * 0.05f, 0f, corner.z))
				.ToArray();
			if (!imported)
			{
				for (int i = 0; i < stalls.Length; i++)
				{
					// A stall shows its lamp as taken once the parked list reaches its index, so
					// with four stalls, three parked units light stalls 0, 1 and 2 and leave stall
					// 3 dark.
					bool taken = parked.Length > i || parked.Length > i + stalls.Length;
					Box(r, new Vector3(0.6f, 0.08f, 0.6f), stalls[i] + new Vector3(sx * 0.12f, 0.42f, sz * 0.12f), taken ? FinishedLamp : LampOff);
				}
			}
			for (int i = 0; i < parked.Length; i++)
			{
				Vector3 body = BodySize(parked[i]);
				if (AtDock(i, parked[i], body))
				{
					continue;
				}
				// The first round fills the stalls; the rest park smaller
				// beside them.
				bool first = i < stalls.Length;
				float fit = first ? 1f : 0.8f;
				Vector3 place = stalls[i % stalls.Length] + new Vector3(first ? -sx * 0.05f : sx * 0.05f, 0.4f + body.Y / 2f, 0f);
				if (!Stow(parked[i], place - new Vector3(0f, body.Y / 2f, 0f), body.Z * fit, body.X * fit, Mathf.Pi / 2f))
				{
					Box(r, body * fit, place, Panel);
					Box(r, new Vector3(body.X * 0.5f, 0.2f, body.Z * 0.8f), place + new Vector3(0f, body.Y / 2f + 0.1f, 0f), Dark);
				}
			}
			return;
		}
		for (int i = 0; i < parked.Length; i++)
		{
			Vector3 body = BodySize(parked[i]);
			if (AtDock(i, parked[i], body))
			{
				continue;
			}
			if (garage)
			{
				InGarage(i, parked[i]);
			}
			else
			{
				// Stands line up along the back edge at 0.2 of the width apart, centred on the
				// second unit: units 0, 1, 2 sit at -0.2, 0 and +0.2 of sx, and later ones carry
				// on past the edge.
				OnStand(parked[i], body, new Vector3((i - 1) * sx * 0.2f, 1f + body.Y / 2f, -sz * 0.4f));
			}
		}

		// Places the builder's stowed model when it is available.
		bool Stow(UnitKind unit, Vector3 bottom, float across, float along, float yaw)
		{
			// A stowed model is used only for the ground builder, only once the parked node is in
			// the tree and only when its imported art exists; every other case falls back to
			// boxes.
			if (unit != UnitKind.GroundBuilder || !r.IsInsideTree() || !ResourceLoader.Exists("res://Assets/Units/GroundBuilder.gltf"))
			{
				return false;
			}
			Color team = root.HasMeta("vehicle_team_color") ? root.GetMeta("vehicle_team_color").AsColor() : ShipModels.Own;
			Node3D? stowed = GroundBuilderModel.Stowed(r, team);
			if (stowed is null)
			{
				return false;
			}
			// The stowed builder is scaled evenly to the tighter of the two fits against its own
			// size, so it never spills over the slot it is given on either axis.
			float fit = Mathf.Min(across / 1.792f, along / 3.089f);
			// The model is placed from its base point, so the caller passes the bottom of the slot
			// rather than its centre.
			stowed.Transform = new Transform3D(new Basis(Vector3.Up, yaw).Scaled(new Vector3(fit, fit, fit)), bottom);
			r.AddChild(stowed);
			return true;
		}

		void OnStand(UnitKind unit, Vector3 body, Vector3 place)
		{
			if (Stow(unit, place - new Vector3(0f, body.Y / 2f, 0f), body.Z, body.X, Mathf.Pi / 2f))
			{
				return;
			}
			Box(r, body, place, Panel);
			Box(r, new Vector3(body.X * 0.5f, 0.2f, body.Z * 0.8f), place + new Vector3(0f, body.Y / 2f + 0.1f, 0f), Dark);
		}

		bool AtDock(int index, UnitKind unit, Vector3 body)
		{
			if (docks is null || !docks.TryGetValue("M_Dock_" + index, out Vector3 dock))
			{
				return false;
			}
			// Dock markers lie in the root frame after the import turn and scale, so the body is
			// scaled by the import scale and yawed by the stored import turn to line up with the
			// kit.
			if (Stow(unit, dock, body.Z * scale, body.X * scale, turn + Mathf.Pi / 2f))
			{
				return true;
			}
			Box(r, body * scale, dock + new Vector3(0f, body.Y * scale / 2f, 0f), Panel, turn);
			Box(r, new Vector3(body.X * 0.5f, 0.2f, body.Z * 0.8f) * scale, dock + new Vector3(0f, (body.Y + 0.1f) * scale, 0f), Dark, turn);
			return true;
		}

		void InGarage(int index, UnitKind unit)
		{
			// An apron stand that cannot be found for this index leaves the unit undrawn, with no
			// fallback to a stand.
			if (GarageApron.At(ToSim(docks!["M_GarageEntry"]), ToSim(docks["M_GarageInterior"]), index, unit, scale) is not GarageApron.Stand stand)
			{
				return;
			}
			// The box faces along the stand's outward direction, while the stowed model is yawed
			// the opposite way so that it faces into the garage.
			float yaw = Mathf.Atan2((float)stand.Out.X, (float)stand.Out.Z);
			float cap = 0.2f * (float)stand.Scale;
			Vector3 centre = ToGodot(stand.Centre);
			if (Stow(unit, centre - new Vector3(0f, (float)stand.Height / 2f, 0f), (float)stand.Across, (float)stand.Along, Mathf.Atan2(-(float)stand.Out.X, -(float)stand.Out.Z)))
			{
				return;
			}
			Box(r, new Vector3((float)stand.Across, (float)stand.Height, (float)stand.Along), centre, Panel, yaw);
			Box(r, new Vector3((float)stand.Across * 0.8f, cap, (float)stand.Along * 0.5f), centre + new Vector3(0f, (float)stand.Height / 2f + cap / 2f, 0f), Dark, yaw);
		}

		static Vector3 ToGodot(Vec3d v) => new((float)v.X, (float)v.Y, (float)v.Z);

		static Vec3d ToSim(Vector3 v) => new(v.X, v.Y, v.Z);

		static Vector3 BodySize(UnitKind unit) => ToGodot(GarageApron.Body(unit));
	}

	/// <summary>Lights a model's lamps from the structure's state and passes
	/// the state to its animations. Lamps are lit while running; a recipe
	/// lamp only for the lit recipe, a busy lamp only while busy.</summary>
	public static void ShowState(Node model, PublicState state)
	{
		foreach (Node node in model.FindChildren("*", "MeshInstance3D", recursive: true, owned: false))
		{
			// Only lamp-tagged meshes are touched. Pad lamps and the always-lit lamps carry no
			// lamp tag, so they keep what was last set on them.
			if (node is not MeshNode mesh || !mesh.HasMeta(LampMeta))
			{
				continue;
			}
			// A lamp is lit only while running; a recipe lamp also needs its slot to equal the lit
			// recipe, and a busy lamp also needs the busy state.
			bool lit = state.Running
				&& (!mesh.HasMeta(RecipeMeta) || mesh.GetMeta(RecipeMeta).AsInt32() == (int)state.LitRecipe)
				&& (!mesh.HasMeta(BusyMeta) || state.Busy);
			mesh.MaterialOverride = lit ? LampOn : LampOff;
		}
		Extraction(model)?.ApplySnapshot(true, state.Busy);
		Storage(model)?.ApplySnapshot(true, state.Running);
		Generation(model)?.ApplySnapshot(true, state.Busy);
		Research(model)?.ApplySnapshot(true, state.Busy);
		WorkshopProduction(model)?.ApplySnapshot(true, state.Busy);
		Processing(model)?.ApplySnapshot(true, state.Running && state.Busy);
		Command(model)?.ApplySnapshot(true, state.Running);
		Sensing(model)?.ApplySnapshot(true, state.Running);
		Bay(model)?.ApplySnapshot(true, state.Running);
		Assembly(model)?.ApplySnapshot(true, state.Running && state.Busy);
	}

	public static void ShowRollouts(Node model, ulong rollouts)
	{
		WorkshopProduction(model)?.ApplyRollouts(rollouts);
		Assembly(model)?.ApplyRollouts(rollouts);
	}

	public static void AimRollouts(Node model, Vector3 point)
	{
		Assembly(model)?.AimRollouts(point);
	}

	public static void ShowDocks(Node model, ulong docks, UnitKind[]? parked = null)
	{
		Outpost(model)?.ApplyDocks(docks);
		Command(model)?.ApplyDocks(docks);
		Bay(model)?.ApplyDocks(docks, parked);
	}
	#endregion

	#region Primitives
	private static (float x, float z)[] Corners(float x, float z) =>
		[(x, z), (-x, z), (x, -z), (-x, -z)];

	private static MeshInstance3D Box(
		Node3D p,
		Vector3 size,
		Vector3 at,
		Material m,
		float yaw = 0f
	)
	{
		MeshInstance3D node = Add(p, new BoxMesh { Size = size }, at, m);
		if (yaw != 0f)
		{
			node.Rotation = new Vector3(0f, yaw, 0f);
		}
		return node;
	}

	private static MeshInstance3D Cyl(
		Node3D p,
		float top,
		float bottom,
		float h,
		Vector3 at,
		Material m,
		int segments = 16,
		bool open = false
	) =>
		Add(
			p,
			new CylinderMesh
			{
				TopRadius = top,
				BottomRadius = bottom,
				Height = h,
				RadialSegments = segments,
				Rings = 1,
				CapTop = !open,
				CapBottom = !open,
			},
			at,
			m
		);

	private static MeshInstance3D Dome(Node3D p, float radius, Vector3 at, Material m) =>
		Add(
			p,
			new SphereMesh
			{
				Radius = radius,
				Height = radius,
				IsHemisphere = true,
				RadialSegments = 20,
				Rings = 6,
			},
			at,
			m
		);

	private static MeshInstance3D Ball(Node3D p, float radius, Vector3 at, Material m) =>
		Add(
			p,
			new SphereMesh
			{
				Radius = radius,
				Height = radius * 2f,
				RadialSegments = 10,
				Rings = 5,
			},
			at,
			m
		);

	private static MeshInstance3D Add(
		Node3D parent,
		Mesh mesh,
		Vector3 at,
		Material mat
	)
	{
		MeshInstance3D node = new() { Mesh = mesh, Position = at, MaterialOverride = mat };
		// Any mesh given the running lamp is tagged here, so that ShowState can switch it.
		// FinishedLamp is a separate instance of the same colour precisely so that it escapes this
		// tag and stays lit.
		if (mat == LampOn)
		{
			node.SetMeta(LampMeta, true);
		}
		parent.AddChild(node);
		return node;
	}

	private static StandardMaterial3D Mat(Color c, float rough, float metal = 0f) =>
		new()
		{
			AlbedoColor = c,
			Roughness = rough,
			Metallic = metal,
			CullMode = BaseMaterial3D.CullModeEnum.Disabled,
		};

	private static StandardMaterial3D Glow(Color c) =>
		new()
		{
			AlbedoColor = c,
			EmissionEnabled = true,
			Emission = c,
			EmissionEnergyMultiplier = 1.6f,
		};

	private static StandardMaterial3D Accent(Color c)
	{
		if (!Accents.TryGetValue(c, out StandardMaterial3D? mat))
		{
			Accents[c] = mat = Mat(c, 0.5f, metal: 0.1f);
		}
		return mat;
	}
	#endregion
}
