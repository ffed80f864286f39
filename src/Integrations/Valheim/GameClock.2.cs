using KydlCore.Common;
using KydlCore.Core;
using UnityEngine;

namespace SuperSoundSliderThingPlus.Integrations.Valheim
{
    /// <summary>Real elapsed seconds since startup, read from Unity.</summary>
    internal sealed class GameClock : IClock
    {
        public float Now
        {
            // Read on each access; Time.time holds still within a frame.
            get { return Time.time; }
        }

        public GameClock()
        {
        }
    }
}
