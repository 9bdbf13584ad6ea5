/*
 * Loads the Ground Builder glTF once, checks its node hierarchy, clips and materials against fixed
 * expectations, and samples every clip at 30 frames per second into flat arrays of pivot
 * transforms. Create builds a temporary rig, attaches it to the host so its AnimationPlayer can be
 * seeked, and copies each pivot's local transform per frame. It then frees the rig, leaving only
 * duplicated meshes, material data and pose arrays in one process-wide instance. Callers use
 * Sample to interpolate local poses, Compose to chain them into root-relative transforms, and
 * CreateStowed to build a static team-coloured copy in the Idle rest pose.
 */
using Godot;
using System;
using System.Collections.Generic;
using AnimationMixer = Godot.AnimationMixer;

namespace ManKind.Client;

/// <summary>One shared parsed jackstay rig; all returned mesh/clip resources are duplicates.</summary>
public sealed class GroundBuilderModel
{
    /// <summary>
    /// Any failed validation throws, and _shared stays null, so the next Create call loads and
    /// checks the asset again. A missing asset only returns null.
    /// </summary>
    public const string ModelPath = "res://Assets/Units/GroundBuilder.gltf";
    /// <summary>
    /// Set only after every check passes; every later Create, Shared or Stowed call returns this
    /// instance and ignores its host.
    /// </summary>
    private static GroundBuilderModel? _shared;
    /// <summary>
    /// Makes sure the missing-asset warning is pushed once, not on every Create call.
    /// </summary>
    private static bool _warnedUnavailable;

    /// <summary>
    /// Parallel to ClipDurations: each clip's expected length sits at the same index. RESET lasts
    /// one frame at 30 fps.
    /// </summary>
    private static readonly string[] ClipNames = ["RESET", "Idle", "Driving", "WorkStartup", "Working", "Shutdown"];
    private static readonly double[] ClipDurations = [1d / 30d, 4d, 4d, 3d, 6d, 3d];
    /// <summary>
    /// This order fixes each pivot's index in Poses, ParentIndices and PivotNames. Every parent
    /// must come before its child, which Create enforces.
    /// </summary>
    private static readonly string[] RequiredPivots =
    [
        "FrontArticulation", "Wheel_FL", "Wheel_FR", "Wheel_RL", "Wheel_RR",
        "Stabilizer_L", "Pad_L", "Stabilizer_R", "Pad_R", "MastRaise", "MastStage_1",
        "MastStage_2", "Shoulder", "Elbow", "Wrist", "Clamp_L", "Clamp_R", "WeldEffects"
    ];
    private const int FramesPerSecond = 30;
    private readonly Dictionary<string, Clip> _clips;
    /// <summary>
    /// Keyed by source hull material and team colour, so each CreateStowed call with the same team
    /// reuses one material per hull.
    /// </summary>
    private readonly Dictionary<(ulong Material, Color Team), ShaderMaterial> _stowedMaterials = [];
    private static Shader? _instanceShader;
    public double NativeDrivingSpeed => 2.356194490192345d;

    public IReadOnlyList<Part> Parts { get; }
    public int PivotCount => ParentIndices.Length;
    public int[] ParentIndices { get; }
    /// <summary>
    /// Frame 0 of Idle, the first PivotCount entries of its Poses, which CreateStowed uses as the
    /// rest pose.
    /// </summary>
    public Transform3D[] RestLocal { get; }
    public string[] PivotNames { get; }
    /// <summary>
    /// The sum of FrameCount over all clips; Create requires exactly 607.
    /// </summary>
    public int CachedPoseCount { get; }

    private GroundBuilderModel(List<Part> parts, int[] parents, Dictionary<string, Clip> clips)
    {
        Parts = parts.AsReadOnly(); ParentIndices = parents; _clips = clips;
        PivotNames = (string[])RequiredPivots.Clone();
        RestLocal = new Transform3D[PivotCount];
        Array.Copy(clips["Idle"].Poses, RestLocal, PivotCount);
        foreach (var c in clips.Values) CachedPoseCount += c.FrameCount;
    }

    public static GroundBuilderModel? Create(Node3D host)
    {
        ArgumentNullException.ThrowIfNull(host);
        if (_shared != null) return _shared;
        // Sampling seeks a player whose rig must be added under the host, so a host outside the
        // scene tree is rejected before any loading.
        if (!host.IsInsideTree()) throw new InvalidOperationException("Jackstay pose caching needs a host inside the scene tree.");
        if (!ResourceLoader.Exists(ModelPath))
        {
            if (!_warnedUnavailable) GD.PushWarning("res://Assets/Units/GroundBuilder.gltf is unavailable or not imported; Ground Builders keep their placeholder. Run tools/import-models.ps1 or Godot --headless --path client/godot --import.");
            _warnedUnavailable = true; return null;
        }
        var scene = GD.Load<PackedScene>(ModelPath) ?? throw Invalid("The installed model could not load as a PackedScene.");
        var rig = scene.Instantiate<Node3D>();
        // Hidden and with processing disabled, so the temporary rig neither renders nor advances
        // while it sits in the tree.
        rig.Visible = false;
        rig.ProcessMode = Node.ProcessModeEnum.Disabled;
        try
        {
            AnimationPlayer? player = null;
            // More than one player is an error. The one found has autoplay cleared, manual process
            // callbacks, no auto capture and is stopped, so poses change only on explicit Seek
            // calls.
            foreach (var node in Walk(rig)) if (node is AnimationPlayer p)
                {
                    if (player != null) throw Invalid("Expected exactly one AnimationPlayer.");
                    player = p; p.Autoplay = ""; p.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual; p.PlaybackAutoCapture = false; p.Stop();
                }
            if (player == null) throw Invalid("The AnimationPlayer is missing.");
            ValidateClips(player);
            var named = new Dictionary<string, Node3D>(StringComparer.Ordinal);
            // Collects the node named Jackstay and every node whose name is in RequiredPivots. A
            // second node with any of these names throws.
            foreach (var node in Walk(rig)) if (node is Node3D n && (n.Name == "Jackstay" || Array.IndexOf(RequiredPivots, n.Name.ToString()) >= 0) && !named.TryAdd(n.Name.ToString(), n))
                        throw Invalid($"Duplicate pivot {n.Name}.");
            // Without a Jackstay node, the instantiated scene root serves as the rig root.
            var root = named.TryGetValue("Jackstay", out var r) ? r : rig;
            // Checks root and each ancestor up to and including the instantiated scene node. All
            // must have identity transforms, so pivot poses relative to root are also relative to
            // the rig.
            for (Node? p = root; p != null; p = p.GetParent()) if (p is Node3D n && !n.Transform.IsEqualApprox(Transform3D.Identity)) throw Invalid("The imported root must have an identity transform.");
                else if (p == rig) break;
            var pivots = new Node3D[RequiredPivots.Length]; var pivotIndex = new Dictionary<Node, int>();
            for (var i = 0; i < pivots.Length; i++)
            {
                if (!named.TryGetValue(RequiredPivots[i], out var pivot)) throw Invalid("Missing pivot " + RequiredPivots[i] + ".");
                pivots[i] = pivot; pivotIndex[pivot] = i;
            }
            var parents = new int[pivots.Length];
            for (var i = 0; i < pivots.Length; i++)
            {
                var parent = pivots[i].GetParent();
                // -1 means a direct child of root, a pivot index means a child of that pivot, and
                // -2 means anything else. Example: if Wheel_FL (1) hangs under FrontArticulation
                // (0), parents[1] is 0. Requiring the parent index below i lets Compose work in
                // one forward pass.
                parents[i] = parent == root ? -1 : pivotIndex.TryGetValue(parent, out var p) ? p : -2;
                if (parents[i] < -1 || parents[i] >= i) throw Invalid($"Pivot {pivots[i].Name} has an unexpected or non-topological parent.");
            }
            ValidateTracks(player, pivotIndex);
            var library = new AnimationLibrary();
            foreach (var name in ClipNames)
            {
                // Duplicates are set to LoopMode None, so seeking to a clip's exact end returns
                // its last pose instead of wrapping. Wrapping is done later in Sample.
                var animation = (Animation)player.GetAnimation(name).Duplicate();
                animation.LoopMode = Animation.LoopModeEnum.None;
                if (library.AddAnimation(name, animation) != Error.Ok) throw Invalid("Could not prepare clip " + name + ".");
            }
            // Replaces every imported library with the private one under the default name, so Play
            // and GetAnimation below resolve to the non-looping duplicates.
            foreach (var name in player.GetAnimationLibraryList()) player.RemoveAnimationLibrary(name);
            if (player.AddAnimationLibrary(string.Empty, library) != Error.Ok) throw Invalid("Could not attach the private sampling library.");
            host.AddChild(rig, false, Node.InternalMode.Disabled);
            if (!rig.IsNodeReady()) throw Invalid("The temporary imported rig did not enter its ready state.");
            var clips = new Dictionary<string, Clip>(StringComparer.Ordinal);
            for (var ci = 0; ci < ClipNames.Length; ci++)
            {
                // The +1 keeps a frame at both ends. For a 4 s clip, Round(120)+1 gives 121
                // frames, and for RESET 1 + 1 gives 2.
                var name = ClipNames[ci]; var duration = player.GetAnimation(name).Length; var frames = (int)Math.Round(duration * FramesPerSecond) + 1;
                var clip = new Clip(duration, frames, pivots.Length);
                // Applies RESET at time 0 before switching clips, so pivots that a clip does not
                // animate start from the RESET pose, not from the previous clip.
                player.Play("RESET"); player.Seek(0d, true, true); player.Play(name);
                // Materialize every rigid pivot for every sampled frame; no play/seek state remains behind.
                for (var f = 0; f < frames; f++)
                {
                    // Min keeps the last sample from passing the clip length when rounding added a
                    // frame. In a 4 s clip, frame 120 seeks to exactly 4.0.
                    player.Seek(Math.Min(duration, f / (double)FramesPerSecond), true, true);
                    for (var p = 0; p < pivots.Length; p++)
                    {
                        var value = pivots[p].Transform;
                        // Rejects non-finite transforms and any basis whose scale axis is zero or
                        // negative before storing it at index f × pivot count + p.
                        if (!value.IsFinite() || value.Basis.Scale.X <= 0f || value.Basis.Scale.Y <= 0f || value.Basis.Scale.Z <= 0f) throw Invalid($"Clip {name}, frame {f}, pivot {pivots[p].Name} has an invalid transform.");
                        clip.Poses[f * pivots.Length + p] = value;
                    }
                    // Compose treats root-level pivots as relative to an identity root, so a clip
                    // that moves the root breaks that and throws.
                    if (!root.Transform.IsEqualApprox(Transform3D.Identity)) throw Invalid("Clip " + name + " contains root motion.");
                } player.Pause();
                clips.Add(name, clip);
            }
            ValidateBoundaries(clips, pivots.Length);
            var model = new GroundBuilderModel(ReadParts(rig, root, pivotIndex), parents, clips);
            // 607 is 2 + 121 + 121 + 91 + 181 + 91, the frame counts of RESET, Idle, Driving,
            // WorkStartup, Working and Shutdown.
            if (model.CachedPoseCount != 607) throw Invalid($"Expected 607 sampled poses; found {model.CachedPoseCount}.");
            _shared = model; return model;
        }
        finally
        {
            // Runs on success and on failure, so the temporary rig never stays under the host. The
            // model keeps no node references, only resources and copied transforms.
            StopPlayer(rig); rig.GetParent()?.RemoveChild(rig); rig.Free();
        }
    }
    /// <summary>
    /// Same as Create; the host matters only until the first successful load.
    /// </summary>
    public static GroundBuilderModel? Shared(Node3D host) => Create(host);
    /// <summary>
    /// Null when the asset is unavailable; otherwise a new stowed group on every call.
    /// </summary>
    public static Node3D? Stowed(Node3D host, Color team) => Create(host)?.CreateStowed(team);

    /// <summary>
    /// -1 for unknown names; otherwise the index into every pose array.
    /// </summary>
    public int IndexOfPivot(string name) => Array.IndexOf(PivotNames, name);
    private static void StopPlayer(Node rig)
    {
        foreach (var node in Walk(rig)) if (node is AnimationPlayer p) p.Stop();
    }

    private static void ValidateClips(AnimationPlayer player)
    {
        // Counts clips across all attached libraries, so an extra clip fails even if all six
        // expected names exist.
        if (player.GetAnimationList().Length != 6) throw Invalid("Expected exactly six named clips.");
        for (var i = 0; i < ClipNames.Length; i++)
        {
            var name = ClipNames[i];
            if (!player.HasAnimation(name)) throw Invalid("Missing clip " + name + ".");
            var animation = player.GetAnimation(name); var loop = name is "Idle" or "Driving" or "Working";
            // Durations may differ from the table by up to 0.002 s. Idle, Driving and Working must
            // have loop mode 1 and the others 0.
            if (!double.IsFinite(animation.Length) || Math.Abs(animation.Length - ClipDurations[i]) > 0.002 || (long)animation.LoopMode != (loop ? 1L : 0L) || animation.GetTrackCount() == 0) throw Invalid("Clip " + name + " has an unexpected duration, loop flag or empty tracks.");
        }
    }

    private static void ValidateTracks(AnimationPlayer player, Dictionary<Node, int> pivots)
    {
        // Track paths resolve from the player's RootNode, as the player itself resolves them.
        var root = player.GetNode(player.RootNode);
        foreach (var name in ClipNames)
        {
            var animation = player.GetAnimation(name);
            for (var i = 0; i < animation.GetTrackCount(); i++)
            {
                var type = animation.TrackGetType(i);
                if (type is not (Animation.TrackType.Position3D or Animation.TrackType.Rotation3D or Animation.TrackType.Scale3D)) throw Invalid("Clip " + name + " has a non-transform track.");
                // Only the node part of the path before any colon is looked up. The target must be
                // one of the required pivots, so tracks on root or on meshes fail.
                var path = animation.TrackGetPath(i).ToString(); var colon = path.IndexOf(':'); var target = root.GetNodeOrNull(colon < 0 ? path : path[..colon]);
                if (target == null || !pivots.ContainsKey(target)) throw Invalid($"Clip {name} targets an unknown pivot: {path}.");
            }
        }
    }

    private static List<Part> ReadParts(Node3D rig, Node3D root, Dictionary<Node, int> pivots)
    {
        // hulls shares one ShaderMaterial among all surfaces whose hull material is the same
        // instance. The two flags record that each surface kind appeared at least once.
        var parts = new List<Part>(); var hulls = new Dictionary<ulong, ShaderMaterial>(); var hull = false; var emissive = false;
        foreach (var node in Walk(rig))
        {
            if (node is not MeshInstance3D mesh) continue;
            if (mesh.Mesh == null) throw Invalid($"Mesh {mesh.Name} has no mesh resource.");
            // Parts may sit on root (-1) or directly on a pivot. Any other parent throws, so every
            // mesh is rigidly attached.
            var parentNode = mesh.GetParent(); var parent = parentNode == root ? -1 : pivots.TryGetValue(parentNode, out var p) ? p : -2;
            if (parent < -1) throw Invalid($"Mesh {mesh.Name} has an unexpected parent.");
            // The mesh is duplicated before SurfaceSetMaterial, so the imported resource is left
            // unchanged. The original materials are kept in SourceMaterials for CreateStowed.
            var mutable = (Mesh)mesh.Mesh.Duplicate(); var materials = new Material[mutable.GetSurfaceCount()];
            for (var s = 0; s < materials.Length; s++)
            {
                var source = mesh.GetActiveMaterial(s) ?? throw Invalid($"Mesh {mesh.Name} has no surface material.");
                materials[s] = source;
                if (source is BaseMaterial3D m && source.ResourceName == "hull")
                {
                    if (m.AlbedoTexture == null || m.RoughnessTexture == null || m.MetallicTexture == null || m.AOTexture == null || !m.NormalEnabled || m.NormalTexture == null || m.Transparency != BaseMaterial3D.TransparencyEnum.Disabled || m.RoughnessTextureChannel != BaseMaterial3D.TextureChannel.Green || m.MetallicTextureChannel != BaseMaterial3D.TextureChannel.Blue || m.AOTextureChannel != BaseMaterial3D.TextureChannel.Red) throw Invalid("Hull material must retain opaque albedo/owner mask, packed ORM and tangent normal maps.");
                    // Built once per source material with instance_team set, so the owner colour
                    // comes from COLOR instead of the team_color uniform.
                    if (!hulls.TryGetValue(m.GetInstanceId(), out var shared)) { shared = StructureModels.Surface(m, true, default, InstanceShader); shared.SetShaderParameter("instance_team", true); hulls.Add(m.GetInstanceId(), shared); }
                    mutable.SurfaceSetMaterial(s, shared); hull = true;
                }
                else if (source.ResourceName == "emissive") { mutable.SurfaceSetMaterial(s, source); emissive = true; }
                else throw Invalid($"Unexpected material {source.ResourceName} on {mesh.Name}.");
            }
            if (!mesh.Transform.IsFinite()) throw Invalid($"Mesh {mesh.Name} has an invalid local transform.");
            parts.Add(new Part(mutable, parent, mesh.Transform, mesh.Name, materials));
        }
        // Walk is pre-order, so Parts follow the scene order of the meshes.
        if (parts.Count != 19 || !hull || !emissive) throw Invalid("Expected nineteen rigid meshes with hull and emissive surfaces.");
        return parts;
    }

    private static Shader InstanceShader
    {
        get
        {
            if (_instanceShader != null) return _instanceShader;
            // The result is cached in _instanceShader, so the production shader is loaded and
            // rewritten only once.
            var source = GD.Load<Shader>("res://Assets/Structures/team_mask.gdshader") ?? throw Invalid("The production team-mask shader is missing.");
            var fragment = source.Code.IndexOf("void fragment() {", StringComparison.Ordinal);
            if (fragment < 0) throw Invalid("The production shader's fragment entry point changed.");
            // Only the fragment part is rewritten. team_color uses there read a local owner that
            // takes COLOR.rgb when instance_team is true, while declarations before the fragment
            // keep their names.
            var body = source.Code[fragment..].Replace("team_color", "owner").Replace("void fragment() {", "void fragment() {\n    vec3 owner = instance_team ? COLOR.rgb : team_color;");
            return _instanceShader = new Shader { Code = source.Code[..fragment] + "uniform bool instance_team = false;\n\n" + body };
        }
    }

    private static void ValidateBoundaries(Dictionary<string, Clip> clips, int pivots)
    {
        // The three looping clips must end where they start, and the Idle, WorkStartup, Working,
        // Shutdown, Idle chain must meet at each handoff, so a switch shows no jump.
        Near(clips["Idle"], 0, clips["Idle"], clips["Idle"].FrameCount - 1, pivots, "Idle loop");
        Near(clips["Driving"], 0, clips["Driving"], clips["Driving"].FrameCount - 1, pivots, "Driving loop");
        Near(clips["Working"], 0, clips["Working"], clips["Working"].FrameCount - 1, pivots, "Working loop");
        Near(clips["Idle"], 0, clips["WorkStartup"], 0, pivots, "Idle/startup");
        Near(clips["WorkStartup"], clips["WorkStartup"].FrameCount - 1, clips["Working"], 0, pivots, "Startup/working");
        Near(clips["Working"], 0, clips["Shutdown"], 0, pivots, "Working/shutdown");
        Near(clips["Shutdown"], clips["Shutdown"].FrameCount - 1, clips["Idle"], 0, pivots, "Shutdown/Idle");
    }

    private static void Near(Clip first, int frameA, Clip second, int frameB, int pivots, string label)
    {
        for (var i = 0; i < pivots; i++)
        {
            var a = first.Poses[frameA * pivots + i]; var b = second.Poses[frameB * pivots + i];
            // Compares the origin and each basis column separately within 0.002, so differences in
            // position, rotation or scale all count.
            if (a.Origin.DistanceTo(b.Origin) > 0.002f || a.Basis.X.DistanceTo(b.Basis.X) > 0.002f || a.Basis.Y.DistanceTo(b.Basis.Y) > 0.002f || a.Basis.Z.DistanceTo(b.Basis.Z) > 0.002f) throw Invalid($"Pose discontinuity at {label}, pivot {RequiredPivots[i]}.");
        }
    }
    /// <summary>
    /// Throws ArgumentException for an unknown clip name, like Sample.
    /// </summary>
    public double Duration(string clip) => GetClip(clip).Duration;
    public void Sample(string clip, double time, Transform3D[] into)
    {
        ArgumentNullException.ThrowIfNull(into);
        if (into.Length < PivotCount) throw new ArgumentException("Pose storage is smaller than the rig.", nameof(into));
        if (!double.IsFinite(time)) throw new ArgumentOutOfRangeException(nameof(time), "Pose time must be finite.");
        var animation = GetClip(clip);
        // Idle, Driving and Working wrap, so -1 in a 4 s clip becomes 3. The other clips clamp to the
        // range 0 to duration.
        time = clip is "Idle" or "Driving" or "Working" ? (time % animation.Duration + animation.Duration) % animation.Duration : Math.Clamp(time, 0d, animation.Duration);
        // Frame positions come from time × 30, capped at the last frame. Example: 1.01 s gives
        // 30.3, so frames 30 and 31 are blended with amount 0.3.
        var continuous = Math.Min(animation.FrameCount - 1, time * FramesPerSecond);
        // At a clamped end, such as 3 s in a 91-frame clip, both indices are 90 and amount is 0.
        var first = (int)Math.Floor(continuous); var second = Math.Min(first + 1, animation.FrameCount - 1); var amount = (float)(continuous - first);
        var a = first * PivotCount; var b = second * PivotCount;
        for (var p = 0; p < PivotCount; p++) into[p] = animation.Poses[a + p].InterpolateWith(animation.Poses[b + p], amount);
    }
    public void Compose(Transform3D[] local, Transform3D[] world)
    {
        ArgumentNullException.ThrowIfNull(local); ArgumentNullException.ThrowIfNull(world);
        if (local.Length < PivotCount || world.Length < PivotCount) throw new ArgumentException("Pose storage is smaller than the rig.");
        // Depends on parents preceding children, so world[ParentIndices[i]] is already filled.
        // Root-level pivots copy their local pose, because root is identity.
        for (var i = 0; i < PivotCount; i++) world[i] = ParentIndices[i] < 0 ? local[i] : world[ParentIndices[i]] * local[i];
    }

    public Node3D CreateStowed(Color team)
    {
        var group = new Node3D { Name = "GroundBuilder_Stowed" };
        // The stowed copy uses the rest pose, Idle frame 0, composed into root-relative
        // transforms.
        var world = new Transform3D[PivotCount]; Compose(RestLocal, world);
        foreach (var part in Parts)
        {
            // Each part sits at its pivot's composed transform times its own local offset, or at
            // that offset alone when it hangs from root.
            var instance = new MeshInstance3D { Name = part.Name, Mesh = part.Mesh, Transform = (part.ParentPivot < 0 ? Transform3D.Identity : world[part.ParentPivot]) * part.LocalTransform };
            for (var s = 0; s < part.SourceMaterials.Length; s++)
                if (part.SourceMaterials[s] is BaseMaterial3D hull && part.SourceMaterials[s].ResourceName == "hull")
                {
                    var key = (hull.GetInstanceId(), team);
                    // Hull surfaces get a team-coloured material as a per-instance override. The
                    // shared duplicated mesh and its instance-team material stay unchanged.
                    if (!_stowedMaterials.TryGetValue(key, out var material)) _stowedMaterials[key] = material = StructureModels.Surface(hull, true, team);
                    instance.SetSurfaceOverrideMaterial(s, material);
                }
            group.AddChild(instance, false, Node.InternalMode.Disabled);
        }
        return group;
    }

    /// <summary>
    /// Unknown names throw ArgumentException, not InvalidOperationException.
    /// </summary>
    private Clip GetClip(string name) => _clips.TryGetValue(name, out var clip) ? clip : throw new ArgumentException("Unknown Jackstay clip " + name + ".", nameof(name));
    private static InvalidOperationException Invalid(string detail) => new(InvalidMessage(detail));
    /// <summary>
    /// Every validation failure message starts with the asset path.
    /// </summary>
    private static string InvalidMessage(string detail) => "Invalid Ground Builder asset " + ModelPath + ": " + detail;
    /// <summary>
    /// Lazy pre-order, depth-first walk that yields a node before its children, starting with root
    /// itself.
    /// </summary>
    private static IEnumerable<Node> Walk(Node root)
    {
        yield return root;
        foreach (var child in root.GetChildren()) foreach (var node in Walk(child)) yield return node;
    }

    /// <summary>
    /// One rigid mesh, the pivot it follows (-1 for root), and its transform relative to that
    /// pivot.
    /// </summary>
    public sealed class Part
    {
        public Mesh Mesh { get; }
        public int ParentPivot { get; }
        public Transform3D LocalTransform { get; }
        public string Name { get; }
        /// <summary>
        /// The imported surface materials by surface index, which CreateStowed uses to build
        /// team-coloured hull materials.
        /// </summary>
        internal Material[] SourceMaterials { get; }
        internal Part(Mesh mesh, int parentPivot, Transform3D localTransform, string name, Material[] sourceMaterials)
        { Mesh = mesh; ParentPivot = parentPivot; LocalTransform = localTransform; Name = name; SourceMaterials = sourceMaterials; }
    }

    /// <summary>
    /// Poses is frame-major: pivot p of frame f sits at f × pivotCount + p. With 18 pivots, frame 2
    /// pivot 3 is index 39.
    /// </summary>
    private sealed class Clip
    {
        internal readonly double Duration; internal readonly int FrameCount; internal readonly Transform3D[] Poses;
        internal Clip(double duration, int frameCount, int pivotCount) { Duration = duration; FrameCount = frameCount; Poses = new Transform3D[frameCount * pivotCount]; }
    }
}
