using System;

namespace SuperSoundSliderThingPlus.Ui
{
    /// <summary>
    /// The viewer's camera state: which way it looks, how far it is zoomed and how far the view is panned.
    /// It only knows the numbers: rotation turns the camera about the item, panning slides the whole view
    /// instead, and the wheel changes the zoom factor.
    /// </summary>
    internal sealed partial class ViewerOrbit
    {
        #region General helpers

        /// <summary>
        /// The negated comparison makes NaN count as a difference.
        /// </summary>
        private static bool Differs(float a, float b) => !(Math.Abs(a - b) <= Tiny);

        #endregion
    }
}
