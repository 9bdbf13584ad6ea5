using Godot;
using System;

namespace ManKind.Client
{
    /// <summary>
    /// Zoom-based planet camera: the focus point is always a direction on the unit sphere,
    /// the camera orbits it as one rigid frame, and a drag moves the ground in step with the
    /// cursor at every zoom level.
    /// </summary>
    public partial class OrbitCamera : Camera3D
    {
        public float PlanetRadius { get; set; } = 1000f;
        public Func<Vector3, float> GroundHeight { get; set; } = _ => 0f;
        public Vector3 Focus { get; private set; } = Vector3.Up;
        public Vector3 Heading { get; private set; } = Vector3.Forward;
        public float Distance { get; set; } = 3000f;
        /// <summary>About 25 m above the mesh.</summary>
        public float MinDistance => 25f;
        public float MaxDistance => PlanetRadius * 4.5f;

        /// <summary>Least height above the ground a glide keeps.</summary>
        public const float GlideGroundClearance = 30f;

        /// <summary>The scroll wheel reached its furthest distance: the view asks to leave.
        /// Without a handler the wheel simply stays at the furthest distance.</summary>
        public event Action LeavePlanetRequested;
        private bool _dragging;
        private Transform3D? _from;
        private double _glideFor = -1, _glideSeconds;
        public bool Gliding => _from.HasValue;
        /// <summary>1 while <see cref="HoldAt"/> stands still, falling to 0 as the glide runs:
        /// how much of the view is that stand-still image rather than a sphere.</summary>
        public float HoldWeight { get; private set; }

        public void LookAtDirection(Vector3 focus, float distance, Vector3? heading = null)
        {
            Focus = focus.Normalized();
            // With no heading given, the reference is world up unless the focus is within about 25
            // degrees of a pole, where up would be nearly parallel to the focus and the projection
            // below would collapse.
            Vector3 toward = heading ?? (Mathf.Abs(Focus.Dot(Vector3.Up)) > 0.9f ? Vector3.Forward : Vector3.Up);
            // Projects the heading onto the tangent plane at the focus, so heading and focus stay
            // perpendicular unit vectors.
            Heading = (toward - Focus * toward.Dot(Focus)).Normalized();
            // Every entry point clamps distance, so Apply never sees a value outside the zoom
            // range.
            Distance = Mathf.Clamp(distance, MinDistance, MaxDistance);
            Apply();
        }

        /// <summary>
        /// Holds the camera at a given view until <see cref="Glide"/> flies it to its own framing.
        /// </summary>
        /// <param name="from">Where the camera was looking from.</param>
        public void HoldAt(Transform3D from)
        {
            _from = from;
            // A new hold cancels any running glide; the camera stays on the held view until Glide
            // is called.
            _glideFor = -1;
            HoldWeight = 1f;
            Apply();
        }

        /// <summary>
        /// Starts flying the camera from where <see cref="HoldAt"/> left it to the place
        /// <see cref="LookAtDirection"/> puts it. Does nothing without a hold or while a glide
        /// is already running.
        /// </summary>
        public void Glide(double seconds)
        {
            if (!_from.HasValue || _glideFor >= 0)
            {
                return;
            }

            _glideFor = 0;
            // The floor of a millisecond keeps the division in Apply finite when zero or a
            // negative duration is passed.
            _glideSeconds = Math.Max(1e-3, seconds);
        }

        /// <summary>Cuts a glide short; the camera takes its own framing on the next update.</summary>
        public void StopGlide()
        {
            _from = null;
            _glideFor = -1;
            HoldWeight = 0f;
        }

        /// <summary>Position along the zoom range, 0 fully in to 1 fully out.</summary>
        public float ZoomT
            => Mathf.Clamp(Mathf.Log(Distance / MinDistance) / Mathf.Log(MaxDistance / MinDistance), 0, 1);

        public void CancelDrag()
        {
            _dragging = false;
        }

        public override void _UnhandledInput(InputEvent e)
        {
            if (InputGate.Blocked)
            {
                return;
            }

            if (e is InputEventMouseButton button)
            {
                if (button.ButtonIndex == MouseButton.WheelUp && button.Pressed)
                {
                    // Each notch scales distance by 0.87, so zoom steps are even on a log scale;
                    // for example 3000 becomes 2610 and then 2270.7.
                    Distance = Mathf.Max(MinDistance, Distance * 0.87f);
                }
                else if (button.ButtonIndex == MouseButton.WheelDown && button.Pressed)
                {
                    // At the far end, the wheel asks to leave the planet.
                    if (Distance >= MaxDistance * 0.999f && LeavePlanetRequested != null)
                    {
                        // The drag is dropped so that a right button still held does not carry
                        // motion into whatever view takes over.
                        _dragging = false;
                        GetViewport().SetInputAsHandled();
                        LeavePlanetRequested();
                    }
                    else
                    {
                        Distance = Mathf.Min(MaxDistance, Distance / 0.87f);
                    }
                }
                else if (button.ButtonIndex == MouseButton.Right)
                {
                    _dragging = button.Pressed;
                }
            }
            else if (e is InputEventMouseMotion motion && _dragging)
            {
                if (Input.IsKeyPressed(Key.Shift))
                {
                    // Shift turns a horizontal drag into yaw at 0.005 radians per pixel, so 200
                    // pixels is one radian.
                    Yaw(-motion.Relative.X * 0.005f);
                }
                else
                {
                    Pan(-motion.Relative.X, motion.Relative.Y, true);
                }
            }
        }

        public override void _Process(double delta)
        {
            // If the release is missed, for example because the gate closed mid-drag, polling the
            // button each frame ends the drag anyway.
            if (InputGate.Blocked || !Input.IsMouseButtonPressed(MouseButton.Right))
            {
                _dragging = false;
            }

            float dt = (float)delta;
            // Keys are ignored while a text field has focus, so typing W, A, S or D does not move
            // the camera.
            if (!InputGate.Blocked && GetViewport().GuiGetFocusOwner() is not LineEdit)
            {
                float speed = 1.2f;
                Vector2 move = Vector2.Zero;
                if (Input.IsKeyPressed(Key.W) || Input.IsKeyPressed(Key.Up))
                {
                    move.Y += 1;
                }
                if (Input.IsKeyPressed(Key.S) || Input.IsKeyPressed(Key.Down))
                {
                    move.Y -= 1;
                }
                if (Input.IsKeyPressed(Key.D) || Input.IsKeyPressed(Key.Right))
                {
                    move.X += 1;
                }
                if (Input.IsKeyPressed(Key.A) || Input.IsKeyPressed(Key.Left))
                {
                    move.X -= 1;
                }
                if (move != Vector2.Zero)
                {
                    // Speed is scaled by distance, so the ground seems to move at the same rate on
                    // screen at any zoom: 1.2 distances per second.
                    Pan(move.X * speed * dt * Distance, move.Y * speed * dt * Distance, false);
                }
                if (Input.IsKeyPressed(Key.Q))
                {
                    Yaw(1.5f * dt);
                }
                if (Input.IsKeyPressed(Key.E))
                {
                    Yaw(-1.5f * dt);
                }
            }

            // The glide keeps its own clock.
            if (_glideFor >= 0)
            {
                // The clock only runs after Glide starts; during a hold it stays at -1 and the
                // view stays frozen.
                _glideFor += delta;
            }
            Apply();
        }

        /// <summary>Pans along the sphere at zoom 1:1 with pixels, or moves along orbit-frame axes.</summary>
        public void Pan(float right, float forward, bool pixels)
        {
            // In pixel mode one screen height equals 1.1 times the distance, so the ground follows
            // the cursor at any zoom. At distance 1000 on a 1000 px viewport, each pixel is 1.1
            // units.
            float scale = pixels ? Distance / GetViewport().GetVisibleRect().Size.Y * 1.1f : 1f;
            Vector3 offset = Heading.Cross(Focus).Normalized() * right + Heading * forward;
            float length = offset.Length() * scale;
            if (length < 1e-4f)
            {
                return;
            }
            // The arc length on the sphere becomes an angle; 100 units on a radius of 1000 is 0.1
            // rad.
            float angle = length / PlanetRadius;
            Vector3 axis = Focus.Cross(offset.Normalized()).Normalized();
            Focus = Focus.Rotated(axis, angle).Normalized();
            Heading = Heading.Rotated(axis, angle);
            // Rotating the heading with the focus can drift it slightly, so it is projected back
            // onto the tangent plane and normalized again.
            Heading = (Heading - Focus * Heading.Dot(Focus)).Normalized();
        }

        public void Yaw(float radians)
        {
            Heading = Heading.Rotated(Focus, radians).Normalized();
        }

        private void Apply()
        {
            // Pitch from 42 degrees to nearly straight down as the camera zooms out.
            float pitch = Mathf.Lerp(Mathf.DegToRad(42f), Mathf.DegToRad(89.5f),
                Mathf.SmoothStep(0.15f, 0.75f, ZoomT));
            // Negative ground heights are ignored, so the target never sinks below the sphere
            // radius.
            float targetRadius = PlanetRadius + Mathf.Max(0f, GroundHeight(Focus));
            Vector3 target = Focus * targetRadius;
            Vector3 position = target
                + (Focus * Mathf.Sin(pitch) + (-Heading) * Mathf.Cos(pitch)) * Distance;
            Vector3 camUp = (Focus * Mathf.Cos(pitch) + Heading * Mathf.Sin(pitch)).Normalized();
            // The near plane follows distance, which keeps depth precision up close; at 3000 it is
            // 30, and it stays between 0.1 and 50.
            Near = Mathf.Clamp(Distance * 0.01f, 0.1f, 50f);
            Far = PlanetRadius * 12f;
            if (_from is { } from)
            {
                // While holding without a glide, owed is 0 and the held view is shown unchanged.
                double owed = _glideFor < 0 ? 0 : Math.Clamp(_glideFor / _glideSeconds, 0, 1);
                // On finishing, the camera takes the normal framing in the same frame, so there is
                // no one-frame jump.
                if (owed >= 1)
                {
                    _from = null;
                    _glideFor = -1;
                    HoldWeight = 0;
                    GlobalPosition = position;
                    LookAt(target, camUp);
                    return;
                }

                // Ease-in then ease-out: leave the hold slowly, then decelerate into the
                // framing.
                float t = (float)(owed * owed * (3.0 - 2.0 * owed));
                HoldWeight = 1f - t;
                GlideFrom(from, t, position, target, camUp);
                return;
            }
            GlobalPosition = position;
            LookAt(target, camUp);
        }

        /// <summary>
        /// <c>s</c> of the way from a held view to the camera's own place: the direction from
        /// the planet's centre by spherical interpolation, the radius logarithmically and never
        /// closer to the ground than <see cref="GlideGroundClearance"/>, aimed from the held line
        /// of sight toward the target.
        /// </summary>
        /// <param name="position">the glide's destination</param>
        /// <param name="target">the focus it ends on</param>
        private void GlideFrom(Transform3D from, float s, Vector3 position, Vector3 target, Vector3 camUp)
        {
            Vector3 held = from.Origin;
            // The held origin is assumed to be off the planet's centre; a zero length would divide
            // by zero here.
            float held0 = held.Length();
            float rideAt = position.Length();
            Vector3 fromUp = held / held0;
            Vector3 toUp = position / rideAt;
            if (fromUp.Dot(toUp) < -0.999f)
            {
                // Directly across the planet from each other: there is no single arc to slerp
                // over, so nudge the start along the heading to pick one.
                fromUp = (fromUp + Heading * 1e-2f).Normalized();
            }
            Vector3 up = fromUp.Slerp(toUp, s).Normalized();
            // Geometric interpolation keeps zoom speed even when the glide spans very different
            // altitudes. From 8000 to 1100 at s = 0.5, the radius is about 2966.
            float radius = held0 * Mathf.Pow(rideAt / held0, s);
            // Never below the ground plus the clearance.
            radius = Mathf.Max(radius, PlanetRadius + Mathf.Max(0f, GroundHeight(up)) + GlideGroundClearance);
            // Start aiming along the held line of sight, then turn toward the target.
            Vector3 held0Dir = -from.Basis.Z;
            // Ahead is the distance along the held view to the point closest to the centre; if
            // that point is behind the camera, the held radius is used as the reach.
            float ahead = -held.Dot(held0Dir);
            Vector3 picked = held + held0Dir * (ahead > 0 ? ahead : held0);
            Vector3 lookAt = picked.Lerp(target, s);
            Vector3 arc = up * radius;
            Vector3 camTop = from.Basis.Y.Lerp(camUp, s);
            Vector3 toward = lookAt - arc;
            if (toward.LengthSquared() < 1e-6f)
            {
                // The aim point sits on the camera: look at the planet's centre instead.
                toward = -arc;
            }
            // If the up vector is parallel to the view direction, LookAt has no valid basis, so
            // the local vertical is used instead.
            if (camTop.Cross(toward).LengthSquared() < 1e-8f)
            {
                camTop = up;
            }
            GlobalPosition = arc;
            LookAt(arc + toward, camTop.Normalized());
            Near = Mathf.Clamp((radius - PlanetRadius) * 0.01f, 0.1f, 50f);
            // The far plane grows with the glide radius so the whole planet stays inside the
            // frustum from high starts.
            Far = Mathf.Max(PlanetRadius * 12f, radius + PlanetRadius * 2f);
        }
    }
}
