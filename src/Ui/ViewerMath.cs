using System;

namespace SuperSoundSliderThingPlus.Ui
{
    /// <summary>
    /// Pure math for the model viewer: camera orbit, wheel zoom and drag.
    /// No Unity and no I/O, so it runs in a plain test program as well as in the game.
    /// Angles are in degrees (the slider uses degrees everywhere), sizes are in mod units.
    /// </summary>
    internal static class ViewerMath
    {
        private const double Rad = Math.PI / 180.0;

        /// <summary>The closest allowed camera distance, in item radii. The near plane is a fraction of a unit,
        /// so this is only to keep the camera outside the item.</summary>
        internal const float MinDistanceRadii = 1.5f;

        /// <summary>
        /// Distance at which an item of the given size is centred and fitted into a viewport
        /// of the given aspect and vertical field of view, with <paramref name="margin"/> of free space around it
        /// (<paramref name="margin"/> is a fraction of the fitted size).
        /// </summary>
        internal static float FitDistance(float halfWidth, float halfHeight, float radius, float verticalFovDeg, float aspect, float margin)
        {
            // The negated comparisons also catch NaN. Any field of view outside 1..179 degrees
            // falls back to 30, which keeps the tangent below finite and positive.
            if (!(verticalFovDeg > 1f) || !(verticalFovDeg < 179f)) verticalFovDeg = 30f;
            if (!(aspect > 0.01f) || float.IsInfinity(aspect)) aspect = 1f;
            if (!(margin >= 0f) || float.IsInfinity(margin)) margin = 0f;
            if (!(radius > 0f) || float.IsInfinity(radius)) radius = 0.5f;
            // Missing, zero, negative, NaN or infinite half extents fall back to the radius, so a
            // flat or unknown box still fits its bounding sphere.
            halfWidth = halfWidth > 0f && !float.IsInfinity(halfWidth) ? halfWidth : radius;
            halfHeight = halfHeight > 0f && !float.IsInfinity(halfHeight) ? halfHeight : radius;

            double tanV = Math.Tan(verticalFovDeg * 0.5 * Rad);
            // The horizontal half-angle tangent is the vertical one times the aspect. Multiplying
            // the angle itself would be wrong. Example: 30 degrees gives tanV 0.268, and aspect
            // 16/9 gives tanH 0.476.
            double tanH = tanV * aspect;
            double scale = 1.0 + margin;
            double forW = halfWidth * scale / tanH;
            double forH = halfHeight * scale / tanV;

            // Example: half sizes 1 x 0.5, radius 1.2, 30 degrees, aspect 1, margin 0.08. Then
            // forW = 1.08 / 0.268 = 4.03, forH = 2.02 and the floor is 1.8, so the distance is
            // 4.03.
            return (float)Math.Max(radius * MinDistanceRadii, Math.Max(forW, forH));
        }

        /// <summary>Pitch kept inside [-limit, +limit] degrees so the camera never flips over the pole.</summary>
        internal static float ClampPitch(float pitch, float limit)
        {
            // The limit is capped at 89 whatever the caller passes. A NaN limit becomes 0, which
            // locks the pitch flat.
            limit = Math.Max(0f, Math.Min(89f, float.IsNaN(limit) ? 0f : limit));
            if (float.IsNaN(pitch)) return 0f;
            return Math.Max(-limit, Math.Min(limit, pitch));
        }

        /// <summary>Yaw wrapped into (-180, 180] so dragging does not grow without bound and defaults stay readable.</summary>
        internal static float WrapYaw(float yaw)
        {
            if (float.IsNaN(yaw) || float.IsInfinity(yaw)) return 0f;
            // C# % keeps the sign of the dividend, so both ends need folding. For example 190
            // becomes -170, -180 becomes 180 and -540 becomes 180.
            double w = yaw % 360.0;
            if (w > 180.0) w -= 360.0;
            if (w <= -180.0) w += 360.0;
            return (float)w;
        }

        /// <summary>
        /// Zoom factor after one mouse wheel notch, kept inside <paramref name="min"/>..<paramref name="max"/>.
        /// One notch multiplies by the notch factor, several notches multiply again, so zooming feels even.
        /// </summary>
        internal static float StepZoom(float zoom, float steps, float factor, float min, float max)
        {
            // A non-positive minimum becomes 0.01, and a maximum below the minimum collapses the
            // range to that one value.
            if (!(min > 0f)) min = 0.01f;
            if (max < min) max = min;
            // A factor of 1 or less, or NaN, means no zoom step at all.
            if (!(factor > 1f)) factor = 1f;
            if (!(zoom > 0f) || float.IsInfinity(zoom)) zoom = 1f;

            // Example: zoom 1 and factor 1.2 give 0.833 for one step in (-1) and 1.44 for two
            // steps out (+2). NaN steps count as 0.
            double z = zoom * Math.Pow(factor, float.IsNaN(steps) ? 0f : steps);
            return (float)Math.Max(min, Math.Min(max, z));
        }

        /// <summary>
        /// Camera position (mod units, Y up) on a sphere of the given distance around the item centre,
        /// for the given yaw around Y and height angle above the flat plane. The camera looks back at the centre.
        /// At yaw 0 it sits on the -Z side, so it looks along +Z at the model whose front faces +Z.
        /// </summary>
        internal static void Orbit(float yawDeg, float pitchDeg, float distance,
            out float x, out float y, out float z)
        {
            double yaw = yawDeg * Rad;
            double pitch = pitchDeg * Rad;
            // At pitch 90 this is 0 and yaw stops mattering; ClampPitch keeps the pitch at most
            // 89.
            double flat = distance * Math.Cos(pitch);
            x = (float)(-flat * Math.Sin(yaw));
            y = (float)(distance * Math.Sin(pitch));
            z = (float)(-flat * Math.Cos(yaw));
        }

        /// <summary>
        /// Screen axes of the orbiting camera at the given yaw/pitch, as unit vectors.
        /// (<paramref name="rx"/>, <paramref name="ry"/>, <paramref name="rz"/>) points to the right of the screen and stays level (no roll);
        /// (<paramref name="ux"/>, <paramref name="uy"/>, <paramref name="uz"/>) is +Y in the view, i.e. the direction dragging up moves things.
        /// Both follow from the direction the camera looks, so they always agree with <see cref="Orbit"/>.
        /// The world Y axis is straight up, which is why a model never turns over however far it is dragged.
        /// </summary>
        internal static void CameraAxes(float yawDeg, float pitchDeg,
            out float rx, out float ry, out float rz,
            out float ux, out float uy, out float uz)
        {
            double yaw = yawDeg * Rad;
            double pitch = pitchDeg * Rad;
            double sy = Math.Sin(yaw), cy = Math.Cos(yaw);
            double sp = Math.Sin(pitch), cp = Math.Cos(pitch);
            // Right is level (ry 0) and perpendicular to the view direction (cp*sy, -sp, cp*cy).
            // At yaw 0 it is +X.
            rx = (float)cy;
            ry = 0f;
            rz = (float)-sy;
            // Up is perpendicular to both right and the view direction. At pitch 0 it is exactly
            // (0, 1, 0), and tilting leans it toward the item.
            ux = (float)(sp * sy);
            uy = (float)cp;
            uz = (float)(sp * cy);
        }

        /// <summary>
        /// Shortens (x, y, z) to at most <paramref name="limit"/> in length, keeping its direction; a point
        /// already closer to the origin is left as is. Returns true when it had to be moved, so the caller
        /// can tell the user the panning stopped. A NaN component resets the point to the origin.
        /// </summary>
        internal static bool ClampLength(ref float x, ref float y, ref float z, float limit)
        {
            // NaN reports true even when another component was already 0, so the caller always
            // logs it.
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z)) { x = 0f; y = 0f; z = 0f; return true; }
            limit = float.IsNaN(limit) ? 0f : Math.Max(0f, limit);

            double length = Math.Sqrt((double)x * x + (double)y * y + (double)z * z);
            // With limit 0 every point other than the origin is pulled back to the origin.
            if (length <= limit) return false;

            double scale = length > 0 ? limit / length : 0;
            x = (float)(x * scale);
            y = (float)(y * scale);
            z = (float)(z * scale);
            return true;
        }
    }
}
