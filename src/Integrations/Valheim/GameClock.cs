using KydlCore.Core;
using UnityEngine;

namespace SuperSoundSliderThingPlus.Integrations.Valheim
{
    /// <summary>
    /// KydlCore's IClock over Unity time. Time.time stops while the game is paused.
    /// </summary>
    internal sealed class GameClock : IClock
    {
        public float Now => Time.time;
    }
}
