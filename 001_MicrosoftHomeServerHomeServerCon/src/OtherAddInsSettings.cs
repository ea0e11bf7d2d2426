using System;

// The settings pages of the other add-ins that share the console with this tab. The tab only
// asks the console to open them, by these GUIDs.

namespace Microsoft.HomeServer.HomeServerConsoleTab.HPiTunes
{
    /// <summary>Music sharing settings page.</summary>
    public class HomeServerSettingsExtender
    {
        public static Guid GUID = new Guid("{6C3E1A52-8F0B-4E2D-9B7A-3D41C5E8F201}");
    }
}

namespace Microsoft.HomeServer.HomeServerConsoleTab.HPMCPC
{
    /// <summary>Photo center settings page.</summary>
    public class HomeServerSettingsExtender
    {
        public static Guid GUID = new Guid("{2B9D47E0-51C6-4A8F-B3E2-7F0A9C6D1E42}");
    }
}

namespace Microsoft.HomeServer.HomeServerConsoleTab.HPWebshare
{
    /// <summary>Web share settings page.</summary>
    public class HomeServerSettingsExtender
    {
        public static Guid GUID = new Guid("{A47F0C3B-9E25-4D61-8C1F-5B2E6D9A0F73}");
    }
}

namespace Microsoft.HomeServer.HomeServerConsoleTab.TORRALIO
{
    /// <summary>Software update settings page.</summary>
    public class HomeServerSettingsExtender
    {
        public static Guid GUID = new Guid("{D5E81B6A-3C74-4F90-A2D8-1E6B7C0F4A95}");
    }
}
