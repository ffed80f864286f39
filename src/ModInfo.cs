namespace SuperSoundSliderThingPlus
{
    // The mod's identity: the BepInEx plugin id, and the owner id of its hub page and tabs.
    internal static class ModInfo
    {
        internal const string Guid = "com.kydldev.SuperSoundSliderThingPlus";
        internal const string Name = "SuperSoundSliderThingPlus";
        internal const string Version = "1.0.0";
    }
}
