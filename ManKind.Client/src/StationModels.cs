using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ManKind.Net;
using ManKind.Sim.Space;

namespace ManKind.Client;

/// <summary>
/// The station, drawn from <c>Assets/Stations/station.gltf</c>, whose parts
/// <c>tools/art/station/export_station.py</c> exports as named nodes, so code finds each moving part
/// and light by name. Where the gltf has not been imported, the placeholder draws instead.
/// </summary>
public static partial class StationModels
{
    public const string TinePath = "res://Assets/Stations/station.gltf";

    // Loaded once; null where the gltf cannot be loaded, and the placeholder draws instead.
    private static PackedScene? _tine;
    private static bool _tineTried;

    public static StationRig Station(StationFrame frame)
    {
        // The load is tried only once, so a missing gltf logs one error rather than one per
        // station drawn.
        if (!_tineTried)
        {
            _tineTried = true;
            _tine = ResourceLoader.Exists(TinePath) ? GD.Load<PackedScene>(TinePath) : null;
            if (_tine == null)
            {
                GD.PushError(TinePath
                    + " is not imported, so the space view draws the placeholder station: run tools/import-models.ps1,"
                    + " or godot --headless --path client/godot --import");
            }
        }
        return _tine == null ? Placeholder(frame) : Tine(frame, _tine);
    }

    // How far a door rises when fully open.
    public const float DoorTravel = 22.0f;

    // How far a clamp slides along its arm when fully extended.
    public const float ClampTravel = 2.8f;
    const float Bar = 4.0f;

    const float ShoulderFrom = 244f, HeadFrom = 258f;

    const float ShoulderHalfWidth = 32f, HeadBottom = -24f, HeadTop = 30f;

    /// <summary>
    /// The station from the imported model: its lights, doors, floors, clamps and beacons found by
    /// name, three points to a station. A missing light or clamp node throws.
    /// </summary>
    public static StationRig Tine(StationFrame frame, PackedScene scene)
    {
        var root = FrameNode(frame);
        var model = scene.Instantiate<Node3D>();
        // Only a missing light or clamp node throws; doors and floors are looked up directly and
        // may be absent.
        Node3D N(string name) => model.FindChild(name, recursive: true, owned: false) as Node3D
            ?? throw new InvalidOperationException(TinePath + " is missing " + name
                + ": re-run tools/art/station/export_station.py");
        model.Name = "Tine";
        root.AddChild(model);
        var rig = new StationRig(root, 3);
        for (int i = 0; i < 3; i++)
        {
            rig.CollarRings[i] = StationLight.Of(N($"CollarRing_{i}"));
            rig.CollarLights[i] = StationLight.Of(N($"CollarLights_{i}"));
            rig.FrameMaterials[i] = StationLight.Of(N($"HubFrame_{i}"));
            rig.LightsIn[i] = StationLight.Of(N($"HubLights_{i}_In"));
            rig.LightsOut[i] = StationLight.Of(N($"HubLights_{i}_Out"));
            rig.StatusIn[i] = StationLight.Of(N($"HubStatus_{i}_In"));
            rig.StatusOut[i] = StationLight.Of(N($"HubStatus_{i}_Out"));
            rig.DoorIn[i] = model.FindChild($"HubDoor_{i}_In", recursive: true, owned: false) as Node3D;
            rig.DoorOut[i] = model.FindChild($"HubDoor_{i}_Out", recursive: true, owned: false) as Node3D;
            rig.FloorIn[i] = Floor(model, $"HubFloor_{i}_In");
            rig.FloorOut[i] = Floor(model, $"HubFloor_{i}_Out");
            var clamp = N($"CollarClamp_{i}");
            rig.Clamps[i] = clamp;
            // The arm axis is given in station space, so it is turned by the inverse of every
            // basis between the model and the clamp's parent, making it a direction in the clamp's
            // own position space. Without this, clamps would slide along the wrong axis once the
            // export rotates or scales a parent.
            rig.ClampAxes[i] = (ModelBasis(model, clamp.GetParent()).Inverse() * Conv.ToGd(StationGeometry.ArmAxis(i))).Normalized();
        }
        // Beacons number twice the points, so this reads Beacon_0 to Beacon_5.
        for (int r = 0; r < rig.Beacons.Length; r++)
        {
            rig.Beacons[r] = StationLight.Of(N($"Beacon_{r}"));
        }
        return rig;
    }

    /// <summary>A floor light, dark and hidden to start with. A point with no floor node keeps none.</summary>
    static StationLight? Floor(Node model, string name)
    {
        if (model.FindChild(name, recursive: true, owned: false) is not Node3D node) return null;
        var light = StationLight.Of(node);
        // A floor starts dark and hidden until the rig lights it.
        light.EmissionEnergyMultiplier = 0f;
        light.Visible = false;
        return light;
    }

    /// <summary>The combined basis of the nodes from <paramref name="node"/> up to, but not including,
    /// <paramref name="model"/>.</summary>
    static Basis ModelBasis(Node model, Node? node)
    {
        Basis basis = Basis.Identity;
        for (Node? n = node; n != null && n != model; n = n.GetParent())
        {
            // Parent bases are multiplied on the left, so the product runs from the model down to
            // the node.
            if (n is Node3D n3) basis = n3.Basis * basis;
        }
        return basis;
    }

    /// <summary>
    /// The station's root node at its frame: turned by the frame's yaw about the up axis, scaled down
    /// for the view, and placed at the frame's centre divided by a thousand.
    /// </summary>
    static Node3D FrameNode(StationFrame frame) => new()
    {
        Name = "Station",
        Transform = new Transform3D(
            new Basis(Vector3.Up, (float)frame.Yaw).Scaled(Vector3.One * 0.0125f),
            Conv.ToGd(frame.Centre) / 1000f),
    };

    static MeshInstance3D Box(string name, float from, float to, float y0, float y1, float halfWidth, Material mat)
    {
        var node = new MeshInstance3D { Name = name };
        node.Mesh = new BoxMesh { Size = new Vector3(to - from, y1 - y0, 2f * halfWidth) };
        node.Position = new Vector3((from + to) / 2, (y0 + y1) / 2, 0f);
        node.MaterialOverride = mat;
        return node;
    }

    /// <summary>A box set against the face at <paramref name="face"/>, named only where a name is given.</summary>
    static MeshInstance3D FaceBox(float face, float z, float y, Vector3 size, Material mat, string? name = null)
    {
        var box = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = size },
            Position = new Vector3(face + size.X / 2 - 0.5f, y, z),
            MaterialOverride = mat,
        };
        // Unnamed boxes keep the name Godot gives them.
        if (name != null) box.Name = name;
        return box;
    }

    /// <summary>A black material that glows in <paramref name="colour"/> at <paramref name="energy"/>.</summary>
    public static StandardMaterial3D Emissive(Color colour, float energy) => new()
    {
        AlbedoColor = Colors.Black,
        Roughness = 1f,
        EmissionEnabled = true,
        Emission = colour,
        EmissionEnergyMultiplier = energy,
    };

    static readonly Color HullColor = new(0.6f, 0.62f, 0.65f, 1f);
}

/// <summary>
/// A drawn station's moving parts and lights: an inbound and an outbound door per bay and one clamp
/// per arm, each moved from the position it had when first set.
/// </summary>
public sealed class StationRig
{
    /// <summary>
    /// Door rests are stored two per bay, inbound at bay*2 and outbound at bay*2+1.
    /// </summary>
    readonly Vector3[] _doorRest;
    readonly Vector3[] _clampRest;
    bool _restKnown;

    public StationRig(Node3D root, int points)
    {
        Root = root;
        DoorIn = new Node3D[points];
        DoorOut = new Node3D[points];
        FloorIn = new StationLight?[points];
        FloorOut = new StationLight?[points];
        FrameMaterials = new StationLight?[points];
        LightsIn = new StationLight?[points];
        LightsOut = new StationLight?[points];
        StatusIn = new StationLight?[points];
        StatusOut = new StationLight?[points];
        CollarRings = new StationLight?[points];
        CollarLights = new StationLight?[points];
        Clamps = new Node3D[points];
        ClampAxes = new Vector3[points];
        Array.Fill(ClampAxes, Vector3.Right);
        // Two beacons are kept per point.
        Beacons = new StationLight?[2 * points];
        _doorRest = new Vector3[points * 2];
        _clampRest = new Vector3[points];
    }

    public Node3D Root { get; }
    public Node3D?[] DoorIn { get; }
    public Node3D?[] DoorOut { get; }
    public StationLight?[] FloorIn { get; }
    public StationLight?[] FloorOut { get; }
    public StationLight?[] FrameMaterials { get; }
    public StationLight?[] LightsIn { get; }
    public StationLight?[] LightsOut { get; }
    public StationLight?[] StatusIn { get; }
    public StationLight?[] StatusOut { get; }
    public StationLight?[] CollarRings { get; }
    public StationLight?[] CollarLights { get; }
    public Node3D?[] Clamps { get; }
    public Vector3[] ClampAxes { get; }
    public StationLight?[] Beacons { get; }

    /// <summary>
    /// Rest positions are captured on the first SetDoor or SetClamp, not in the constructor,
    /// because the nodes are assigned after construction. A part moved before that first call would
    /// take its moved position as rest.
    /// </summary>
    void KnowRest()
    {
        if (_restKnown) return;
        for (int bay = 0; bay < DoorIn.Length; bay++)
        {
            if (DoorIn[bay] is { } i) _doorRest[bay * 2] = i.Position;
            if (DoorOut[bay] is { } o) _doorRest[bay * 2 + 1] = o.Position;
            if (Clamps[bay] is { } clamp) _clampRest[bay] = clamp.Position;
        }
        _restKnown = true;
    }

    public void SetDoor(int bay, bool inbound, float open)
    {
        KnowRest();
        var node = inbound ? DoorIn[bay] : DoorOut[bay];
        if (node == null) return;    // a bay without a door node draws none
        // Openness is clamped to 0..1, so at 0.5 a door rises 11 units above its rest.
        node.Position = _doorRest[bay * 2 + (inbound ? 0 : 1)]
            + Vector3.Up * StationModels.DoorTravel * Math.Clamp(open, 0f, 1f);
    }

    public void SetClamp(int collar, float extend)
    {
        KnowRest();
        var node = Clamps[collar];
        if (node == null) return;
        // Extension is clamped to 0..1, so at 1 a clamp slides 2.8 units along its axis from rest.
        node.Position = _clampRest[collar]
            + ClampAxes[collar] * StationModels.ClampTravel * Math.Clamp(extend, 0f, 1f);
    }
}

/// <summary>
/// The emissive surfaces under one model node, driven as one light. Each surface gets its own copy
/// of its material, its colour normalised to full brightness and its share of the brightest surface's
/// energy kept, so setting the energy scales them all alike.
/// </summary>
public sealed class StationLight
{
    readonly StandardMaterial3D[] _materials;
    readonly float[] _share;
    float _energy;
    Color _emission;
    Texture2D? _texture;
    Vector3 _uvOffset;
    Vector3 _uvScale = Vector3.One;

    public StationLight(StandardMaterial3D material)
        : this(new[] { material }, new[] { 1f }, material.EmissionEnergyMultiplier)
    {
    }

    StationLight(StandardMaterial3D[] materials, float[] share, float energy)
    {
        _materials = materials;
        _share = share;
        _energy = energy;
        // The reported emission is the first material's colour; after Of, each material holds its
        // own normalised colour until Emission is set.
        _emission = materials[0].Emission;
    }

    /// <summary>The light of <paramref name="node"/> and every mesh beneath it; throws where none of
    /// their surfaces emits.</summary>
    public static StationLight Of(Node3D node)
    {
        var meshes = new List<MeshInstance3D>();
        // The node itself counts when it is a mesh, as well as every mesh beneath it.
        if (node is MeshInstance3D self) meshes.Add(self);
        foreach (var child in node.FindChildren("*", "MeshInstance3D", recursive: true, owned: false))
        {
            meshes.Add((MeshInstance3D)child);
        }
        var materials = new List<StandardMaterial3D>();
        var energies = new List<float>();
        foreach (var mesh in meshes)
        {
            for (int s = 0; s < mesh.Mesh.GetSurfaceCount(); s++)
            {
                // A surface override takes precedence over the mesh's material. Surfaces that are
                // not StandardMaterial3D or do not emit are skipped.
                if ((mesh.GetSurfaceOverrideMaterial(s) ?? mesh.Mesh.SurfaceGetMaterial(s)) is not StandardMaterial3D source
                    || !source.EmissionEnabled) continue;
                // The material is duplicated so that driving this light never changes other nodes
                // that share the imported material.
                var copy = (StandardMaterial3D)source.Duplicate();
                Color linear = source.Emission.SrgbToLinear();
                // The peak is taken in linear space. An emission of linear (0.5, 0.25, 0) at
                // energy 2 becomes (1, 0.5, 0) with an energy of 1, so the light it gives is
                // unchanged.
                float peak = Mathf.Max(linear.R, Mathf.Max(linear.G, linear.B));
                // A black emission keeps its colour and contributes an energy of zero.
                if (peak > 0f)
                {
                    copy.Emission = new Color(linear.R / peak, linear.G / peak, linear.B / peak, 1f).LinearToSrgb();
                }
                energies.Add(source.EmissionEnergyMultiplier * peak);
                mesh.SetSurfaceOverrideMaterial(s, copy);
                materials.Add(copy);
            }
        }
        if (materials.Count == 0)
        {
            throw new InvalidOperationException($"station model node {node.Name} has no emissive surface");
        }
        float top = energies.Max();
        // Each share is relative to the brightest surface. Where every energy is zero, all shares
        // fall back to 1.
        float[] share = energies.Select(e => top > 0f ? e / top : 1f).ToArray();
        // Setting the energy to the top value writes each surface's original energy back to it.
        return new StationLight(materials.ToArray(), share, top) { EmissionEnergyMultiplier = top, Node = node };
    }

    public IReadOnlyList<StandardMaterial3D> Materials => _materials;

    public Node3D? Node { get; private init; }

    public bool Visible
    {
        // A light with no node reports itself visible, and hiding it does nothing.
        get => Node?.Visible ?? true;
        set
        {
            if (Node != null) Node.Visible = value;
        }
    }

    public float EmissionEnergyMultiplier
    {
        get => _energy;
        set
        {
            _energy = value;
            for (int i = 0; i < _materials.Length; i++)
            {
                // Each surface gets its share of the value, so the surfaces keep their ratios to
                // one another.
                _materials[i].EmissionEnergyMultiplier = value * _share[i];
            }
        }
    }

    public Color Emission
    {
        get => _emission;
        set
        {
            _emission = value;
            // Setting a colour replaces every surface's own normalised colour with a single
            // colour.
            foreach (var material in _materials) material.Emission = value;
        }
    }

    public Texture2D? EmissionTexture
    {
        get => _texture;
        set
        {
            _texture = value;
            foreach (var material in _materials) material.EmissionTexture = value;
        }
    }

    public Vector3 Uv1Scale
    {
        get => _uvScale;
        set
        {
            _uvScale = value;
            foreach (var material in _materials) material.Uv1Scale = value;
        }
    }

    public Vector3 Uv1Offset
    {
        get => _uvOffset;
        set
        {
            _uvOffset = value;
            foreach (var material in _materials) material.Uv1Offset = value;
        }
    }
}
