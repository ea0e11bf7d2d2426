namespace HPConfiguration
{
    /// <summary>
    /// Implemented by anybody who wants to hear that the configuration changed. Register through
    /// IniFile(listener), IniFile(section, client, listener) or ConfigChangeSource directly.
    /// ConfigChanged may run on a background thread.
    /// </summary>
    public interface IConfigChangeListener
    {
        void ConfigChanged(ConfigChangeEvent ce);
    }
}
