using System;
using System.Globalization;

namespace SuperSoundSliderThingPlus.Ui
{
    /// <summary>
    /// The viewer's camera state: which way it looks, how far it is zoomed and how far the view is panned.
    /// It only knows the numbers: rotation turns the camera about the item, panning slides the whole view
    /// instead, and the wheel changes the zoom factor.
    /// </summary>
    internal sealed class ViewerOrbit
    {
        private readonly ViewerSettings _settings;
        private readonly Action<string> _log;

        #region General helpers

        private const float Tiny = 0.000001f;

        /// <summary>
        /// The negated comparison makes NaN count as a difference.
        /// </summary>
        private static bool Differs(float a, float b) => !(Math.Abs(a - b) <= Tiny);

        #endregion

        /// <summary>Yaw in degrees, always within (-180, 180].</summary>
        internal float Yaw { get; private set; }

        /// <summary>Zoom factor, 1 at the start view.</summary>
        internal float Zoom { get; private set; }

        /// <summary>Pitch in degrees, always within the configured pitch limit.</summary>
        internal float Pitch { get; private set; }

        /// <summary>
        /// Pan offset of the item centre along the world axes, in view heights. Panning moves it along the
        /// camera's own screen axes, and its distance from the middle is kept within the pan limit.
        /// </summary>
        internal float PanX { get; private set; }

        internal float PanY { get; private set; }

        internal float PanZ { get; private set; }

        internal ViewerOrbit(ViewerSettings settings, Action<string> log = null)
        {
            _settings = settings ?? new ViewerSettings();
            _log = log;
            // Zoom is still 0 here, so the first Reset always reports a change and logs it.
            Reset();
        }

        /// <summary>Back to the configured start view at zoom 1. Returns true when something actually changed.</summary>
        internal bool Reset()
        {
            float yaw = ViewerMath.WrapYaw(_settings.StartYaw);
            float pitch = ViewerMath.ClampPitch(_settings.StartPitch, _settings.PitchLimit);
            // The pan is compared exactly, while the angles allow the Tiny tolerance.
            bool panned = PanX != 0f || PanY != 0f || PanZ != 0f;
            bool changed = Differs(yaw, Yaw) || Differs(pitch, Pitch) || Differs(Zoom, 1f) || panned;
            Yaw = yaw;
            Pitch = pitch;
            Zoom = 1f;
            PanX = 0f;
            PanY = 0f;
            PanZ = 0f;
            Log("ViewerOrbit: reset to " + this + (changed ? "" : " (already there)"));
            return changed;
        }

        /// <summary>
        /// Slides the view by a drag of (<paramref name="dx"/>, <paramref name="dy"/>) mouse pixels, right and
        /// down positive (like <see cref="Drag"/>). The move follows the camera's own right and up axes, so
        /// the pan keeps working at any yaw and any tilt and does not roll.
        /// Zoomed in, the same pixels move the view further. <paramref name="frameHeightPx"/> is the draw area
        /// height in screen pixels. Returns true when the pan changed.
        /// </summary>
        internal bool Pan(float dx, float dy, float frameHeightPx)
        {
            if (float.IsNaN(dx) || float.IsNaN(dy)) { Log("ViewerOrbit: pan with NaN ignored"); return false; }
            if (!(frameHeightPx >= 1f) || float.IsInfinity(frameHeightPx))
            { Log("ViewerOrbit: pan ignored, frame height " + F(frameHeightPx) + " px is not usable"); return false; }

            // the camera's own right and up; how far it goes is one number, PanSpeed
            float speed = _settings.PanSpeed / (frameHeightPx * Math.Max(0.01f, Zoom));
            ViewerMath.CameraAxes(Yaw, Pitch,
                out float rx, out float ry, out float rz,
                out float ux, out float uy, out float uz);
            // A right drag moves the offset against the camera's right axis, and a down drag moves
            // it along the up axis.
            float px = PanX + (-rx * dx + ux * dy) * speed;
            float py = PanY + (-ry * dx + uy * dy) * speed;
            float pz = PanZ + (-rz * dx + uz * dy) * speed;

            // the tilt reaches both axes, so the distance from the middle is what the limit checks,
            // not each axis on its own
            bool hitLimit = ViewerMath.ClampLength(ref px, ref py, ref pz, _settings.PanLimit);
            // This compares after clamping, so a drag that the limit pushes back to within Tiny of
            // the old point counts as no move.
            bool moved = Math.Abs(px - PanX) > Tiny || Math.Abs(py - PanY) > Tiny || Math.Abs(pz - PanZ) > Tiny;
            if (moved)
            {
                PanX = px;
                PanY = py;
                PanZ = pz;
                return moved;
            }
            // clamping put the point back where it was, so say so instead of making the view look dead
            if (hitLimit)
                Log("ViewerOrbit: pan at the limit (" + F(_settings.PanLimit) + " view heights), view " + this);
            return moved;
        }

        /// <summary>
        /// Turns the camera around the item by (<paramref name="dx"/>, <paramref name="dy"/>) mouse pixels,
        /// with right and down positive, and clamps the pitch at the configured limit.
        /// </summary>
        internal bool Drag(float dx, float dy)
        {
            if (float.IsNaN(dx) || float.IsNaN(dy)) { Log("ViewerOrbit: drag with NaN ignored"); return false; }

            // Example: RotateSpeed 0.4 and a 100 px drag to the right lower the yaw by 40 degrees.
            float yaw = ViewerMath.WrapYaw(Yaw - dx * _settings.RotateSpeed);
            // Dragging down raises the pitch, and clamping at the limit means it can never cross the pole.
            float pitch = ViewerMath.ClampPitch(Pitch + dy * _settings.RotateSpeed, _settings.PitchLimit);
            // Both angles are assigned even when unchanged, so Yaw and Pitch always hold the
            // wrapped and clamped values.
            bool changed = Differs(yaw, Yaw) || Differs(pitch, Pitch);
            Yaw = yaw;
            Pitch = pitch;
            return changed;
        }

        /// <summary>
        /// Zooms by a signed number of wheel notches: negative zooms in, positive zooms out.
        /// Returns false when the zoom was already at the matching end of its range.
        /// </summary>
        internal bool StepZoom(float steps)
        {
            float zoom = ViewerMath.StepZoom(Zoom, steps, _settings.ZoomStep, _settings.ZoomMin, _settings.ZoomMax);
            bool changed = Differs(zoom, Zoom);
            // This logs before the assignment, so the first number is the old zoom.
            Log("ViewerOrbit: zoom " + F(Zoom) + " -> " + F(zoom)
                + " (" + F(steps) + " step(s), range " + F(_settings.ZoomMin) + ".." + F(_settings.ZoomMax)
                + ")" + (changed ? "" : " - at the limit"));
            Zoom = zoom;
            return changed;
        }

        /// <summary>A wheel reading: a positive reading zooms in one notch, a negative one zooms out one notch.</summary>
        internal bool Wheel(float deltaY)
        {
            if (deltaY == 0f || float.IsNaN(deltaY)) return false;
            // Each non-zero reading is exactly one notch, whatever its size. A positive reading
            // becomes step -1, which zooms in.
            return StepZoom(deltaY > 0f ? -1f : 1f);
        }

        private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        public override string ToString() =>
            "yaw " + F(Yaw) + " deg, pitch " + F(Pitch) + " deg, zoom x" + F(Zoom)
            + ", pan (" + F(PanX) + ", " + F(PanY) + ", " + F(PanZ) + ") view heights";

        private void Log(string s) => _log?.Invoke(s);
    }
}
