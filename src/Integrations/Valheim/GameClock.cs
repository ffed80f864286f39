using KydlCore.Core;
using UnityEngine;

namespace SuperSoundSliderThingPlus.Integrations.Valheim
{
    /// <summary>
    /// KydlCore's IClock over Unity time. Time.time stops while the game is paused.
    /// </summary>
    /// <remarks>Real elapsed seconds since startup, read from Unity.</remarks>
    internal sealed class GameClock : IClock
    {
        public float Now => Time.time;
    }
}
