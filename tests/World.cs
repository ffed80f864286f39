// The tests run the mod the way the example host does: one stand-in world, started once.
using System;
using System.IO;
using SuperSoundSliderThingPlus.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SuperSoundSliderThingPlus.Tests
{
    public sealed class World
    {
        public World()
        {
            string root = Path.Combine(Path.GetTempPath(), "ssst-tests-" + Guid.NewGuid().ToString("N"));
            ExampleWorld.Start(root);
            ExampleWorld.Step(1);
        }
    }

    [CollectionDefinition("world")]
    public sealed class WorldCollection : ICollectionFixture<World>
    {
    }
}
