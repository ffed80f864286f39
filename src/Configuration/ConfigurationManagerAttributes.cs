/*
 * Builds BepInEx config descriptions that carry a ConfigurationManager sort order, so an entry can
 * be pinned to the top or the bottom of its section. First and Last differ only in the order value
 * they attach, and neither sets an accepted-value range.
 */
using BepInEx.Configuration;
using KydlCore.Common;
using SuperSoundSliderThingPlus.Core;
using static KydlCore.Common.ModLog;

namespace SuperSoundSliderThingPlus.Configuration
{
    /// <summary>
    /// BepInEx.ConfigurationManager reads this type's fields from a ConfigDescription's tags.
    /// Declared only to pass the Order value an entry carries.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Nullable, so an entry without an order carries null rather than 0.
        /// </summary>
        public int? Order;
    }

    /// <summary>
    /// The list order an entry gets in BepInEx.ConfigurationManager: a higher Order appears first, a
    /// lower one last.
    /// </summary>
    internal static class ConfigOrder
    {
        /// <summary>Sorts an entry ahead of those with a lower order.</summary>
        public const int FirstOrder = 1000;

        /// <summary>Sorts an entry after those with a higher order.</summary>
        public const int LastOrder = -1000;

        /// <summary>The value carrying an explicit order at the very top of its section.</summary>
        public static ConfigDescription First(string description)
        {
            if (RuleLog.IsOn()) Verbose($"{nameof(ConfigOrder)}.{nameof(First)}(description={description})");
            // No accepted-value range is given; the attributes object goes in as the description's
            // tag.
            ConfigDescription result = (new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = FirstOrder }));
            if (RuleLog.IsOn()) Verbose($"{nameof(ConfigOrder)}.{nameof(First)}: returns {result} (line 25)");
            return result;
        }

        /// <summary>The value carrying an explicit order at the very bottom of its section.</summary>
        public static ConfigDescription Last(string description)
        {
            if (RuleLog.IsOn()) Verbose($"{nameof(ConfigOrder)}.{nameof(Last)}(description={description})");
            // Same shape as First but with the low order, so the entry sorts after others in its
            // section.
            ConfigDescription result = (new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = LastOrder }));
            if (RuleLog.IsOn()) Verbose($"{nameof(ConfigOrder)}.{nameof(Last)}: returns {result} (line 31)");
            return result;
        }
    }
}
