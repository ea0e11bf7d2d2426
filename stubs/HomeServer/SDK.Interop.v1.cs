// Stand-in for the home-server SDK's interop types (Microsoft.HomeServer.SDK.Interop.v1): the enums,
// the callback interface and the records the host hands out. WHSInfoClass.cs holds the host object.
using System;

namespace Microsoft.HomeServer.SDK.Interop.v1
{
    /// <summary>
    /// Severity of a notification. The SDK's callers use several names for each level; the names
    /// in one group share one value.
    /// </summary>
    public enum WHS_Notification_Severity
    {
        WHS_INFO = 0,
        WHSNotification_Informational = 0,
        WHS_Notification_Info = 0,
        WHS_WARNING = 1,
        WHSNotification_Warning = 1,
        WHS_Notification_Warning = 1,
        WHS_ERROR = 2,
        WHSNotification_Error = 2,
        WHS_Notification_Severity_Error = 2,
        WHS_Notification_Alert = 2
    }

    /// <summary>
    /// Kind of a NotificationChanged report: a notification posted (or changed), or withdrawn.
    /// </summary>
    public enum WHS_Notification_Type
    {
        WHS_Notification_Type_Alert = 0,
        WHS_Notification_Type_Removed = 1
    }

    public enum WHSDiskStatus
    {
        Normal = 0,
        Inactive = 1,
        Missing = 2,
        Unallocated = 3,
        Unformatted = 4,
        Unsupported = 5
    }

    /// <summary>
    /// NoBackup is the only named state; any other value means a backup is running.
    /// </summary>
    public enum WHSBackupState
    {
        NoBackup = 0
    }

    /// <summary>
    /// What the host reports to a program that called WHSInfoClass.RegisterForNotifications.
    /// </summary>
    public interface INotificationCallback
    {
        void NotificationChanged(string UniqueID, WHS_Notification_Type Type, WHS_Notification_Severity Severity,
            int IsSuppressed, string textHeader, string textDescription, string helpFilename, string helpSection,
            string helpLinkText);
        void PhysicalDiskChanged(IDiskInfo pDiskInfo);
        void BackupStateChanged(WHSBackupState State);
        void UserInfoChanged();
    }

    public interface IDiskInfo
    {
        string SystemName { get; }
        string DevicePath { get; }
        WHSDiskStatus Status { get; }
    }

    public interface IApplicationFolder
    {
        string Path { get; }
    }

    public interface IVolumeInfo
    {
        string Path { get; }
        long Size { get; }
    }

    public struct WHS_UserInfo
    {
        public string Name;
        public string FirstName;
        public string LastName;
        public bool IsManager;
    }
}
