// Stand-in for the IIS admin base object (the web server's metabase), which is not here. It keeps
// the values set on it in memory for the life of the process, by path and identifier, and answers
// GetData as the metabase does. Compiled into GallaTo.exe (see GallaTo.csproj).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GallaTo
{
    public class MSAdminBase : IMSAdminBase
    {
        private const int ERROR_INSUFFICIENT_BUFFER = unchecked((int)0x8007007A);
        private const int MD_ERROR_DATA_NOT_FOUND = unchecked((int)0x800CC801);

        private static readonly Dictionary<string, KeyValuePair<uint, byte[]>> data = new Dictionary<string, KeyValuePair<uint, byte[]>>();
        private static readonly Dictionary<IntPtr, string> handles = new Dictionary<IntPtr, string>();
        private static int lastHandle;

        /// <summary>
        /// dwMDAccessRequested and dwMDTimeOut are ignored here, so no path is ever locked, unlike
        /// IIS, which can refuse a write open while another handle holds the path.
        /// </summary>
        public void OpenKey(IntPtr hMDHandle, string pszMDPath, uint dwMDAccessRequested, uint dwMDTimeOut, out IntPtr phMDNewHandle)
        {
            lock (data)
            {
                phMDNewHandle = new IntPtr(++lastHandle);
                handles[phMDNewHandle] = PathOf(hMDHandle, pszMDPath);
            }
        }

        public void CloseKey(IntPtr hMDHandle)
        {
            lock (data)
                handles.Remove(hMDHandle);
        }

        public void SetData(IntPtr hMDHandle, string pszMDPath, ref METADATA_RECORD pmdrMDData)
        {
            byte[] bytes = new byte[pmdrMDData.dwMDDataLen];
            if (bytes.Length > 0)
                Marshal.Copy(pmdrMDData.pbMDData, bytes, 0, bytes.Length);
            lock (data)
                data[PathOf(hMDHandle, pszMDPath) + "#" + pmdrMDData.dwMDIdentifier] = new KeyValuePair<uint, byte[]>(pmdrMDData.dwMDDataType, bytes);
        }

        public void GetData(IntPtr hMDHandle, string pszMDPath, ref METADATA_RECORD pmdrMDData, out uint pdwMDRequiredDataLen)
        {
            KeyValuePair<uint, byte[]> value;
            lock (data)
            {
                if (!data.TryGetValue(PathOf(hMDHandle, pszMDPath) + "#" + pmdrMDData.dwMDIdentifier, out value))
                    throw new COMException("Metabase data not found", MD_ERROR_DATA_NOT_FOUND);
            }
            pdwMDRequiredDataLen = (uint)value.Value.Length;
            if (pmdrMDData.dwMDDataLen < pdwMDRequiredDataLen || pmdrMDData.pbMDData == IntPtr.Zero)
                throw new COMException("Insufficient buffer", ERROR_INSUFFICIENT_BUFFER);
            Marshal.Copy(value.Value, 0, pmdrMDData.pbMDData, value.Value.Length);
            pmdrMDData.dwMDDataType = value.Key;
            pmdrMDData.dwMDDataLen = pdwMDRequiredDataLen;
        }

        /// <summary>
        /// Does nothing here, while the IIS metabase writes its data to disk; values last only
        /// until the process ends.
        /// </summary>
        public void SaveData()
        {
        }

        private static string PathOf(IntPtr hMDHandle, string path)
        {
            string root;
            lock (data)
                root = handles.TryGetValue(hMDHandle, out root) ? root : string.Empty;
            return (root + "/" + path).Replace("//", "/").TrimEnd('/').ToUpperInvariant();
        }
    }
}
