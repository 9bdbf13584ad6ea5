using System;
using System.Collections.Generic;
using Godot;

namespace ManKind.Client;

/// <summary>Fetches the delivered models, dresses them, wires them.</summary>
public static class ShipModels
{
    public static readonly Color Own = new Color(0.3f, 1f, 1f, 1f);
    public static readonly Color Rival = new Color(1f, 0.5f, 0.2f, 1f);

    public const float LandedHeight = 5f;
    public const float MastFlightHeight = 2.9f;

    /// <summary>
    /// Both scenes load when the class first initializes; a missing import throws right then, with
    /// the command to run.
    /// </summary>
    static readonly PackedScene ShipScene = Load("res://Assets/Ships/ship.gltf");
    static readonly PackedScene ToteScene = Load("res://Assets/Ships/tote.gltf");

    static PackedScene Load(string path) =>
        GD.Load<PackedScene>(path) ?? throw new InvalidOperationException(
            path + " is not imported: run tools/import-models.ps1, or "
            + "godot --headless --path client/godot --import");

    public static readonly StandardMaterial3D LampOn = new StandardMaterial3D
    {
        AlbedoColor = new Color(0.955f, 0.881f, 0.735f, 1f),
        EmissionEnabled = true,
        Emission = new Color(1, 0.896f, 0.748f, 1f),
        EmissionEnergyMultiplier = 1.6f,
    };

    // A dock lamp that is off: a dark, slightly metallic plate.
    public static readonly StandardMaterial3D LampOff = new StandardMaterial3D
    {
        AlbedoColor = new Color(0.206f, 0.215f, 0.229f, 1f),
        Roughness = 0.6f, Metallic = 0.4f,
    };

    // The hull's team stripe: one ShaderMaterial, images and ORM kept from the
    // imported material, per-ship color. One per (material, color), once.
    static readonly Shader MaskShader = GD.Load<Shader>("res://Assets/Ships/team_mask.gdshader");
    /// <summary>
    /// The key is the source material plus the color, so each hull material in each team color is
    /// built at most once and then reused.
    /// </summary>
    static readonly Dictionary<(Material, Color), ShaderMaterial> Masked = new();

    static ShaderMaterial Mask(BaseMaterial3D src, Color team)
    {
        if (!Masked.TryGetValue((src, team), out var m))
        {
            Masked[(src, team)] = m = new ShaderMaterial { Shader = MaskShader };
            m.SetShaderParameter("albedo_tex", src.AlbedoTexture);
            // The ORM image is read from the roughness slot of the imported material.
            m.SetShaderParameter("orm_tex", src.RoughnessTexture);
            m.SetShaderParameter("normal_tex", src.NormalTexture);
            m.SetShaderParameter("team_color", team);
        }
        return m;
    }

    // Marker positions read from the ship model, in its own space.
    public static readonly Vector3[] Docks = new Vector3[6];
    public static readonly Vector3[] Jets = new Vector3[3]; // Port, Starboard, Nacelle
    // where the plumb line leaves the ship
    public static Vector3 LineExit { get; private set; }
    public static Vector3 CargoFramesAt { get; private set; }
    public static Vector3 CargoBlockAt { get; private set; }

    /// <summary>
    /// Marker offsets are read once from throwaway instances; every ship and tote shares them
    /// afterwards.
    /// </summary>
    static ShipModels()
    {
        var s = ShipScene.Instantiate<Node3D>();
        for (int i = 0; i < 6; i++) Docks[i] = Marker(s, "M_Dock_" + i);
        Jets[0] = Marker(s, "M_Jet_L");
        Jets[1] = Marker(s, "M_Jet_R");
        Jets[2] = Marker(s, "M_Jet_N");
        LineExit = Marker(s, "M_LineExit");
        // Free, not QueueFree: these instances were never added to the scene tree.
        s.Free();
        var t = ToteScene.Instantiate<Node3D>();
        CargoFramesAt = Marker(t, "M_Cargo_frames");
        CargoBlockAt = Marker(t, "M_Cargo_block");
        t.Free();
    }

    /// <summary>Touching this forces the static constructor.</summary>
    public static void Preload()
    {
        // Reading any static member runs the static constructor, so model loading errors appear
        // here instead of at first spawn.
        _ = LineExit;
    }

    // A marker child of a model root. PackedScene.Instantiate yields a
    // transient tree, so the value is all that outlives it.
    static Vector3 Marker(Node root, string name)
    {
        // owned: false is required because the nodes of a freshly instantiated scene need not have
        // owners set.
        if (root.FindChild(name, recursive: true, owned: false) is not Node3D n)
            throw new InvalidOperationException("model is missing " + name);
        return Local(root, n);
    }

    // n's position in root's own space: local transform first, then composed
    // up through its ancestors under root, root's own transform excluded.
    static Vector3 Local(Node root, Node3D n)
    {
        Transform3D t = n.Transform;
        // Only Node3D ancestors add a transform; the walk stops before root, so the result ignores
        // where root itself is placed.
        for (var p = n.GetParent(); p != null && p != root; p = p.GetParent())
            if (p is Node3D a) t = a.Transform * t;
        return t.Origin;
    }

    // A ship model, instanced per call and dressed in its team color, with
    // the named parts the animation code moves.
    public static ShipRig Ship(Color team)
    {
        var n = Dress(ShipScene.Instantiate<Node3D>(), team);
        Node3D N(string name) =>
            n.FindChild(name, true, false) as Node3D
            ?? throw new InvalidOperationException("ship model is missing " + name);
        n.Name = "Ship";
        var rig = new ShipRig
        {
            Root = n,
            Mast = N("Mast"),
            Lift = N("Lift"),
            Deck = N("Lift_Deck"),
            Reel = N("Lift_Reel"),
            Knuckle = N("Lift_Knuckle"),
            Ramp = N("Lift_Ramp"),
            Stowed = N("Lift_Stowed"),
            DoorL = N("HoldDoor_L"),
            DoorR = N("HoldDoor_R"),
            Bob = N("Bob"),
            Thrust = (MeshInstance3D)N("Thrust"),
        };
        string[] sides = { "N", "L", "R" };
        for (int i = 0; i < 3; i++)
        {
            rig.Gear[i] = N("Gear_" + sides[i]);
            rig.GearBay[i] = N("GearBayOpen_" + sides[i]);
            rig.GearDoor[i] = N("GearDoor_" + sides[i]);
            // Rest positions are saved now, before any animation moves the parts, so poses can be
            // measured from them.
            rig.GearPivot[i] = rig.Gear[i].Position;
            rig.Columns[i] = N("Lift_Column_" + i);
        }
        for (int i = 0; i < 6; i++)
            rig.Lamps[i] = (MeshInstance3D)N("DockLamp_" + i);
        rig.LiftPivot = rig.Lift.Position;
        // MastUp is the mast's modeled position; FlightPose changes only its Y.
        rig.MastUp = rig.Mast.Position;
        // The bob hangs on its own, outside the ship's tree.
        rig.Bob.Owner = null;
        // After this, Root no longer contains the bob; whoever uses the rig has to place it and
        // later free it.
        rig.Bob.GetParent().RemoveChild(rig.Bob);
        return rig;
    }

    // Gear up, lift stowed, hold shut, mast lowered, lamps dark.
    public static void FlightPose(ShipRig rig)
    {
        for (int i = 0; i < 3; i++)
        {
            rig.Gear[i].Visible = false;
            rig.GearBay[i].Visible = false;
            rig.GearDoor[i].Visible = true;
        }
        rig.Lift.Visible = false;
        rig.Stowed.Visible = true;
        rig.DoorL.Rotation = Vector3.Zero;
        rig.DoorR.Rotation = Vector3.Zero;
        // Keeps the modeled X and Z and sets only the height, which is an offset in the ship's own
        // space.
        rig.Mast.Position = rig.MastUp with { Y = MastFlightHeight };
        foreach (var lamp in rig.Lamps)
            lamp.MaterialOverride = LampOff;
        // Frees the bob only if it is still detached; a bob that has been given a parent is left
        // alone, and a second call does nothing.
        if (GodotObject.IsInstanceValid(rig.Bob) && rig.Bob.GetParent() == null)
            rig.Bob.Free();
    }

    public static ToteRig Tote(Color team)
    {
        var n = Dress(ToteScene.Instantiate<Node3D>(), team);
        Node3D N(string name) =>
            n.FindChild(name, true, false) as Node3D
            ?? throw new InvalidOperationException("tote model is missing " + name);
        n.Name = "Tote";
        var f = N("Load_Frames");
        var b = N("Load_Block");
        // The cargo goes to the marker positions read from the tote model, replacing the positions
        // the nodes were imported with.
        f.Position = CargoFramesAt;
        b.Position = CargoBlockAt;
        var rig = new ToteRig
        {
            Root = n,
            ArmsOpen = N("Tote_Arms_Open"),
            ArmsFrames = N("Tote_Arms_Frames"),
            ArmsBlock = N("Tote_Arms_Block"),
            Frames = f,
            Block = b,
        };
        // Carrying starts at -1, so this call always runs and sets visibility to the empty-arms
        // state.
        rig.Carry(Cargo.None);
        return rig;
    }

    // The hull wears its team color and emissive surfaces the lit lamp;
    // everything else is as modeled.
    static Node3D Dress(Node3D root, Color team)
    {
        foreach (MeshInstance3D m in root.FindChildren("*", "MeshInstance3D", true, false))
            for (int i = 0; i < m.Mesh.GetSurfaceCount(); i++)
            {
                var src = m.Mesh.SurfaceGetMaterial(i);
                var b = src as BaseMaterial3D;
                // Surfaces are matched by material resource name; a null material or any other
                // name keeps the material it was imported with.
                switch (src?.ResourceName)
                {
                // A hull material that is not a BaseMaterial3D has no textures to copy, so it is
                // left unmasked.
                case "hull" when b != null: m.SetSurfaceOverrideMaterial(i, Mask(b, team)); break;
                case "emissive": m.SetSurfaceOverrideMaterial(i, LampOn); break;
                }
            }
        return root;
    }

    public sealed class ShipRig
    {
        public Node3D Root;
        public Node3D Mast;
        public Node3D Lift;
        public Node3D Deck;
        public Node3D Reel;
        public Node3D Knuckle;
        public Node3D Ramp;
        public Node3D Stowed;
        public Node3D DoorL;
        public Node3D DoorR;
        public Node3D Bob;
        public MeshInstance3D Thrust;
        public Vector3 LiftPivot;
        public Vector3 MastUp;
        public readonly Node3D[] Columns = new Node3D[3];
        public readonly Node3D[] Gear = new Node3D[3];
        public readonly Node3D[] GearBay = new Node3D[3];
        public readonly Node3D[] GearDoor = new Node3D[3];
        public readonly Vector3[] GearPivot = new Vector3[3];
        public readonly MeshInstance3D[] Lamps = new MeshInstance3D[6];
    }

    public sealed class ToteRig
    {
        public Node3D Root;
        public Node3D ArmsOpen;
        public Node3D ArmsFrames;
        public Node3D ArmsBlock;
        public Node3D Frames;
        public Node3D Block;

        // Starts on no valid value, so the first Carry always applies.
        public Cargo Carrying { get; private set; } = (Cargo)(-1);

        public void Carry(Cargo c)
        {
            // A repeated value does nothing, so calling this every frame costs only the
            // comparison.
            if (c == Carrying) return;
            Carrying = c;
            ArmsOpen.Visible = c == Cargo.None;
            // Each arm pose and its cargo share one flag, so they always show and hide together.
            ArmsFrames.Visible = Frames.Visible = c == Cargo.Frames;
            ArmsBlock.Visible = Block.Visible = c == Cargo.Block;
        }
    }

    public enum Cargo
    {
        None,
        Frames,
        Block,
    }
}
