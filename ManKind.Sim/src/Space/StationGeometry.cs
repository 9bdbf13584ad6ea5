using System.Text;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;

namespace ManKind.Sim.Space;

/// <summary>
/// The station's layout in model metres: the hub drum, the three arms with a collar berth at
/// each tip, the hub mouths between the arms, and the lanes, queues and markers derived from them.
/// </summary>
public static class StationGeometry
{
    /// <summary>The reference frame: arm 0 is +X, arm i sits at bearing 2·i in 60° steps, and the
    /// hub mouth (gap) between arm i and arm i+1 sits at bearing 2·i+1. Y is up.</summary>
    public const int ArmCount = 3;
    public const double Cos120 = -0.5;           // arm centrelines sit 120° apart
    public const double Sin120 = 0.8660254037844386;

    // ---- model metres: the drum in the XZ plane -------------------------------------------
    public const double HubDrumRadius = 113.5;
    public const double HubFaceRadius = 96;
    public const double HubBottom = -24, HubTop = 40;
    public const double ArmHalfWidth = 40;
    public const double ArmBottom = -32, ArmTop = 32;
    public const double ArmTipRadius = 284;
    public const double ArmMinWidth = 64, ArmMinHeight = 48;
    public const double ArmMinReach = 252;
    public const double CollarHeadLength = 32;   // tangential
    public const double CollarHeadHalfWidth = 24;
    public const double CollarHeadMinWidth = 32, CollarHeadMinHeight = 24;
    public const double CollarRingRadius = 24;
    public const double CollarRingHeight = 3.1;
    /// <summary>The gap between the arm tip and the berthed hull's side.</summary>
    public const double CollarBerthGap = 2.81;
    /// <summary>How far the collar entry sits behind the berth, along the collar heading.</summary>
    public const double CollarEntryOffset = 117;
    public const double CollarLockZone = 29.1;
    public const double HubMouthWidth = 112.8;
    public const double HubMouthBottom = -4, HubMouthTop = 16;
    public const double HubFrameWidth = 120.8;
    public const double HubFrameBottom = -12, HubFrameTop = 28;
    public const double HubLaneOffset = 28.2;    // sideways from the gap axis: the in lane
    public const double HubEntryRadius = 168;
    public const double HubBerthInRadius = 70;
    /// <summary>The hub gate's depth back along the out lane from the outer mouth.</summary>
    public const double HubBerthOutDepth = 32;
    public const double HubInteriorRadius = 36;
    public const double HubEnclosureRadius = 39;
    public const double FlightLevel = 400;
    public const double CollarGlideDepth = 32;
    public const double HubGlideDepth = 64;
    public const double ClimbU = 577;
    public const double ClimbV = -65;
    public const int CollarQueuePositions = 24;
    public const int HubQueuePositions = 4;
    public const double ApproachRingRadius = 48;
    /// <summary>Model metres dockyard ring: a docking craft stops this far from its shaft mouth.</summary>
    public const double ShaftRingRadius = 20;
    public const double ShaftRingSpacing = 80;
    /// <summary>The hull's bounding rect in its lane frame.</summary>
    public const double ShipHalfWidth = 11.19;
    public const double ShipBottom = -0.6, ShipTop = 6.77, ShipNose = 15.02, ShipTail = 12.08;
    /// <summary>The hull box whose rect a station's ports and walls clear, by hull size.</summary>
    public static HullBox ShipBox(HullSize hullSize) => HullSizes.Envelope(hullSize);

    // ---- direction bookkeeping ------------------------------------------------------------
    private static (double ux, double uz) Direction(int d)   // (cos, sin) of the bearing, 60° steps
    {
        int bearing = ((d % 6) + 6) % 6;
        return bearing switch
        {
            0 => (1, 0),             // +X, arm 0
            1 => (-Cos120, Sin120),
            2 => (Cos120, Sin120),
            3 => (-1, 0),
            4 => (Cos120, -Sin120),
            _ => (-Cos120, -Sin120),
        };
    }
    private static Vec3d At(int d, double u, double v, double y)
    {
        var (ux, uz) = Direction(d);
        // X = u·cosθ − v·sinθ, Z = −u·sinθ − v·cosθ (blender's Y)
        return new Vec3d(u * ux - v * uz + 0.0, y + 0.0, -u * uz - v * ux + 0.0);
    }
    private static int Arm(int k) => 2 * (((k % ArmCount) + ArmCount) % ArmCount);
    private static int Gap(int k) => Arm(k) + 1;

    /// <summary>A vector given in the ARM-0 frame, in the arm's own frame.</summary>
    public static Vec3d TurnArm(Vec3d v, int arm)
    {
        var (ux, uz) = Direction(Arm(arm));
        return new Vec3d(v.X * ux + v.Z * uz + 0.0, v.Y + 0.0, -v.X * uz + v.Z * ux + 0.0);
    }

    public static Vec3d ArmAxis(int k) => At(Arm(k), 1, 0, 0);
    public static Vec3d GapAxis(int k) => At(Gap(k), 1, 0, 0);
    public static Vec3d CollarFace(int k) => At(Arm(k), ArmTipRadius, 0, 0);
    public static Vec3d CollarRing(int k) => At(Arm(k), ArmTipRadius, 0, CollarRingHeight);

    /// <summary>The berthed hull's centre: the arm tip, the berth gap and the hull's scaled half width.</summary>
    public static double CollarBerthRadius(HullSize hullSize) => ArmTipRadius + CollarBerthGap + ShipHalfWidth * hullSize.Scale();
    public static Vec3d CollarBerth(int k, HullSize hullSize) => At(Arm(k), CollarBerthRadius(hullSize), 0, 0);
    public static Vec3d CollarEntry(int k, HullSize hullSize) => At(Arm(k), CollarBerthRadius(hullSize), -CollarEntryOffset, 0);
    public static Vec3d CollarApproach(int k, HullSize hullSize) => At(Arm(k), CollarBerthRadius(hullSize), -CollarEntryOffset, FlightLevel);
    public static Vec3d CollarHeading(int k) => At(Arm(k), 0, 1, 0);

    /// <summary>Each arm has its own collar queue step.</summary>
    public static Vec3d CollarQueueStep(int k) => ((k % ArmCount + ArmCount) % ArmCount) switch
    {
        0 => new Vec3d(72.836, 0, -61.116),
        1 => new Vec3d(-93.636, 0, -16.51),
        _ => new Vec3d(-8.287, 0, 94.718),
    };
    public static Vec3d CollarQueue(int k, int n) => CollarApproach(k, HullSize.Medium) + CollarQueueStep(k) * n;
    public static Vec3d HubMouth(int k) => At(Gap(k), HubFaceRadius, 0, 0);
    public static Vec3d HubMouthIn(int k) => At(Gap(k), HubFaceRadius, HubLaneOffset, 0);
    public static Vec3d HubMouthOut(int k) => At(Gap(k), HubFaceRadius, -HubLaneOffset, 0);
    private static (double ox, double oz) OutLane()   // the out lane from the outer mouth to the exit, unit
    {
        const double ex = ClimbU - HubFaceRadius, ez = ClimbV + HubLaneOffset; // (481,-36.8)
        double len = Math.Sqrt(ex * ex + ez * ez);
        return (ex / len, ez / len);
    }
    public static Vec3d HubOutDirection(int k) { var (ux, uz) = OutLane(); return At(Gap(k), ux, uz, 0); }
    public static Vec3d HubBerthIn(int k) => At(Gap(k), HubBerthInRadius, HubLaneOffset, 0);
    public static Vec3d HubBerthOut(int k)  // the gate: HubBerthOutDepth back along the out lane from the outer mouth
    {
        var (ox, oz) = OutLane();
        return At(Gap(k), HubFaceRadius - ox * HubBerthOutDepth, -HubLaneOffset - oz * HubBerthOutDepth, 0);
    }
    public static Vec3d HubEntry(int k) => At(Gap(k), HubEntryRadius, HubLaneOffset, 0);
    public static Vec3d HubApproach(int k) => At(Gap(k), HubEntryRadius, HubLaneOffset, FlightLevel);
    /// <summary>Each mouth has its own hub queue step.</summary>
    public static Vec3d HubQueueStep(int k) => ((k % ArmCount + ArmCount) % ArmCount) switch
    {
        0 => new Vec3d(57.182, 0, -181.359),
        1 => new Vec3d(-185.652, 0, 41.158),
        _ => new Vec3d(-72.771, 0, 175.685),
    };
    public static Vec3d HubQueue(int k, int n) => HubApproach(k) + HubQueueStep(k) * n;

    /// <summary>A craft's drawn centre at the end of its inward berth run: the scaled tail plus
    /// one metre inside the mouth face.</summary>
    public static double HubDrawInRadius(HullSize hullSize) => HubFaceRadius - (ShipTail * hullSize.Scale() + 1.0);
    /// <summary>The outward run's end, measured along the out lane from the mouth face.</summary>
    public static double HubDrawOutRadius(HullSize hullSize)
    {
        var (ox, oz) = OutLane();
        return HubFaceRadius - hullSize.Scale() * (ShipNose * ox + ShipHalfWidth * Math.Abs(oz));
    }
    public static Vec3d Exit(int k) => At(Gap(k), ClimbU, ClimbV, 0);

    public static Vec3d Climb(int k) => At(Gap(k), ClimbU, ClimbV, FlightLevel);
    /// <summary>Hull space (hub-local Y up, metres).</summary>
    public static readonly Vec3d LabelAnchor = new(50, -300, 60);

    /// <summary>The named markers shared with the scene: model metres, Y up.</summary>
    private static (string name, Vec3d local)[] BuildMarkers()
    {
        var list = new List<(string, Vec3d)>();
        for (int j = 0; j < ArmCount; j++)
        {
            list.Add(($"M_Collar_{j}", CollarFace(j)));
            list.Add(($"M_CollarBerth_{j}", CollarBerth(j, HullSize.Medium)));
            list.Add(($"M_CollarEntry_{j}", CollarEntry(j, HullSize.Medium)));
            list.Add(($"M_CollarApproach_{j}", CollarApproach(j, HullSize.Medium)));
            list.Add(($"M_CollarQueue_{j}_1", CollarQueue(j, 1)));
        }
        for (int j = 0; j < ArmCount; j++)
        {
            list.Add(($"M_HubMouth_{j}", HubMouth(j)));
            list.Add(($"M_HubBerth_{j}_In", HubBerthIn(j)));
            list.Add(($"M_HubBerth_{j}_Out", HubBerthOut(j)));
            list.Add(($"M_HubEntry_{j}", HubEntry(j)));
            list.Add(($"M_HubApproach_{j}", HubApproach(j)));
            list.Add(($"M_HubQueue_{j}_1", HubQueue(j, 1)));
        }
        for (int k = 0; k < ArmCount; k++)
        {
            list.Add(($"M_Exit_{k}", Exit(k)));
            list.Add(($"M_Climb_{k}", Climb(k)));
        }
        return list.ToArray();
    }

    public static IReadOnlyList<(string name, Vec3d local)> Markers { get; } = BuildMarkers();

    /// <summary>The station layout as JSON, the markers included.</summary>
    public static string LayoutJson()
    {
        var b = new StringBuilder();
        void L(string s) => b.Append(s).Append('\n');
        string N(double v) => (v + 0.0).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        string V(in Vec3d v) => $"[{N(v.X)}, {N(v.Y)}, {N(v.Z)}]";
        string Join<T>(IEnumerable<T> items, Func<T, string> f) => string.Join(", ", items.Select(f));

        var sizes = new[] { HullSize.Light, HullSize.Medium, HullSize.Heavy };
        var collarSizes = sizes.Where(h => h <= HullSize.Medium).ToArray();
        var ks = Enumerable.Range(0, ArmCount).ToArray();

        L("{");
        L("  \"note\": \"Generated from src/Sim.Core/Space/StationGeometry.cs by tests/Sim.Core.Tests/Space/StationGeometryTests.cs. Do not edit: set MANKIND_UPDATE_GOLDEN=1 and run the test to rewrite it.\",");
        L("  \"revision\": 5,");
        L("  \"frame\": \"godot: +Y up, arm0 +X (54 deg off the star), arm1 +X turned 120 (toward -Z), arm2 240, hub mouths between the arms at 60/180/300; blender = (x, -z, y)\",");
        L("  \"units\": \"station-model metres; space metres = model metres x stationScale; a ship of size s is drawn at shipScale x sizes.scale[s-1] x k(y), k = bayShrink on the station's level\",");
        L($"  \"stationScale\": {N(12.5)}, \"shipScale\": {N(25)}, \"bayShrink\": {N(0.5)},");
        L($"  \"flightLevel\": {N(FlightLevel)},");
        L($"  \"sizes\": {{ \"scale\": [{Join(sizes, c => N(c.Scale()))}], \"maxAtCollar\": 2, \"maxAtHub\": 3, \"plumbline\": 2 }},");
        L($"  \"hub\": {{ \"drumRadius\": {N(HubDrumRadius)}, \"faceRadius\": {N(HubFaceRadius)}, \"bottom\": {N(HubBottom)}, \"top\": {N(HubTop)} }},");
        L($"  \"arms\": {{ \"count\": {ArmCount}, \"halfWidth\": {N(ArmHalfWidth)}, \"bottom\": {N(ArmBottom)}, \"top\": {N(ArmTop)}, \"tipRadius\": {N(ArmTipRadius)}, " +
          $"\"minWidth\": {N(ArmMinWidth)}, \"minHeight\": {N(ArmMinHeight)}, \"minReach\": {N(ArmMinReach)}, " +
          $"\"head\": {{ \"length\": {N(CollarHeadLength)}, \"halfWidth\": {N(CollarHeadHalfWidth)}, \"minWidth\": {N(CollarHeadMinWidth)}, \"minHeight\": {N(CollarHeadMinHeight)} }}, " +
          $"\"axes\": [{Join(ks, k => V(ArmAxis(k)))}] }},");
        L($"  \"collars\": {{ \"ringRadius\": {N(CollarRingRadius)}, \"ringHeight\": {N(CollarRingHeight)}, \"berthGap\": {N(CollarBerthGap)}, " +
          $"\"berthRadius\": [{Join(collarSizes, c => N(CollarBerthRadius(c)))}], \"entryOffset\": {N(CollarEntryOffset)}, \"lockZone\": {N(CollarLockZone)}, " +
          $"\"glideDepth\": {N(CollarGlideDepth)}, \"headings\": [{Join(ks, k => V(CollarHeading(k)))}] }},");
        L($"  \"mouths\": {{ \"width\": {N(HubMouthWidth)}, \"bottom\": {N(HubMouthBottom)}, \"top\": {N(HubMouthTop)}, " +
          $"\"frame\": {{ \"width\": {N(HubFrameWidth)}, \"bottom\": {N(HubFrameBottom)}, \"top\": {N(HubFrameTop)} }}, " +
          $"\"laneOffset\": {N(HubLaneOffset)}, \"entry\": {N(HubEntryRadius)}, \"berthIn\": {N(HubBerthInRadius)}, \"berthOutDepth\": {N(HubBerthOutDepth)}, " +
          $"\"interior\": {N(HubInteriorRadius)}, \"enclosure\": {N(HubEnclosureRadius)}, \"glideDepth\": {N(HubGlideDepth)}, " +
          $"\"drawIn\": [{Join(sizes, c => N(HubDrawInRadius(c)))}], \"drawOut\": [{Join(sizes, c => N(HubDrawOutRadius(c)))}], " +
          $"\"axes\": [{Join(ks, k => V(GapAxis(k)))}], \"outDirections\": [{Join(ks, k => V(HubOutDirection(k)))}] }},");
        L($"  \"climbs\": {{ \"u\": {N(ClimbU)}, \"v\": {N(ClimbV)} }},");
        L("  \"lanes\": { \"collarIn\": [0, 1, 2], \"hubIn\": [3, 4, 5], \"out\": [6, 7, 8] },");
        L($"  \"queues\": {{ \"collarPositions\": {CollarQueuePositions}, \"hubPositions\": {HubQueuePositions}, " +
          $"\"collarSteps\": [{Join(ks, k => V(CollarQueueStep(k)))}], \"hubSteps\": [{Join(ks, k => V(HubQueueStep(k)))}] }},");
        L($"  \"ship\": {{ \"halfWidth\": {N(ShipHalfWidth)}, \"bottom\": {N(ShipBottom)}, \"top\": {N(ShipTop)}, \"nose\": {N(ShipNose)}, \"tail\": {N(ShipTail)} }},");
        L($"  \"labelAnchor\": {V(LabelAnchor)},");
        L($"  \"markers\": {{");
        for (int k = 0; k < Markers.Count; k++) L($"    \"{Markers[k].name}\": {V(Markers[k].local)}{(k + 1 < Markers.Count ? "," : "")}");
        L("  }");
        L("}");
        return b.ToString();
    }
}
