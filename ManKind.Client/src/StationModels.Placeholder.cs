/*
 * Builds the fallback station from primitive meshes under one frame node and fills a StationRig
 * with the parts and lights that the rig animates. Sizes and positions come from StationGeometry
 * values cast to float, plus local constants. For each of three slots it adds one pivot for the
 * arm and one for the gap. Each pivot is turned so its local +X follows that slot's axis, and
 * every part is then placed by a distance along that axis, a z offset and a height. Each light is
 * a box with its own emissive material.
 */
using Godot;
using ManKind.Sim.Numerics;
using ManKind.Sim.Space;

namespace ManKind.Client;

public static partial class StationModels
{
    /// <summary>
    /// The station drawn from boxes where the gltf is not imported: the hub drum, three arms with their
    /// collar heads and clamps, and each gap's doors and lights, named as in the model so the rig drives
    /// them the same way.
    /// </summary>
    public static StationRig Placeholder(StationFrame frame)
    {
        var root = FrameNode(frame);
        var hull = new StandardMaterial3D { AlbedoColor = HullColor, Roughness = 0.7f };
        // The cylinder is sized to span HubBottom to HubTop and centred at their midpoint. For
        // example, bottom -2 and top 6 give height 8 at y = 2.
        float drumHeight = (float)(StationGeometry.HubTop - StationGeometry.HubBottom);
        root.AddChild(new MeshInstance3D
        {
            Name = "Hub",
            Mesh = new CylinderMesh { TopRadius = (float)StationGeometry.HubDrumRadius, BottomRadius = (float)StationGeometry.HubDrumRadius, Height = drumHeight },
            Position = new Vector3(0, (float)(StationGeometry.HubBottom + StationGeometry.HubTop) / 2, 0),
            MaterialOverride = hull,
        });
        var rig = new StationRig(root, 3);
        float tip = (float)StationGeometry.ArmTipRadius, face = (float)StationGeometry.HubFaceRadius;
        for (int i = 0; i < 3; i++)
        {
            // With rotation atan2(-z, x) about Y, local +X lands on (x, 0, z). For example, axis
            // (0, 0, 1) gives -π/2, which turns +X onto +Z, since Godot's Y rotation swings +X
            // toward -Z.
            var arm = Pivot($"Arm_{i}", StationGeometry.ArmAxis(i));
            root.AddChild(arm);
            // The spar, shoulder and head spans run end to start along the arm: drum radius to
            // ShoulderFrom, ShoulderFrom to HeadFrom, and HeadFrom to the tip.
            arm.AddChild(Box("Spar", (float)StationGeometry.HubDrumRadius, ShoulderFrom, (float)StationGeometry.ArmBottom, (float)StationGeometry.ArmTop, (float)StationGeometry.ArmHalfWidth, hull));
            arm.AddChild(Box("Shoulder", ShoulderFrom, HeadFrom, HeadBottom, HeadTop, ShoulderHalfWidth, hull));
            arm.AddChild(Box("Head", HeadFrom, tip, HeadBottom, HeadTop, (float)StationGeometry.CollarHeadHalfWidth, hull));
            rig.CollarRings[i] = Lit(arm, tip, 0, (float)StationGeometry.CollarRingHeight, new Vector3(Bar, Bar, 2 * (float)StationGeometry.CollarRingRadius), new Color(0.45f, 0.8f, 1f), $"CollarRing_{i}");
            rig.CollarLights[i] = Lit(arm, HeadFrom, 0, HeadTop, new Vector3(Bar, Bar, 2 * ShoulderHalfWidth), new Color(1f, 0.85f, 0.5f), $"CollarLights_{i}");
            var clamp = FaceBox(tip - Bar, 0, 0, new Vector3(Bar, HeadTop - HeadBottom, 2 * Bar), hull, $"CollarClamp_{i}");
            arm.AddChild(clamp);
            rig.Clamps[i] = clamp;
            // Each clamp's axis is recorded as the pivot's local +X, the direction the arm runs.
            rig.ClampAxes[i] = Vector3.Right;
            // Beacons interleave: even indices sit above each arm tip, odd ones above the drum
            // edge on each gap, giving six in all.
            rig.Beacons[2 * i] = Lit(arm, tip, 0, HeadTop + Bar, new Vector3(Bar, Bar, Bar), new Color(1f, 0.25f, 0.2f), $"Beacon_{2 * i}");

            var gap = Pivot($"Gap_{i}", StationGeometry.GapAxis(i));
            root.AddChild(gap);
            float doorHeight = (float)(StationGeometry.HubMouthTop - StationGeometry.HubMouthBottom);
            float doorY = (float)(StationGeometry.HubMouthBottom + StationGeometry.HubMouthTop) / 2;
            float lane = (float)StationGeometry.HubLaneOffset, width = (float)StationGeometry.HubMouthWidth / 2;
            // The In and Out doors sit at -lane and +lane across the same gap face. Each gets half
            // the mouth width, and their lights and status lamps repeat those offsets.
            rig.DoorIn[i] = FaceBox(face, -lane, doorY, new Vector3(Bar, doorHeight, width), hull, $"HubDoor_{i}_In");
            rig.DoorOut[i] = FaceBox(face, lane, doorY, new Vector3(Bar, doorHeight, width), hull, $"HubDoor_{i}_Out");
            gap.AddChild(rig.DoorIn[i]);
            gap.AddChild(rig.DoorOut[i]);
            rig.FrameMaterials[i] = Lit(gap, face, 0, (float)StationGeometry.HubFrameTop, new Vector3(Bar, Bar, (float)StationGeometry.HubFrameWidth), new Color(0.5f, 0.75f, 1f), $"HubFrame_{i}");
            rig.LightsIn[i] = Lit(gap, face, -lane, (float)StationGeometry.HubMouthBottom, new Vector3(Bar, Bar, width), new Color(0.4f, 1f, 0.6f), $"HubLights_{i}_In");
            rig.LightsOut[i] = Lit(gap, face, lane, (float)StationGeometry.HubMouthBottom, new Vector3(Bar, Bar, width), new Color(0.4f, 1f, 0.6f), $"HubLights_{i}_Out");
            rig.StatusIn[i] = Lit(gap, face, -lane, (float)StationGeometry.HubFrameTop, new Vector3(Bar, Bar, Bar), new Color(1f, 0.8f, 0.3f), $"HubStatus_{i}_In");
            rig.StatusOut[i] = Lit(gap, face, lane, (float)StationGeometry.HubFrameTop, new Vector3(Bar, Bar, Bar), new Color(1f, 0.8f, 0.3f), $"HubStatus_{i}_Out");
            rig.Beacons[2 * i + 1] = Lit(gap, (float)StationGeometry.HubDrumRadius, 0, (float)StationGeometry.HubTop + Bar, new Vector3(Bar, Bar, Bar), new Color(1f, 0.25f, 0.2f), $"Beacon_{2 * i + 1}");
        }
        return rig;
    }

    /// <summary>A node turned about the up axis so its +X runs along <paramref name="axis"/> (a model-frame direction).</summary>
    static Node3D Pivot(string name, Vec3d axis) => new() { Name = name, Rotation = new Vector3(0, Mathf.Atan2(-(float)axis.Z, (float)axis.X), 0) };

    /// <summary>A glowing box on <paramref name="parent"/> and the light that drives it.</summary>
    static StationLight Lit(Node3D parent, float at, float z, float y, Vector3 size, Color colour, string name)
    {
        // The box and the StationLight returned to the rig are handed the same material object.
        var material = Emissive(colour, 1f);
        parent.AddChild(FaceBox(at, z, y, size, material, name));
        return new StationLight(material);
    }
}
