/*
 * Holds the player's camera as a focus point on the XZ plane plus distance, pitch and yaw, and
 * turns it into a CameraPose each frame through SpaceLayout. Zoom, Orbit and Pan change that state
 * directly, cancel any ease and bump Taken. Set places the camera at once, EaseTo and EaseToFollow
 * start a timed ease, and Follow tracks a ship. Update must run every frame with a lookup from
 * player id to ship position. It steps an active ease, or else moves the focus onto a followed
 * ship and lets SpaceLayout settle the yaw over delta. _snap makes the next frame skip that
 * settling.
 */
using Godot;
using ManKind.Sim.Numerics;
using ManKind.Sim.Space;
using System;

namespace ManKind.Client
{
    /// <summary>
    /// What the player holds: where they are looking from, and what they have done
    /// about it. Settles toward SpaceLayout's wanted eye rather than tracking it,
    /// which is what keeps a zoom from a panned position from cutting to its target.
    /// </summary>
    public sealed class SpaceViewCamera
    {
        readonly SpaceLayout _layout;
        /// <summary>
        /// Player id of the ship the focus tracks; null when the camera is free.
        /// </summary>
        public int? Following { get; private set; }
        public double FocusX, FocusZ, Distance, Pitch, Yaw;
        public CameraPose Pose { get; private set; }
        public CameraPose Wanted { get; private set; }
        public bool Easing => _ease != null;
        public int Taken { get; private set; }
        public void Take() => Taken++;
        Ease _ease;
        /// <summary>
        /// How long an ease may hold at its end while the yaw is still catching up. The yaw
        /// turns at most a quarter turn a second, so without this a distant approach could
        /// stay off its heading for seconds.
        /// </summary>
        const double HoldMost = 2.5;
        /// <summary>
        /// When set, Update centres on the ship for a single frame and then drops Following.
        /// </summary>
        bool _once;
        /// <summary>
        /// Next frame uses the Camera overload without delta, so there is no yaw chase across a
        /// cut.
        /// </summary>
        bool _snap;

        public SpaceViewCamera(SpaceLayout layout)
        {
            _layout = layout;
            Set(layout.StartCamera);
        }

        public void Set(CameraPose pose)
        {
            _ease = null; Following = null;
            FocusX = pose.Target.X; FocusZ = pose.Target.Z;
            Distance = pose.Distance; Pitch = pose.Pitch; Yaw = pose.Yaw;
            var target = new Vec3d(FocusX, 0, FocusZ);
            Wanted = new CameraPose(SpaceLayout.CameraTarget(target, Distance, Pitch), Distance, Pitch, Yaw);
            Pose = _layout.Camera(target, Distance, Pitch, Yaw);
            _snap = true;
        }

        public void EaseTo(CameraPose pose, double seconds)
        {
            Following = null;
            // Turn is the shortest signed way round, e.g. from yaw 3.0 to -3.0: -6.0 wraps to
            // about +0.28. The floor on Seconds keeps EaseFrame's delta / Seconds finite.
            _ease = new Ease
            {
                FromX = FocusX, FromZ = FocusZ, FromD = Distance, FromP = Pitch, FromYaw = Yaw,
                ToX = pose.Target.X, ToZ = pose.Target.Z, ToD = pose.Distance, ToP = pose.Pitch,
                ToYaw = pose.Yaw, Turn = Wrap(pose.Yaw - Yaw),
                Seconds = Math.Max(.001, seconds), Asked = Yaw,
            };
        }

        /// <summary>Close on the ship at wherever it is now, and stay.</summary>
        public void EaseToFollow(int playerId, double distance, double pitch, double seconds)
        {
            Following = null;
            // The target starts at the current focus; EaseFrame replaces it each frame with the
            // ship's position while the lookup finds it. Yaw is left as it is.
            _ease = new Ease
            {
                FromX = FocusX, FromZ = FocusZ, FromD = Distance, FromP = Pitch, FromYaw = Yaw,
                ToX = FocusX, ToZ = FocusZ,
                ToD = distance, ToP = pitch, ToYaw = Yaw, Turn = 0,
                Seconds = Math.Max(.001, seconds), FollowId = playerId, Asked = Yaw,
            };
        }

        public void Follow(int? playerId, bool once = false)
        {
            _ease = null;
            Following = playerId;
            _once = once;
            // Only starting a follow snaps; Follow(null) just stops tracking.
            if (playerId != null)
                _snap = true;
        }

        public void Zoom(double factor)
        {
            Interrupt();
            Taken++;
            // The zoom is multiplicative and clamped, e.g. 1e6 × 1.5 stops at 1.2e6.
            Distance = Math.Clamp(Distance * factor, 8000, 1.2e6);
        }

        public void Orbit(double yaw, double pitch)
        {
            Interrupt();
            Taken++;
            Yaw += yaw;
            var p = Pitch + pitch;
            // A pitch already outside 0.1–1.1 may move back toward the range but not further out,
            // e.g. at 1.3 a +0.1 orbit stays at 1.3, while -0.5 goes to 0.8.
            Pitch = Pitch < 0.1 ? Math.Max(Pitch, Math.Min(p, 1.1))
                  : Pitch > 1.1 ? Math.Min(Pitch, Math.Max(p, 0.1))
                                : Math.Clamp(p, 0.1, 1.1);
        }

        public void Pan(double dx, double dz)
        {
            Interrupt();
            Taken++;
            Following = null;
            // The focus may go a quarter beyond the layout's half side in each axis.
            var bound = _layout.BoundsHalfSide * 1.25;
            FocusX = Math.Clamp(FocusX + dx, -bound, bound);
            FocusZ = Math.Clamp(FocusZ + dz, -bound, bound);
        }

        void Interrupt()
        {
            _ease = null;
        }

        public CameraPose Update(double delta, Func<int, Vec3d?> shipAt)
        {
            // While easing, following and smoothing below are skipped; EaseFrame owns the whole
            // pose.
            if (_ease != null)
                return Pose = EaseFrame(_ease, delta, shipAt);
            bool done = false;
            if (Following is int playerId)
            {
                if (shipAt(playerId) is { } now)
                {
                    FocusX = now.X;
                    FocusZ = now.Z;
                    if (_once)
                    {
                        Following = null;
                    }
                }
                else
                    done = true;       // gone — keep snapping where we are
            }
            var target = new Vec3d(FocusX, 0, FocusZ);
            Wanted = new CameraPose(SpaceLayout.CameraTarget(target, Distance, Pitch), Distance, Pitch, Yaw);
            CameraPose pose;
            if (_snap)
            {
                pose = _layout.Camera(target, Distance, Pitch, Yaw);
                Yaw = pose.Yaw;
                _snap = done;
            }
            else
                (pose, Yaw) = _layout.Camera(target, Distance, Pitch, Yaw, delta);
            return Pose = pose;
        }

        CameraPose EaseFrame(Ease e, double delta, Func<int, Vec3d?> shipAt)
        {
            // Progress runs 0 to 1 over Seconds and then holds at 1.
            e.T = Math.Min(1, e.T + delta / e.Seconds);
            // For a follow ease the end point moves with the ship, so the path bends toward where
            // the ship is now.
            if (e.FollowId is int id && shipAt(id) is { } ship)
            {
                e.ToX = ship.X;
                e.ToZ = ship.Z;
            }

            double d, p, yaw;
            if (e.T >= 1)
            {
                (FocusX, FocusZ, d, p, yaw) = (e.ToX, e.ToZ, e.ToD, e.ToP, e.ToYaw);
                // Held counts time spent at the end while the yaw may still be turning.
                e.Held += delta;
            }
            else
            {
                // Smoothstep, e.g. T = 0.25 gives 0.15625, so motion starts and ends slowly.
                var t = e.T * e.T * (3 - 2 * e.T);
                FocusX = e.FromX + (e.ToX - e.FromX) * t;
                FocusZ = e.FromZ + (e.ToZ - e.FromZ) * t;
                // Distance is interpolated geometrically so each step zooms by the same factor,
                // e.g. 10000 to 40000 at t = 0.5 gives 20000.
                d = e.FromD * Math.Pow(e.ToD / e.FromD, t);
                p = e.FromP + (e.ToP - e.FromP) * t;
                yaw = e.FromYaw + e.Turn * t;
            }
            var target = new Vec3d(FocusX, 0, FocusZ);
            Distance = d;
            Pitch = p;
            Wanted = new CameraPose(SpaceLayout.CameraTarget(target, d, p), d, p, yaw);

            // Asked is the previous frame's wanted yaw; the live yaw is shifted by how far that
            // target moved, so the chase measures against the ease's own progress.
            var wasYaw = Yaw + (yaw - e.Asked);
            e.Asked = yaw;
            // Turn toward the wanted yaw at most a quarter turn a second. At its end the ease
            // lets go once the yaw stops moving, or after HoldMost.
            CameraPose pose;
            double settled;
            if (_snap)
            {
                // No chase across a cut.
                pose = _layout.Camera(target, d, p, yaw);
                settled = pose.Yaw;
                _snap = false;
            }
            else
            {
                // A quarter turn a second, e.g. about 0.026 rad at 60 frames a second.
                double maxStep = Math.PI / 2 * delta;
                var wrongWay = Wrap(yaw - wasYaw);
                double feed = Math.Abs(wrongWay) <= maxStep
                    ? yaw
                    : wasYaw + Math.Sign(wrongWay) * maxStep;
                (pose, settled) = _layout.Camera(target, d, p, feed, wasYaw, delta);
            }
            // The layout moved the yaw off where it started this frame, so it is still turning.
            var farGone = settled != wasYaw;
            Yaw = settled;
            // At the end, a follow ease hands over at once; any other ease waits until the yaw
            // stops or HoldMost has passed.
            if (e.T >= 1 && (e.FollowId != null || !farGone || e.Held >= HoldMost))
            {
                _ease = null;
                if (e.FollowId is int arrived)
                {
                    // Continuous follow from here, not the one-frame kind.
                    Following = arrived;
                    _once = false;
                }
            }
            return pose;
        }

        /// <summary>
        /// IEEERemainder maps the angle into [-π, π], the shortest signed turn.
        /// </summary>
        static double Wrap(double a) => Math.IEEERemainder(a, Math.Tau);

        /// <summary>Frame it, hold a moment, and hand it over.</summary>
        sealed class Ease
        {
            public double FromX, FromZ, FromD, FromP, FromYaw;
            public double ToX, ToZ, ToD, ToP, ToYaw, Turn;
            public double Seconds;
            public int? FollowId;
            public double T, Held, Asked;
        }
    }
}
