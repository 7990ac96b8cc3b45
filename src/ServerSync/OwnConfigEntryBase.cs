/*
 * Base for a config entry wrapper that holds a local value and a flag for server synchronization.
 */
using BepInEx.Configuration;
using JetBrains.Annotations;

namespace ServerSync
{
    [PublicAPI]
    internal abstract class OwnConfigEntryBase
    {
        public object LocalBaseValue;

        public abstract ConfigEntryBase BaseConfig { get; }

        public bool SynchronizedConfig = true;
    }
}
