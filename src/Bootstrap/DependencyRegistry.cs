using System;
using KydlCore.Core;
using SuperSoundSliderThingPlus.Integrations.Valheim;

namespace SuperSoundSliderThingPlus.Bootstrap
{
    // The composition root's service list. Bootstrap is the only place concrete types
    // are chosen; features receive these through their constructors and register their
    // commands there.
    //
    internal sealed class DependencyRegistry
    {
        internal Action<string> Trace { get; private set; }
        internal IClock Clock { get; private set; }
        internal CommandDispatcher Commands { get; private set; }

        internal DependencyRegistry()
        {
            // Every trace line goes to ModLog.Verbose. The dispatcher and feature registry get
            // this same delegate.
            Trace = delegate(string line) { KydlCore.Common.ModLog.Verbose(line); };
            Clock = new GameClock();
            // Built after Trace, which it takes.
            Commands = new CommandDispatcher(Trace);
        }
    }
}
