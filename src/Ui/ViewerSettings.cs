/*
 * Holds the viewer's tuning values as plain fields, each with Min, Max and Default constants, and
 * Clamp brings all of them into range in one pass. Fix handles one value at a time: NaN and
 * infinity take the default, anything else is clamped to its bounds, and every change bumps a
 * shared counter and may log a line. After that pass, StartPitch is pulled inside plus or minus
 * PitchLimit, and ToString gives the whole set for the closing report.
 */
using System;

namespace SuperSoundSliderThingPlus.Ui;

/// <summary>Plain values for the viewer, with a Clamp that puts them in range so the
/// rest of the code can trust them: every value inside its range, no NaN anywhere.
/// A bad value corrects itself with a line in the log rather than a failure.</summary>
internal sealed class ViewerSettings
{
    /// <summary>Degrees the camera turns per pixel of mouse drag.</summary>
    internal float RotateSpeed = 0.4f;
    /// <summary>
    /// Every setting follows this pattern; the field's starting value and its Default constant are
    /// written separately, and Clamp uses only the constant, as the replacement for NaN or
    /// infinity.
    /// </summary>
    internal const float RotateSpeedMin = 0.05f;
    internal const float RotateSpeedMax = 2f;
    internal const float RotateSpeedDefault = 0.4f;

    /// <summary>The factor a zoom step moves the distance by. The range stays over one,
    /// so the wheel's direction never inverts.</summary>
    internal float ZoomStep = 1.2f;
    internal const float ZoomStepMin = 1.02f;
    internal const float ZoomStepMax = 2f;
    internal const float ZoomStepDefault = 1.2f;

    /// <summary>The zoom's range, as a factor over the framing distance (1 frames the
    /// whole object, under one is closer, over one further away).</summary>
    internal float ZoomMax = 8f;
    /// <summary>
    /// ZoomMax's floor and ZoomMin's ceiling are both 1, so after Clamp ZoomMin never exceeds
    /// ZoomMax and the framing zoom of 1 always lies between them; the pair needs no cross-check.
    /// </summary>
    internal const float ZoomMaxMin = 1f;
    internal const float ZoomMaxMax = 20f;
    internal const float ZoomMaxDefault = 8f;
    internal float ZoomMin = 0.5f;
    internal const float ZoomMinMin = 0.2f;
    internal const float ZoomMinMax = 1f;
    internal const float ZoomMinDefault = 0.5f;

    /// <summary>How far above or below level the camera's pitch may go, in degrees.</summary>
    internal float PitchLimit = 80f;
    /// <summary>
    /// A limit of 0 is allowed; with it the cross-check in Clamp forces StartPitch to 0.
    /// </summary>
    internal const float PitchLimitMin = 0f;
    internal const float PitchLimitMax = 89f;
    internal const float PitchLimitDefault = 80f;

    /// <summary>The height of the view, in pixels.</summary>
    internal float FrameHeight = 420f;
    internal const float FrameHeightMin = 200f;
    internal const float FrameHeightMax = 800f;
    internal const float FrameHeightDefault = 420f;

    /// <summary>Framing margin, as a fraction of the frame, so none of the model touches
    /// the edge; lower is tighter, higher wastes pixels.</summary>
    internal float Margin = 0.08f;
    internal const float MarginMin = 0f;
    internal const float MarginMax = 0.5f;
    internal const float MarginDefault = 0.08f;

    /// <summary>The direction the camera starts looking in; every view begins from the
    /// same place. -180/+180 are the same direction, and
    /// <see cref="ViewerMath.WrapYaw"/> puts anything outside that range back in it.</summary>
    internal float StartYaw = 20f;
    /// <summary>
    /// Clamp cuts the start yaw to this range rather than wrapping it, so 200 becomes 180, not
    /// -160.
    /// </summary>
    internal const float StartYawMin = -180f;
    internal const float StartYawMax = 180f;
    internal const float StartYawDefault = 20f;

    internal float StartPitch = 12f;
    /// <summary>
    /// Bounded only by these constants in the per-value pass; the cross-check in Clamp also holds
    /// it within PitchLimit.
    /// </summary>
    internal const float StartPitchMin = -89f;
    internal const float StartPitchMax = 89f;
    internal const float StartPitchDefault = 12f;

    /// <summary>The pan's speed, as a factor on how far one view height of drag moves the
    /// viewpoint at zoom one: 1 moves it a whole view height for a whole height of cursor
    /// travel; lower is slower, higher is harder to aim.</summary>
    internal float PanSpeed = 1f;
    internal const float PanSpeedMin = 0.2f;
    internal const float PanSpeedMax = 3f;
    internal const float PanSpeedDefault = 1f;

    /// <summary>How far the viewpoint may be panned from where it opens, as a multiple
    /// of the viewed object's height; 0 turns pan off.</summary>
    internal float PanLimit = 0.8f;
    internal const float PanLimitMin = 0f;
    internal const float PanLimitMax = 3f;
    internal const float PanLimitDefault = 0.8f;

    /// <summary>Key light - the one that shapes the model. Fill and ambient keep the
    /// shadow side readable.</summary>
    internal float KeyLight = 0.7f;
    internal const float KeyLightMin = 0f;
    internal const float KeyLightMax = 2f;
    internal const float KeyLightDefault = 0.7f;
    internal float FillLight = 0.25f;
    internal const float FillLightMin = 0f;
    internal const float FillLightMax = 1.5f;
    internal const float FillLightDefault = 0.25f;
    internal float Ambient = 0.22f;
    internal const float AmbientMin = 0f;
    internal const float AmbientMax = 1f;
    internal const float AmbientDefault = 0.22f;

    /// <summary>Puts every value into range and reports how many it had to change.
    /// Out-of-range values, NaNs and infinities alike - NaN reads as false on every
    /// comparison, which would pass straight through a min/max check.</summary>
    internal int Clamp(Action<string> log = null)
    {
        // Shared by every Fix call through ref, so the total counts each value that changed.
        int changed = 0;
        RotateSpeed = Fix("RotateSpeed", RotateSpeed, RotateSpeedMin, RotateSpeedMax, RotateSpeedDefault, ref changed, log);
        ZoomStep = Fix("ZoomStep", ZoomStep, ZoomStepMin, ZoomStepMax, ZoomStepDefault, ref changed, log);
        ZoomMax = Fix("ZoomMax", ZoomMax, ZoomMaxMin, ZoomMaxMax, ZoomMaxDefault, ref changed, log);
        ZoomMin = Fix("ZoomMin", ZoomMin, ZoomMinMin, ZoomMinMax, ZoomMinDefault, ref changed, log);
        // PitchLimit and StartPitch are both fixed before the cross-check below reads them, so it
        // never compares against a NaN.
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

        // A start pitch outside the pitch limit is the one cross-check: the limit is what
        // the viewer clamps every pitch to, so a start outside it would jump at once.
        if (StartPitch > PitchLimit || StartPitch < -PitchLimit)
        {
            float pitch = StartPitch;
            // With StartPitch 85 and PitchLimit 80 this gives 80 and counts one more change. A NaN
            // StartPitch has already taken its default of 12, and if that is outside a smaller
            // limit it is counted twice.
            StartPitch = Math.Max(-PitchLimit, Math.Min(PitchLimit, StartPitch));
            changed++;
            if (log != null)
            {
                log("ViewerSettings: StartPitch " + F(pitch) + " is outside PitchLimit " + F(PitchLimit) + ", using " + F(StartPitch));
            }
        }

        if (log != null)
        {
            // Logged whenever a callback is given, even when nothing changed, so the report always
            // shows the values in use.
            log("ViewerSettings: " + this + " (" + changed + " value(s) put into range)");
        }

        return changed;
    }

    /// <summary>One value inside its range and not a NaN or an infinity, reporting what
    /// it had to change.</summary>
    private static float Fix(string name, float v, float min, float max, float def, ref int changed, Action<string> log)
    {
        // An infinity takes the default, not the nearer bound: RotateSpeed +infinity becomes 0.4,
        // while RotateSpeed 5 becomes 2.
        float fixedValue = float.IsNaN(v) || float.IsInfinity(v) ? def : Math.Max(min, Math.Min(max, v));
        // Written as a negated <= so NaN counts as a change. For a NaN input, fixedValue - v is NaN,
        // the comparison is false and the counter goes up. An infinite input gives an infinite
        // difference, which also fails the test.
        if (!(Math.Abs(fixedValue - v) <= 1e-6f))
        {
            changed++;
            if (log != null)
            {
                // The incoming value is logged as it was, so a NaN or infinity shows up in the
                // line.
                log("ViewerSettings: " + name + " " + F(v) + " is outside " + F(min) + ".." + F(max) + ", using " + F(fixedValue));
            }
        }

        return fixedValue;
    }

    /// <summary>
    /// Three decimals here, where ViewerOrbit's log uses two.
    /// </summary>
    private static string F(float v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Every value, for the clamp's report.</summary>
    public override string ToString()
        => "rotate " + F(RotateSpeed) + " deg/px, zoom step x" + F(ZoomStep) + ", zoom " + F(ZoomMin) + ".." + F(ZoomMax)
           + ", pitch limit " + F(PitchLimit) + " deg, frame " + F(FrameHeight) + " px, margin " + F(Margin)
           + ", start yaw " + F(StartYaw) + " / pitch " + F(StartPitch) + " deg, pan speed x" + F(PanSpeed)
           + ", pan limit " + F(PanLimit) + " view heights, light key " + F(KeyLight) + " / fill " + F(FillLight)
           + " / ambient " + F(Ambient);
}
