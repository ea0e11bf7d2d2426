/*
 * Reads and writes IIS metabase values through the IMSAdminBase COM interface. Both
 * GetMetabaseData and SetMetabaseData open the /LM key from the master root handle, and they
 * resolve the given path below that key. They also move data through a METADATA_RECORD whose
 * pbMDData buffer is CoTaskMem. Each method closes its key in an inner finally and frees the
 * buffer in an outer finally, so cleanup runs on exceptions. Values map between .NET and metabase
 * types this way: byte[] to binary, string to string, string[] to multi-string, and uint or int to
 * DWORD.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace GallaTo
{
   public class MSAdminBaseClass
   {
      /// <summary>
      /// Creates the COM object once per instance. The cast queries it for the IMSAdminBase
      /// interface that both methods use.
      /// </summary>
      public MSAdminBaseClass()
      {

         //Instanciate a interface
         MSAdminBase msAdminBaseObj = new MSAdminBase();
         this.adminBaseInterface = (IMSAdminBase)msAdminBaseObj;
      }

      /// <summary>
      /// Maximum length of data names.
      /// </summary>
      private const uint METADATA_MAX_NAME_LEN = 256;

      /// <summary>
      /// Read permission for data.
      /// </summary>
      private const uint METADATA_PERMISSION_READ = 0x00000001;

      /// <summary>
      /// Write permission for data.
      /// </summary>
      private const uint METADATA_PERMISSION_WRITE = 0x00000002;

      /// <summary>
      /// Root key.
      /// </summary>
      private const uint METADATA_MASTER_ROOT_HANDLE = 0;

      /// <summary>
      /// The single COM interface shared by GetMetabaseData and SetMetabaseData.
      /// </summary>
      private IMSAdminBase adminBaseInterface;

      /// <summary>
      /// Gets the value of a setting in the IIS metabase.
      /// </summary>
      /// <param name="metabaseDataId">ID of the Metabase entry to retrieve.</param>
      /// <returns>The requested data.</returns>
      public object GetMetabaseData(uint metabaseDataId, string metabaseDataPath)
      {
         METADATA_RECORD metabaseData = new METADATA_RECORD();

         metabaseData.dwMDIdentifier = metabaseDataId;
         metabaseData.dwMDAttributes = METADATA_PERMISSION_READ;
         metabaseData.dwMDUserType = (uint)UserTypes.IIS_MD_UT_SERVER;
         // ALL_METADATA is only the request. The switch below acts on whatever type GetData writes
         // back into this field.
         metabaseData.dwMDDataType = (uint)DataTypes.ALL_METADATA;

         object returnValue = null;

         IntPtr IIS_MASTER = IntPtr.Zero;

         try
         {
            // Handle value 0 is the master root, so "/LM" is opened relative to the top of the
            // metabase.
            IntPtr root = new IntPtr(MSAdminBaseClass.METADATA_MASTER_ROOT_HANDLE);

            // Open the metabase at the root   
            adminBaseInterface.OpenKey(root, "/LM", MSAdminBaseClass.METADATA_PERMISSION_READ, 20, out IIS_MASTER);

            if (IIS_MASTER == null || IIS_MASTER == IntPtr.Zero)
            {
               throw new ExternalException("Error opening handle to Metabase root.");
            }

            // Start main try catch to ensure the metabase gets closed properly
            try
            {
               // Microsoft KB269879
               // Make a request with a zero length so we get the actual size of the 
               // data to read.
               //
               uint requiredDataLen = 0;

               try
               {
                  // The first call has no buffer, so it is expected to fail with "buffer too
                  // small" and report the needed length. Any other COM error is passed on to the
                  // caller.
                  adminBaseInterface.GetData(IIS_MASTER, metabaseDataPath, ref metabaseData, out requiredDataLen);
               }
               catch (COMException icerr)
               {
                  // -2147024774 means buffer too small - thats what we want so lets continue
                  if (icerr.ErrorCode == -2147024774)
                  {
                     // The buffer is sized from the length that the failed first call reported. It
                     // is freed in the outer finally, even if the second GetData throws.
                     metabaseData.pbMDData = Marshal.AllocCoTaskMem((int)requiredDataLen);
                     if (metabaseData.pbMDData == IntPtr.Zero)
                     {
                        throw new ExternalException("Unable to allocate memory for Metabase data buffer.");
                     }

                     // Tells the second GetData how large the buffer is. After that call this
                     // field holds the returned data length, which the cases below use.
                     metabaseData.dwMDDataLen = requiredDataLen;

                     // Make actual request for data
                     adminBaseInterface.GetData(IIS_MASTER, metabaseDataPath, ref metabaseData, out requiredDataLen);
                  }
                  else
                     throw;
               }

               // Convert raw data from metabase into objects/structure familer to .net
               switch (metabaseData.dwMDDataType)
               {
                  // A returned type that matches no case leaves returnValue null, which is what
                  // the caller receives.
                  case (uint)DataTypes.BINARY_METADATA:
               {
                        byte[] binaryData = new byte[metabaseData.dwMDDataLen];

                        Marshal.Copy(metabaseData.pbMDData, binaryData, 0, binaryData.Length);

                        returnValue = binaryData;
                  }
                  break;

                  case (uint)DataTypes.STRING_METADATA:
                     // Reads up to the first UTF-16 null and does not use dwMDDataLen.
                     string str = System.Runtime.InteropServices.Marshal.PtrToStringUni(metabaseData.pbMDData);


                     returnValue = str;
                     break;

                  // Takes the first four bytes as Int32 and reinterprets them as uint, so a stored
                  // -1 comes back as 4294967295.
                  case (uint)DataTypes.DWORD_METADATA:
               {
                        uint dword = (uint)Marshal.ReadInt32(metabaseData.pbMDData);

                        returnValue = dword;
               }
                  break;

                  case (uint)DataTypes.MULTISZ_METADATA:
              {
                        byte[] data = new byte[metabaseData.dwMDDataLen];

                        Marshal.Copy(metabaseData.pbMDData, data, 0, data.Length);

                        // The 4 bytes dropped are the two UTF-16 nulls that end the list. For
                        // example, {"a","b"} stored as a\0b\0\0 is 10 bytes; 10 - 4 leaves "a\0b",
                        // which the split turns back into {"a","b"}.
                        string multiszData = System.Text.Encoding.Unicode.GetString(data, 0, (int)(metabaseData.dwMDDataLen - 4));

                        returnValue = multiszData.Split((char)00);
              }
                  break;
               }


            }
            finally
            {
               // The key is closed before the outer finally frees the data buffer.
               if (IIS_MASTER != IntPtr.Zero)
               {
                  adminBaseInterface.CloseKey(IIS_MASTER);
               }
            }

         }
         finally
         {
            if (metabaseData.pbMDData != IntPtr.Zero)
            {
               Marshal.FreeCoTaskMem(metabaseData.pbMDData);
            }
         }
         return returnValue;
      }


      /// <summary>
      /// Throws ArgumentNullException for null data. The .NET type of data chooses the metabase
      /// type and buffer layout, and the value is written under metabaseDataPath below /LM.
      /// </summary>
      public void SetMetabaseData(uint metabaseDataId, string metabaseDataPath, object data)
      {
         if (data == null)
            throw new ArgumentNullException("data");

         METADATA_RECORD metabaseData = new METADATA_RECORD();

         metabaseData.dwMDIdentifier = metabaseDataId;
         // Sets the inherit attribute on the written value, in place of the read permission used
         // when reading.
         metabaseData.dwMDAttributes = (uint)Attributes.METADATA_INHERIT;
         metabaseData.dwMDUserType = (uint)UserTypes.IIS_MD_UT_SERVER;

         try
         {
            IntPtr writeRoot = IntPtr.Zero;

            try
            {
               IntPtr readRoot = new IntPtr(MSAdminBaseClass.METADATA_MASTER_ROOT_HANDLE);
               // Root Point At In Metabase
               adminBaseInterface.OpenKey(
                   readRoot,
                    "/LM",
                    (uint)Rights.METADATA_PERMISSION_READ | (uint)Rights.METADATA_PERMISSION_WRITE,
                   20,
                   out writeRoot);

               // Read and write rights are both requested because SetData needs a writable handle.
               if (writeRoot == IntPtr.Zero)
                  throw new ExternalException("Error occured opening IIS Metabase!");

               if (data is string)
               {
                  string str = data as string;

                  metabaseData.dwMDDataType = (uint)DataTypes.STRING_METADATA;

                  // Append terminating null
                  str = str + (char)0x0;

                  // The byte count includes the appended null, so "abc" gives 8 bytes.
                  metabaseData.dwMDDataLen = (uint)System.Text.Encoding.Unicode.GetByteCount(str);
                  metabaseData.pbMDData = Marshal.StringToCoTaskMemUni(str);
                  if (metabaseData.pbMDData == IntPtr.Zero)
                  {
                     throw new Exception("Unable to allocate string data buffer for Metabase entry.");
                  }
               }

               // Array
               else
               {
                  // A byte[] and a string[] cannot both match, so at most one of the two blocks
                  // below fills the record.
                  if (data is System.Array)
                  {
                     // Binary
                     byte[] binData = data as byte[];
                     if (binData != null)
                     {
                        metabaseData.dwMDDataType = (uint)DataTypes.BINARY_METADATA;
                        metabaseData.dwMDDataLen = (uint)(binData.Length);
                        metabaseData.pbMDData = Marshal.AllocCoTaskMem(binData.Length);
                        if (metabaseData.pbMDData == IntPtr.Zero)
                        {
                           throw new Exception("Unable to allocate binary data buffer for Metabase entry.");
                        }
                        Marshal.Copy(binData, 0,
                           metabaseData.pbMDData, (int)(metabaseData.dwMDDataLen));
                     }

                     // Multi String
                     string[] multiStringArray = data as string[];
                     if (multiStringArray != null)
                     {

                        metabaseData.dwMDDataType = (uint)DataTypes.MULTISZ_METADATA;

                        // The IIS6 metabase requires Unicode strings and terminating double NULLs (0x00).
                        //   SEE: http://support.microsoft.com/support/kb/articles/Q269/8/79.ASP
                        System.Collections.ArrayList byteList = new System.Collections.ArrayList();
                        // Each string is encoded as UTF-16 with its own null, and two zero bytes
                        // then end the list. For example, {"a","b"} gives 4 + 4 + 2 = 10 bytes,
                        // and an empty array gives just 2.
                        foreach (string multiSubString in multiStringArray)
                        {
                           byteList.AddRange(System.Text.Encoding.Unicode.GetBytes(multiSubString + (char)0x0));
                        }
                        // add terminating byte 00
                        byteList.AddRange(new byte[2]);

                        // Turns the untyped list into a byte[] so it can be copied into the
                        // CoTaskMem buffer.
                        binData = (byte[])byteList.ToArray(Type.GetType("System.Byte"));

                        metabaseData.dwMDDataLen = (uint)binData.Length;
                        metabaseData.pbMDData = Marshal.AllocCoTaskMem(binData.Length);

                        Marshal.Copy(binData, 0, metabaseData.pbMDData, (int)(metabaseData.dwMDDataLen));
                     }
                  }
                  else
                  {
                     // uint and int both produce a four-byte DWORD. The int branch writes the same
                     // bits, so -1 is stored as 0xFFFFFFFF.
                     if (data is uint)
                     {
                        // DWORD
                        uint dwordData = (uint)data;

                        metabaseData.dwMDDataType = (uint)DataTypes.DWORD_METADATA;

                        metabaseData.dwMDDataLen = (uint)Marshal.SizeOf(typeof(uint));
                        metabaseData.pbMDData = Marshal.AllocCoTaskMem((int)(metabaseData.dwMDDataLen));

                        Marshal.WriteInt32(metabaseData.pbMDData, (int)dwordData);

                        if (metabaseData.pbMDData == IntPtr.Zero)
                        {
                           throw new Exception("Unable to allocate DWORD data buffer for Metabase entry.");
                        }

                     }
                     else
                     {
                        if (data is int)
                        {
                           int dwordData = (int)data;

                           metabaseData.dwMDDataType = (uint)DataTypes.DWORD_METADATA;

                           metabaseData.dwMDDataLen = (uint)Marshal.SizeOf(typeof(uint));
                           metabaseData.pbMDData = Marshal.AllocCoTaskMem((int)(metabaseData.dwMDDataLen));

                           Marshal.WriteInt32(metabaseData.pbMDData, dwordData);

                           if (metabaseData.pbMDData == IntPtr.Zero)
                           {
                              throw new Exception("Unable to allocate DWORD data buffer for Metabase entry.");
                           }

                        }
                     }
                  }
               }

               // Set our metabase data
               adminBaseInterface.SetData(writeRoot, metabaseDataPath, ref metabaseData);

            }
            finally
            {
               // The write key is closed before SaveData runs.
               if (writeRoot != IntPtr.Zero)
               {
                  adminBaseInterface.CloseKey(writeRoot);
               }
               // Being in the finally block, SaveData is also called when SetData or buffer setup
               // threw.
               adminBaseInterface.SaveData();
            }
         }
         finally
         {
            // The buffer from whichever branch ran is freed here, including after exceptions.
            if (metabaseData.pbMDData != IntPtr.Zero)
            {
               Marshal.FreeCoTaskMem(metabaseData.pbMDData);
            }
         }

      }
   }
}
