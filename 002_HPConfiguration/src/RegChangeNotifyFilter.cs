using System;

namespace HPConfiguration
{
    /// <summary>
    /// What a RegistryMonitor reports as a change.
    /// </summary>
    [Flags]
    public enum RegChangeNotifyFilter
    {
        /// <summary>A subkey is added or deleted.</summary>
        Key = 1,
        /// <summary>Attributes of the key change (not seen when polling).</summary>
        Attribute = 2,
        /// <summary>A value is added, deleted or changed.</summary>
        Value = 4,
        /// <summary>The key's security changes (not seen when polling).</summary>
        Security = 8,
    }
}
