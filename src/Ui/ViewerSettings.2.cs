using System;
using System.Globalization;

namespace SuperSoundSliderThingPlus.Ui
{
    /// <summary>
    /// The interactive model viewer's tuning: how it rotates, zooms and pans, where it starts,
    /// how it fits its frame and how it is lit.
    ///
    /// Units: angles are in degrees.
    /// </summary>
    internal sealed class ViewerSettings
    {
        #region Ranges
        /// <summary>
        /// Each line holds min, max and default. The default must lie inside its range, because Fix
        /// uses it unclamped for NaN or infinity.
        /// </summary>
        internal const float RotateSpeedMin = 0.05f, RotateSpeedMax = 2f, RotateSpeedDefault = 0.4f;
        internal const float ZoomStepMin = 1.02f, ZoomStepMax = 2f, ZoomStepDefault = 1.2f;
        /// <summary>
        /// ZoomMax can go no lower than 1 and ZoomMin (next line) no higher than 1. After Clamp the
        /// minimum never exceeds the maximum, and the start zoom of 1 is always reachable.
        /// </summary>
        internal const float ZoomMaxMin = 1f, ZoomMaxMax = 20f, ZoomMaxDefault = 8f;
        internal const float ZoomMinMin = 0.2f, ZoomMinMax = 1f, ZoomMinDefault = 0.5f;
        /// <summary>
        /// The top of 89 matches the cap inside ViewerMath.ClampPitch.
        /// </summary>
        internal const float PitchLimitMin = 0f, PitchLimitMax = 89f, PitchLimitDefault = 80f;
        internal const float FrameHeightMin = 200f, FrameHeightMax = 800f, FrameHeightDefault = 420f;
        internal const float MarginMin = 0f, MarginMax = 0.5f, MarginDefault = 0.08f;
        internal const float StartYawMin = -180f, StartYawMax = 180f, StartYawDefault = 20f;
        /// <summary>
        /// This range is wider than any pitch limit, which is why Clamp checks StartPitch against
        /// PitchLimit afterwards.
        /// </summary>
        internal const float StartPitchMin = -89f, StartPitchMax = 89f, StartPitchDefault = 12f;
        internal const float PanSpeedMin = 0.2f, PanSpeedMax = 3f, PanSpeedDefault = 1f;
        internal const float PanLimitMin = 0f, PanLimitMax = 3f, PanLimitDefault = 0.8f;
        internal const float KeyLightMin = 0f, KeyLightMax = 2f, KeyLightDefault = 0.7f;
        internal const float FillLightMin = 0f, FillLightMax = 1.5f, FillLightDefault = 0.25f;
        internal const float AmbientMin = 0f, AmbientMax = 1f, AmbientDefault = 0.22f;
        #endregion

        /// <summary>Degrees the model turns per dragged mouse pixel.</summary>
        internal float RotateSpeed = RotateSpeedDefault;

        /// <summary>Factor applied to the wheel zoom per wheel notch (one notch in, two notches in, ...).</summary>
        internal float ZoomStep = ZoomStepDefault;

        /// <summary>Farthest you can zoom out, as a multiple of the view distance.</summary>
        internal float ZoomMax = ZoomMaxDefault;

        /// <summary>Closest you can zoom in, as a multiple of the view distance.</summary>
        internal float ZoomMin = ZoomMinDefault;

        /// <summary>The camera never goes over its pole; this is the most it may tilt, in degrees.</summary>
        internal float PitchLimit = PitchLimitDefault;

        /// <summary>Height of the viewer's draw area, in pixels.</summary>
        internal float FrameHeight = FrameHeightDefault;

        /// <summary>Free space around a fit model, as a fraction of its size.</summary>
        internal float Margin = MarginDefault;

        /// <summary>Where the camera starts, compass direction around the up axis, in degrees.</summary>
        internal float StartYaw = StartYawDefault;

        /// <summary>Where the camera starts, how much it is looking down at the item, in degrees.</summary>
        internal float StartPitch = StartPitchDefault;

        /// <summary>How many view heights the view slides per frame height dragged, at zoom 1; zooming out slides less.</summary>
        internal float PanSpeed = PanSpeedDefault;

        /// <summary>The furthest panning may slide the view from the middle of the frame, in view heights; the limit is on the distance, not on each axis.</summary>
        internal float PanLimit = PanLimitDefault;

        /// <summary>Strength of the main light.</summary>
        internal float KeyLight = KeyLightDefault;

        /// <summary>Strength of the fill light that brightens what the key light leaves in shadow.</summary>
        internal float FillLight = FillLightDefault;

        /// <summary>The flat light everything gets so the shadow side is never pitch black.</summary>
        internal float Ambient = AmbientDefault;

        /// <summary>
        /// Puts every value back into its range and returns how many had to be moved.
        /// NaN and infinities count as out of range.
        /// </summary>
        internal int Clamp(Action<string> log = null)
        {
            int changed = 0;
            // All single-value fixes run first, so the cross check below sees a finite PitchLimit
            // and StartPitch.
            RotateSpeed = Fix("RotateSpeed", RotateSpeed, RotateSpeedMin, RotateSpeedMax, RotateSpeedDefault, ref changed, log);
            ZoomStep = Fix("ZoomStep", ZoomStep, ZoomStepMin, ZoomStepMax, ZoomStepDefault, ref changed, log);
            ZoomMax = Fix("ZoomMax", ZoomMax, ZoomMaxMin, ZoomMaxMax, ZoomMaxDefault, ref changed, log);
            ZoomMin = Fix("ZoomMin", ZoomMin, ZoomMinMin, ZoomMinMax, ZoomMinDefault, ref changed, log);
            PitchLimit = Fix("PitchLimit", PitchLimit, PitchLimitMin, PitchLimitMax, PitchLimitDefault, ref changed, log);
            FrameHeight = Fix("FrameHeight", FrameHeight, FrameHeightMin, FrameHeightMax, FrameHeightDefault, ref changed, log);
            Margin = Fix("Margin", Margin, MarginMin, MarginMax, MarginDefault, ref changed, log);
            StartYaw = Fix("StartYaw", StartYaw, StartYawMin, StartYawMax, StartYawDefault, ref changed, log);
            StartPitch = Fix("StartPitch", StartPitch, StartPitchMin, StartPitchMax, StartPitchDefault, ref changed, log);
            PanSpeed = Fix("PanSpeed", PanSpeed, PanSpeedMin, PanSpeedMax, PanSpeedDefault, ref changed, log);
            PanLimit = Fix("PanLimit", PanLimit, PanLimitMin, PanLimitMax, PanLimitDefault, ref changed, log);
            KeyLight = Fix("KeyLight", KeyLight, KeyLightMin, KeyLightMax, KeyLightDefault, ref changed, log);
            FillLight = Fix("FillLight", FillLight, FillLightMin, FillLightMax, FillLightDefault, ref changed, log);
            Ambient = Fix("Ambient", Ambient, AmbientMin, AmbientMax, AmbientDefault, ref changed, log);

            // A start above the pitch limit would make the viewer correct itself on its first frame.
            if (StartPitch > PitchLimit || StartPitch < -PitchLimit)
            {
                float was = StartPitch;
                StartPitch = Math.Max(-PitchLimit, Math.Min(PitchLimit, StartPitch));
                changed++;
                log?.Invoke("ViewerSettings: StartPitch " + F(was) + " is outside PitchLimit "
                    + F(PitchLimit) + ", using " + F(StartPitch));
            }

            log?.Invoke("ViewerSettings: " + this + " (" + changed + " value(s) put into range)");
            return changed;
        }

        private static float Fix(string name, float v, float min, float max, float def, ref int changed, Action<string> log)
        {
            // NaN and infinities take the default, not the nearest bound.
            float fixedValue = float.IsNaN(v) || float.IsInfinity(v) ? def : Math.Max(min, Math.Min(max, v));
            // The negated comparison counts NaN as changed. An infinite value gives an infinite
            // difference and is counted too.
            if (!(Math.Abs(fixedValue - v) <= 0.000001f))
            {
                changed++;
                log?.Invoke("ViewerSettings: " + name + " " + F(v) + " is outside " + F(min) + ".." + F(max) + ", using " + F(fixedValue));
            }
            return fixedValue;
        }

        /// <summary>
        /// The invariant culture keeps the decimal point the same in every locale. This shows three
        /// decimals, where the viewer's logs show two.
        /// </summary>
        private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        public override string ToString() =>
            "rotate " + F(RotateSpeed) + " deg/px, zoom step x" + F(ZoomStep)
            + ", zoom " + F(ZoomMin) + ".." + F(ZoomMax)
            + ", pitch limit " + F(PitchLimit) + " deg, frame " + F(FrameHeight) + " px, margin " + F(Margin)
            + ", start yaw " + F(StartYaw) + " / pitch " + F(StartPitch) + " deg"
            + ", pan speed x" + F(PanSpeed) + ", pan limit " + F(PanLimit) + " view heights"
            + ", light key " + F(KeyLight) + " / fill " + F(FillLight) + " / ambient " + F(Ambient);
    }
}
