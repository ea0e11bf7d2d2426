using System;

namespace HPConfiguration
{
    /// <summary>
    /// Handed to IConfigChangeListener.ConfigChanged when the configuration changed.
    /// </summary>
    public class ConfigChangeEvent : EventArgs
    {
    }
}
