using System;

namespace GallaTo
{
    /// <summary>
    /// The IIS admin base (metabase) calls MSAdminBaseClass makes; MSAdminBase is the object.
    /// </summary>
    public interface IMSAdminBase
    {
        void OpenKey(IntPtr hMDHandle, string pszMDPath, uint dwMDAccessRequested, uint dwMDTimeOut, out IntPtr phMDNewHandle);
        void CloseKey(IntPtr hMDHandle);
        void SetData(IntPtr hMDHandle, string pszMDPath, ref METADATA_RECORD pmdrMDData);
        /// <summary>
        /// Fills pbMDData; a buffer shorter than the data fails with ERROR_INSUFFICIENT_BUFFER
        /// and pdwMDRequiredDataLen set to the length needed.
        /// </summary>
        void GetData(IntPtr hMDHandle, string pszMDPath, ref METADATA_RECORD pmdrMDData, out uint pdwMDRequiredDataLen);
        void SaveData();
    }

    public struct METADATA_RECORD
    {
        public uint dwMDIdentifier;
        public uint dwMDAttributes;
        public uint dwMDUserType;
        public uint dwMDDataType;
        public uint dwMDDataLen;
        public IntPtr pbMDData;
    }

    public enum DataTypes : uint
    {
        ALL_METADATA = 0,
        DWORD_METADATA = 1,
        STRING_METADATA = 2,
        BINARY_METADATA = 3,
        MULTISZ_METADATA = 5
    }

    public enum UserTypes : uint
    {
        IIS_MD_UT_SERVER = 1
    }

    public enum Attributes : uint
    {
        METADATA_INHERIT = 1
    }

    public enum Rights : uint
    {
        METADATA_PERMISSION_READ = 1,
        METADATA_PERMISSION_WRITE = 2
    }
}
