/*
 * Keeps the viewer camera's yaw, pitch, zoom factor and a three-axis pan offset, and changes them
 * from input deltas. Drag turns the view, Pan slides it along the camera's own axes, StepZoom and
 * Wheel scale the zoom, and Reset returns to the start view. Speeds, limits and the start view are
 * read from the ViewerSettings on every call, and ViewerMath does the wrapping, clamping, stepping
 * and axis maths. Each change returns whether the state moved by more than float rounding, and log
 * lines go to an optional callback.
 */
using System;

namespace SuperSoundSliderThingPlus.Ui;

/// <summary>The camera's framing: which way it looks, how close it is and where it has
/// been panned to. Kept apart from the camera itself, so the maths can be tested by
/// printing numbers. Zoom is a factor over the distance that frames the whole model,
/// not a distance, so it reads the same whatever the model's size.</summary>
internal sealed partial class ViewerOrbit
{
    /// <summary>A change this small in a setting is float rounding, not a move.</summary>
    private const float Tiny = 1e-6f;

    /// <summary>
    /// Held by reference and read on each call, so edits to the same settings object take effect on
    /// the next input.
    /// </summary>
    private readonly ViewerSettings _settings;
    private readonly Action<string> _log;

    internal ViewerOrbit(ViewerSettings settings, Action<string> log = null)
    {
        _settings = settings ?? new ViewerSettings();
        _log = log;
        // Without this the properties would start at zero: Zoom would be 0 rather than the framing
        // factor 1, and yaw and pitch would ignore the start view. It also writes the first reset
        // line to the log.
        Reset();
    }

    internal float Yaw { get; private set; }
    internal float Pitch { get; private set; }
    internal float Zoom { get; private set; }

    /// <summary>Where the viewpoint has been moved, in units of the viewed object's
    /// height, along the camera's own axes rather than the world's. Zero is where the
    /// viewer opens and where a reset puts it back.</summary>
    internal float PanX { get; private set; }
    internal float PanY { get; private set; }
    internal float PanZ { get; private set; }

    internal bool Reset()
    {
        // The start view goes through the same wrap and pitch clamp as Drag, so a reset lands on a
        // view that dragging could reach.
        var yaw = ViewerMath.WrapYaw(_settings.StartYaw);
        var pitch = ViewerMath.ClampPitch(_settings.StartPitch, _settings.PitchLimit);

        // Compared against the old values before they are overwritten; pan is tested for exact
        // zero because a reset writes exact zeros.
        bool moved = PanX != 0f || PanY != 0f || PanZ != 0f;
        bool changed = Differs(yaw, Yaw) || Differs(pitch, Pitch) || Differs(Zoom, 1f) || moved;
        Yaw = yaw;
        Pitch = pitch;
        Zoom = 1f;
        PanX = 0f;
        PanY = 0f;
        PanZ = 0f;
        Log("ViewerOrbit: reset to " + this + (changed ? string.Empty : " (already there)"));
        return changed;
    }

    internal bool Pan(float dx, float dy, float frameHeightPx)
    {
        if (float.IsNaN(dx) || float.IsNaN(dy))
        {
            Log("ViewerOrbit: pan with NaN ignored");
            return false;
        }

        // A pan runs along the camera's own axes, so the object stays under the cursor
        // however far the camera has come round. How far a drag moves depends on the
        // view's height and the zoom: a zoomed-in camera moves less for the same drag.
        // A broken view height has nothing to pan relative to.
        if (!(frameHeightPx >= 1f) || float.IsInfinity(frameHeightPx))
        {
            Log("ViewerOrbit: pan ignored, frame height " + F(frameHeightPx) + " px is not usable");
            return false;
        }

        // With PanSpeed 1, a 420 px frame and zoom 1 this is 1/420, so dragging the full frame
        // height moves the viewpoint one view height; the 0.01 floor keeps the divisor above zero.
        var unitsPerPixel = _settings.PanSpeed / (frameHeightPx * Math.Max(0.01f, Zoom));

        // The camera's right and up axes for the current yaw and pitch.
        ViewerMath.CameraAxes(Yaw, Pitch, out var rightX, out var rightY, out var rightZ, out var upX, out var upY, out var upZ);

        // Everything a drag moves, together on its own axes, one limit around the lot:
        // the axes pin the object to the cursor, the limit keeps it inside the frame.
        float resultPanX = PanX + ((-rightX * dx) + (upX * dy)) * unitsPerPixel;
        float resultPanY = PanY + ((-rightY * dx) + (upY * dy)) * unitsPerPixel;
        float resultPanZ = PanZ + ((-rightZ * dx) + (upZ * dy)) * unitsPerPixel;
        bool atLimit = ViewerMath.ClampLength(ref resultPanX, ref resultPanY, ref resultPanZ, _settings.PanLimit);
        // A change within Tiny on every axis is dropped rather than stored, so such a call leaves
        // the pan exactly as it was.
        bool moved = Math.Abs(resultPanX - PanX) > Tiny
                     || Math.Abs(resultPanY - PanY) > Tiny
                     || Math.Abs(resultPanZ - PanZ) > Tiny;
        if (moved)
        {
            PanX = resultPanX;
            PanY = resultPanY;
            PanZ = resultPanZ;
            return moved;
        }

        // Only reached when nothing moved, so the limit line marks a drag that is pinned, not one
        // that still slides along the edge.
        if (atLimit)
        {
            Log("ViewerOrbit: pan at the limit (" + F(_settings.PanLimit) + " view heights), view " + this);
        }

        return moved;
    }

    internal bool Drag(float dx, float dy)
    {
        if (float.IsNaN(dx) || float.IsNaN(dy))
        {
            Log("ViewerOrbit: drag with NaN ignored");
            return false;
        }

        // With RotateSpeed 0.4, a dx of 10 px lowers yaw by 4 degrees and a dy of 10 px raises
        // pitch by 4, which ClampPitch then bounds by PitchLimit.
        float yaw = ViewerMath.WrapYaw(Yaw - (dx * _settings.RotateSpeed));
        float pitch = ViewerMath.ClampPitch(Pitch + (dy * _settings.RotateSpeed), _settings.PitchLimit);
        // Unlike Pan, the new angles are stored even when the change is within Tiny; only the
        // return value ignores it.
        bool moved = Differs(yaw, Yaw) || Differs(pitch, Pitch);
        Yaw = yaw;
        Pitch = pitch;
        return moved;
    }

    internal bool StepZoom(float steps)
    {
        var zoom = ViewerMath.StepZoom(Zoom, steps, _settings.ZoomStep, _settings.ZoomMin, _settings.ZoomMax);
        bool moved = Differs(zoom, Zoom);

        // Every call is worth the line: it tells a wheel that was never seen apart from
        // a zoom that was already at its limit.
        Log("ViewerOrbit: zoom " + F(Zoom) + " -> " + F(zoom) + " (" + F(steps) + " step(s), range "
            + F(_settings.ZoomMin) + ".." + F(_settings.ZoomMax) + ")" + (moved ? string.Empty : " - at the limit"));
        // Assigned after the log so the line shows the old zoom next to the new one.
        Zoom = zoom;
        return moved;
    }

    /// <summary>A movement of the wheel. Steps of one - only the direction of the wheel
    /// is used.</summary>
    internal bool Wheel(float deltaY)
        => deltaY != 0f && !float.IsNaN(deltaY) && StepZoom(deltaY > 0f ? -1f : 1f);

    /// <summary>
    /// Invariant culture keeps a dot as the decimal mark in the log whatever the machine's locale;
    /// at most two decimals.
    /// </summary>
    private static string F(float v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>"yaw 120 deg, pitch 45 deg, zoom x0.84, pan (...) view heights".</summary>
    public override string ToString()
        => "yaw " + F(Yaw) + " deg, pitch " + F(Pitch) + " deg, zoom x" + F(Zoom)
           + ", pan (" + F(PanX) + ", " + F(PanY) + ", " + F(PanZ) + ") view heights";

    private void Log(string s)
    {
        if (_log != null)
        {
            _log(s);
        }
    }
}
