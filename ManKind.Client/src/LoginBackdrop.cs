using System;
using System.Collections.Generic;
using System.Linq;
using ManKind.Sim.Numerics;
using ManKind.Sim.Space;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;
using Godot;

namespace ManKind.Client;

/// <summary>
/// Serverless login-screen space backdrop from the offline star systems. Every system switch picks
/// another catalogue member from <see cref="StarSystems"/> and rebuilds its real layout in its own
/// world: no server, save, or connection participates. A camera orbits the system and the switches
/// fade through black.
/// </summary>
public partial class LoginBackdrop : SubViewportContainer
{
	/// <summary>Seconds one system stays on screen.</summary>
	public const double SystemSeconds = 30.0;
	/// <summary>Share of the layout's half side used as the camera's orbit radius.</summary>
	public const double OrbitShare = 2.0 / 3.0;
	/// <summary>One full turn takes ten system lifetimes.</summary>
	public const double OrbitRadiansPerSecond = 2.0 * double.Pi / (SystemSeconds * 10.0);
	/// <summary>Camera angle above the ecliptic: 32°.</summary>
	public const double Elevation = 32.0 * double.Pi / 180.0;

	private const double FadeSeconds = 0.65;

	/// <summary>Live belt for the current system, or null when it has none.</summary>
	private AsteroidBelt _asteroidBelt;

	/// <summary>Viewport with its own world that renders the system.</summary>
	private SubViewport _viewport;
	private Node3D _world;
	private Node3D _bodies;
	private Camera3D _camera;
	/// <summary>Above the preview (after it in the tree) so its colour reaches every pixel of it.</summary>
	private ColorRect _fade;
	private readonly System.Random _random = new();

	private readonly List<ShaderMaterial> _animated = [];
	private int _systemIndex;
	private double _elapsed;
	/// <summary>Wrapped at 600 s so shader time stays a small float.</summary>
	private double _clock;
	/// <summary>True once a switch has happened, so the displayed system fades in from black.</summary>
	private bool _switched;
	private double _startAngle = -(3.0 * double.Pi / 4.0);

	/// <summary>Orbit distance of the camera, in kilometres: the layout's half side times
	/// <see cref="OrbitShare"/>.</summary>
	public double OrbitRadiusKm { get; private set; }
	public ManKind.Sim.Systems.StarSystemDef CurrentSystem { get; private set; } = StarSystems.Haven;
	/// <summary>Current horizontal orbit angle in radians.</summary>
	public double OrbitAngle => _startAngle + _elapsed * OrbitRadiansPerSecond;
	/// <summary>Seconds elapsed inside the displayed system; resets on every switch.</summary>
	public double ElapsedInSystem => _elapsed;
	public Camera3D Camera => _camera;
	/// <summary>The viewport rendering the system, with its own world.</summary>
	public SubViewport PreviewViewport => _viewport;

	/// <summary>Fires after every system change with the new system's name.</summary>
	public event System.Action<string> SystemChanged;

	public override void _Ready()
	{
		MouseFilter = MouseFilterEnum.Ignore;
		FocusMode = FocusModeEnum.None;
		Stretch = true;
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		_viewport = new SubViewport
		{
			Name = "SystemViewport",
			OwnWorld3D = true,
			GuiDisableInput = true,
			HandleInputLocally = false,
			RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
			AudioListenerEnable2D = false,
			AudioListenerEnable3D = false,
		};
		AddChild(_viewport);
		_world = new Node3D { Name = "OfflineSystem" };
		_viewport.AddChild(_world);
		_camera = new Camera3D
		{
			Name = "OrbitCamera",
			Current = true,
			Far = 1200f,
			Near = 0.1f,
			Fov = 75f,
			Environment = SpaceLooks.Environment(),
		};
		_world.AddChild(_camera);
		_fade = new ColorRect { Name = "SystemFade", Color = Colors.Transparent, MouseFilter = MouseFilterEnum.Ignore };
		AddChild(_fade);
		_fade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		Resized += ResizePreview;
		VisibilityChanged += UpdateRendering;
		ResizePreview();
		// Every run starts on Haven's index in the catalogue; the first switch then leaves it.
		_systemIndex = StarSystems.All.ToList().FindIndex(s => s.Id == StarSystems.Haven.Id);
		ShowSystem();
		UpdateRendering();
	}

	/// <summary>
	/// Shrinks the preview by a whole factor so its render target stays within 1920×1080;
	/// the factor is always at least 1.
	/// </summary>
	private void ResizePreview()
	{
		// Rounds the larger overshoot up to a whole factor: a 3840×2160 container gives 2, and
		// 2560×1080 gives ceil(1.33) = 2. Anything at or below 1920×1080 stays at 1.
		StretchShrink = Math.Max(1, (int)Math.Ceiling(Math.Max(Size.X / 1920f, Size.Y / 1080f)));
	}

	/// <summary>
	/// Present and animate the local system only while its container is visible in the tree.
	/// When the container is hidden, the world is frozen in process and rendering both, so
	/// nothing a player cannot see is computed at all.
	/// </summary>
	private void UpdateRendering()
	{
		bool visible = IsVisibleInTree();
		// Hidden means nothing is drawn and, by SetProcess, nothing advances, so the clocks pause
		// together with the picture.
		_viewport.RenderTargetUpdateMode = visible ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
		SetProcess(visible);
	}

	public override void _Process(double delta) => Advance(delta);

	/// <summary>
	/// One frame of animation: clocks, camera orbit around the fixed centre, the switch every
	/// <see cref="SystemSeconds"/>, and the fades. Tests drive this directly.
	/// </summary>
	public void Advance(double delta)
	{
		// Drops zero, negative, NaN and infinite steps, and any call made before _Ready has built
		// the viewport, so the clocks never run backwards or turn non-finite.
		if (_viewport == null || !double.IsFinite(delta) || delta <= 0.0)
		{
			return;
		}
		_elapsed += delta;
		// The clock wraps every 600 s, so the cycle value sent to shaders climbs from 0 to 1 and
		// then jumps back to 0.
		_clock = (_clock + delta) % 600.0;
		// A loop rather than an if so that one long frame crossing several lifetimes still leaves
		// _elapsed below SystemSeconds, switching once per lifetime crossed.
		while (_elapsed >= SystemSeconds)
		{
			_elapsed -= SystemSeconds;
			if (StarSystems.All.Count > 1)
			{
				// Uniform over the other systems: a draw of the current one could show a "switch"
				// that switches nothing.
				int other = _random.Next(StarSystems.All.Count - 1);
				// Maps a draw over Count - 1 slots onto every index except the current one: draws
				// below the current index keep their value, the rest shift up by one. With 5
				// systems and current index 2, draws 0..3 give 0, 1, 3, 4.
				_systemIndex = other >= _systemIndex ? other + 1 : other;
			}
			// Every switch after the first starts the orbit from a random angle, while the first
			// system starts at the fixed -135°.
			_startAngle = _random.NextDouble() * 2.0 * double.Pi;
			_switched = true;
			ShowSystem();
		}
		ApplyCamera();

		_asteroidBelt?.Advance(delta);
		foreach (var material in _animated)
		{
			material.SetShaderParameter("cycle", (float)(_clock / 600.0));
		}

		// Symmetrical through-black crossfade: the old system fades out over its last
		// FadeSeconds and the new system fades in over its first FadeSeconds.
		double outFade = Math.Clamp((_elapsed - (SystemSeconds - FadeSeconds)) / FadeSeconds, 0.0, 1.0);
		// Before the first switch the opening system shows at once with no fade-in; afterwards
		// alpha falls from 1 to 0 over the first 0.65 s, so at 0.325 s it is 0.5.
		double inFade = _switched ? Math.Clamp(1.0 - _elapsed / FadeSeconds, 0.0, 1.0) : 0.0;
		// Taking the larger of the two alphas keeps the screen fully black at the moment of the
		// switch, where the fade-out ends at 1 and the fade-in starts at 1.
		_fade.Color = new Color(0.015f, 0.02f, 0.035f, (float)Math.Max(outFade, inFade));
	}

	private void ShowSystem()
	{
		// Remove first, then free the previous system's root with everything under it.
		if (_bodies != null)
		{
			_world.RemoveChild(_bodies);
			// Freed immediately, not queued, so the old bodies never share a rendered frame with
			// the new ones. It is detached first so the world no longer holds a freed child.
			_bodies.Free();
		}
		// The cleared list held the freed system's star and giant materials; only the new system's
		// materials are animated from here on.
		_animated.Clear();
		_bodies = new Node3D { Name = "SystemBodies" };
		_world.AddChild(_bodies);
		CurrentSystem = StarSystems.All[_systemIndex];
		SpaceSky.Apply(_camera.Environment, CurrentSystem);
		SpaceLayout layout = SpaceLayout.Of(CurrentSystem);
		// The layout is in metres and the scene in kilometres, the same /1000 used for every body
		// position below.
		OrbitRadiusKm = (layout.BoundsHalfSide / 1000.0) * OrbitShare;
		SpaceBody star = layout.Bodies.First(b => b.Body.Kind == BodyKind.Star);
		Vector3 starPos = Conv.ToGd(star.Centre) / 1000.0f;
		SpaceLooks.StarLook look = SpaceLooks.StarOf(star.Body);
		_bodies.AddChild(new OmniLight3D
		{
			Position = starPos,
			LightEnergy = look.LightEnergy,
			LightColor = look.Light,
			OmniRange = 2000.0f,
			OmniAttenuation = 0.2f,
		});

		foreach (SpaceBody spaceBody in layout.Bodies)
		{
			if (spaceBody.Body.Kind is BodyKind.Station or BodyKind.Asteroid)
			{
				continue; // stations are drawn below
			}
			var mesh = new MeshInstance3D
			{
				Name = spaceBody.Body.Id,
				Position = Conv.ToGd(spaceBody.Centre) / 1000.0f,
				Mesh = SpaceLooks.Sphere,
				Scale = Vector3.One * (float)(spaceBody.Radius / 1000.0),
			};
			switch (spaceBody.Body.Kind)
			{
				case BodyKind.Star:
					mesh.MaterialOverride = SpaceLooks.StarMaterial(spaceBody.Body);
					_animated.Add((ShaderMaterial)mesh.MaterialOverride);
					MeshInstance3D glow = new MeshInstance3D { Mesh = SpaceLooks.HaloQuad, MaterialOverride = SpaceLooks.HaloMaterial(spaceBody.Body), Scale = Vector3.One * 2.6f };
					mesh.AddChild(glow);
					break;
				case BodyKind.GasGiant:
					// The giant's material is given the direction from the giant to the station
					// when the system has one, and otherwise to the star.
					mesh.MaterialOverride = SpaceLooks.GiantMaterial(spaceBody.Body, (layout.Station?.Centre is { } coreSim ? Conv.ToGd(coreSim) / 1000.0f : starPos) - mesh.Position);
					_animated.Add((ShaderMaterial)mesh.MaterialOverride);
					mesh.AddChild(SpaceLooks.AirShell(SpaceLooks.GiantAir(spaceBody.Body), starPos, 1.0f));
					break;
				case BodyKind.Gate:
					// Ring so the gate has one readable orientation, set by the gate's axis.
					Vector3 axis = Conv.ToGd(layout.GateOf(spaceBody.Body.Id).Axis).Normalized();
					// The columns are X = up, Y = gate axis, Z = up × axis, so the torus's own Y
					// axis runs along the gate's axis. This assumes the axis is not parallel to
					// up.
					mesh.Basis = new Basis(Vector3.Up, axis, Vector3.Up.Cross(axis));
					// The gate ring is drawn at a fixed size, overriding the radius-based scale
					// set above.
					mesh.Scale = Vector3.One;
					mesh.Mesh = new TorusMesh { InnerRadius = 2.2f, OuterRadius = 3.0f, RingSegments = 12, Rings = 40 };
					mesh.MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.5f, 0.4f, 0.9f), Roughness = 0.8f };
					break;
				default:
					// Planets render as the terrain model on a small globe: height-coloured,
					// exactly the surface's own rule at a zoomed-out level.
					if (spaceBody.Body.PlanetId is { } planetId && Worlds.ById(planetId) is { } planet)
					{
						mesh.Mesh = SmallGlobe(planet);
						if (planet.LandFraction < 1.0)
						{
							mesh.AddChild(new MeshInstance3D { Mesh = SpaceLooks.SeaShell, MaterialOverride = SpaceLooks.Sea });
						}
						if (SpaceLooks.AirOf(planet) is { } air)
						{
							mesh.AddChild(SpaceLooks.AirShell(air, starPos, 1.0f));
						}
					}
					else
					{
						mesh.MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.38f, 0.40f, 0.45f), Roughness = 0.92f };
					}
					break;
			}
			_bodies.AddChild(mesh);
		}

		// Ring-field flecks live in this system's own root: freeing the previous one at the next
		// switch frees them too. A system without a ring field simply has none.
		_asteroidBelt = AsteroidBelt.Create(CurrentSystem);
		if (_asteroidBelt is { } belt)
		{
			_bodies.AddChild(belt);
		}
		if (layout.Station is { } stationFrame)
		{
			_bodies.AddChild(StationModels.Station(stationFrame).Root);
		}
		ApplyCamera();
		SystemChanged?.Invoke(CurrentSystem.Name);
	}

	private void ApplyCamera()
	{
		_camera.Position = new Vector3(
			(float)(Math.Cos(OrbitAngle) * OrbitRadiusKm),
			(float)((Math.Tan(Elevation) * OrbitRadiusKm)),
			(float)(Math.Sin(OrbitAngle) * OrbitRadiusKm));
		_camera.LookAt(Vector3.Zero, Vector3.Up);
	}

	/// <summary>The terrain model as a unit globe, vertex-coloured by the surface's height rule.</summary>
	private static ArrayMesh SmallGlobe(PlanetDefinition planet)
	{
		using var sphere = new SphereMesh { Radius = 1f, Height = 2f, RadialSegments = 48, Rings = 24 };
		Godot.Collections.Array arrays = sphere.GetMeshArrays();
		var vertices = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
		var colours = new Color[vertices.Length];
		var sampler = new TerrainSampler(planet);
		// Level estimation is done once per globe rather than once per vertex.
		TerrainLevels levels = sampler.EstimateLevels(8);
		for (int i = 0; i < vertices.Length; i++)
		{
			var unit = Conv.ToSim(vertices[i].Normalized());
			TerrainSample sample = sampler.Sample(unit, levels, true);
			float heightM = sample.HeightCm / 100f;
			colours[i] = PlanetSurface.BaseColor(planet, unit, heightM, sample.IsLand, sample.IsLava, sample.IsSteep);
			// True relief at globe scale: the height as a share of the planet radius.
			vertices[i] *= 1f + heightM / (float)planet.Radius;
		}
		arrays[(int)Mesh.ArrayType.Vertex] = vertices;
		arrays[(int)Mesh.ArrayType.Color] = colours;
		var mesh = new ArrayMesh();
		mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
		mesh.SurfaceSetMaterial(0, SpaceLooks.Globe);
		return mesh;
	}

	public override void _ExitTree()
	{
		// Unhooked so signals arriving after the node leaves the tree cannot reach handlers that
		// touch the viewport.
		Resized -= ResizePreview;
		VisibilityChanged -= UpdateRendering;
		// Stop rendering the preview.
		_viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
		_animated.Clear();
		SystemChanged = null;
	}
}
