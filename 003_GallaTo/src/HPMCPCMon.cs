using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

using Microsoft.HomeServer.SDK.Interop.v1;
using HPConfiguration;


namespace GallaTo
{
   /// <summary>
   /// Windows service that answers space requests dropped as "*.req" files in the control
   /// directory. Each request file is renamed to ".ok" or ".err" after recordings have been checked
   /// and possibly deleted.
   /// </summary>
   class HPMCPCMon : ServiceBase
   {
      private const string serviceName = "HPMCPCMon";
      private string notificationID = serviceName;


      protected Thread m_thread;
      protected ManualResetEvent m_shutdownEvent;

      protected TimeSpan m_delay = TimeSpan.FromMinutes(1);

      private HpAppLog log = new HpAppLog("HPMCPCMon");

      private WHSInfoClass whs;
      private bool alertPosted;

      private FileSystemWatcher watcher;
      private const string FILE_REQUEST_EXT = ".req";
      private const string FILE_OK_EXT = ".ok";
      private const string FILE_ERR_EXT = ".err";

      public class fileInfoComparer : System.Collections.Generic.IComparer<System.IO.FileInfo>
      {
         #region IComparer<FileInfo> Members

         /// <summary>
         /// Orders files by creation time with the oldest first, so MakeSomeSpace deletes the
         /// oldest recordings before newer ones.
         /// </summary>
         int IComparer<FileInfo>.Compare(FileInfo x, FileInfo y)
         {
            // oldest to newest
            if (x.CreationTime < y.CreationTime)
               return -1;
            if (x.CreationTime == y.CreationTime)
               return 0;
            return +1;
         }
         #endregion
      }

      private int storagePercent;
      private bool enabled;		// Enable or disable plugin processing

      private HPConfiguration.IniFile iniFile = null;
      private bool debug; // Select/deselect diagnostic output
      private IContainer components = null;

      public HPMCPCMon()
      {
         InitializeComponent();
      }

      /// <summary>
      /// When implemented in a derived class, executes when a Start command is sent to the service by the Service Control Manager (SCM) or when the operating system starts (for a service that starts automatically). Specifies actions to take when the service starts.
      /// </summary>
      /// <param name="args">Data passed by the start command.</param>
      protected override void OnStart(string[] args)
      {
         try
         {
            whs = new WHSInfoClass();
            whs.Init(HPMCPCMon.serviceName);
         }
         catch (Exception whse)
         {
            log.Error(GallaTo.Properties.Resources.msgWHSInitFailed, whse);
            // When WHS initialisation fails, OnStart returns without creating the thread or the
            // event, so OnStop has nothing to stop.
            return;
         }

         ThreadStart start = new ThreadStart(this.ServiceMain);

         m_shutdownEvent = new ManualResetEvent(false);
         m_thread = new Thread(start);
         m_thread.Start();
      }

      protected override void OnStop()
      {
         if (m_thread == null)
            return;

         // Signal the worker thread to stop.
         m_shutdownEvent.Set();

         // Wait till the worker thread finishes.
         m_thread.Join(10000);

         // Clean up notification
         if (alertPosted && notificationID != null)
            whs.RemoveNotification(notificationID);
      }

      public void InitializeWatcher()
      {
         // Only file-name changes are watched. A request appears either as a new file or through a
         // rename to ".req", which lets a client write the file under another name first and
         // rename it when complete.
         watcher = new FileSystemWatcher(GallaTo.Properties.Resources.ControlDir, "*" + FILE_REQUEST_EXT);
         watcher.NotifyFilter = System.IO.NotifyFilters.FileName;
         watcher.Created += new FileSystemEventHandler(ChangedHandler);
         watcher.Renamed += new RenamedEventHandler(RenamedHandler);
         watcher.EnableRaisingEvents = true;
      }

      /// <summary>
      /// Recursive total of the file sizes under d, in bytes. Directory entries themselves add
      /// nothing to the total.
      /// </summary>
      public static long DirSize(DirectoryInfo d)
      {
         long Size = 0;
         // Add file sizes.
         FileInfo[] fis = d.GetFiles();
         foreach (FileInfo fi in fis)
         {
            Size += fi.Length;
         }

         // Add subdirectory sizes.
         DirectoryInfo[] dis = d.GetDirectories();
         foreach (DirectoryInfo di in dis)
         {
            Size += DirSize(di);
         }
         return (Size);
      }

      /// <summary>
      /// Deletes the oldest "*_t.dvr-ms" files until their combined length covers requestSize.
      /// Returns false when every match has been deleted and the space is still not covered. For
      /// example, a request of 5 GB with files of 3 GB and 4 GB deletes both and returns true.
      /// </summary>
      public bool MakeSomeSpace(long requestSize, DirectoryInfo di)
      {
         if (debug)
            log.Info("MakeSomeSpace: requestSize=" + requestSize);

         // compute the size of Recorded TV
         FileInfo[] files = di.GetFiles("*_t.dvr-ms", SearchOption.AllDirectories);
         System.Array.Sort(files, new fileInfoComparer());

         foreach (FileInfo file in files)
         {
            log.Info("Deleting " + file.Name + " created " + file.CreationTime.ToShortTimeString());
            requestSize -= file.Length;
            file.Delete();
            // The check comes after the delete, so at least one file is always removed whenever
            // any file matches.
            if (requestSize <= 0)
               return (true);
         }

         return (false);
      }

      public bool RoomForStuff(long requestSize)
      {
         // compute the size of Recorded TV
         DirectoryInfo di = new DirectoryInfo(GallaTo.Properties.Resources.RecordedTVDir);
         // The request is counted as if already stored. For example, 40 GB recorded plus a 10 GB
         // request on a 100 GB volume gives 50%, which is then compared with storagePercent.
         long recordedTVSize = DirSize(di) + requestSize;

         // compute the size of the storage volume
         IVolumeInfo[] volumes = (IVolumeInfo[])whs.GetVolumeInfo();

         // look at 1st volume for testing
         if (volumes.Length > 0)
         {
            IVolumeInfo volume = volumes[0];
            // Returns true without any check when there are no volumes or the first volume reports
            // size zero.
            if (volume.Size > 0)
            {
               double percentUsed = (double)recordedTVSize / (double)volume.Size * 100;
               if (debug)
                  log.Info("RoomForStuff: requestSize=" + requestSize +
               "\n Recorded TV Size: " + recordedTVSize +
               "\n Volume: " + volume.Path +
               "\n Volume Size: " + volume.Size +
               "\n Percent: " + percentUsed +
               "\n MaxPercent: " + storagePercent);

               if (percentUsed > storagePercent)
               {
                  // need to free some space, make the caller wait for the tuner
                  if (!MakeSomeSpace(requestSize, di))
                  {
                     return (false);
                  }
               }
            }
         }
         return (true);
      }

      public void RenamedHandler(object sender, RenamedEventArgs e)
      {
         // A request renamed to its answer is reported too, as its old name matched the filter.
         if (e.Name.EndsWith(FILE_REQUEST_EXT, StringComparison.OrdinalIgnoreCase))
            this.RequestHandler(e.Name, e.FullPath);
      }
      public void ChangedHandler(object sender, FileSystemEventArgs e)
      {
         this.RequestHandler(e.Name, e.FullPath);
      }

      public void RequestHandler(string name, string fullPath)
      {
         // Watcher events arrive on thread-pool threads. The lock handles one request at a time,
         // so two requests cannot delete recordings for the same space.
         lock (watcher)
         {
            log.Info("Request arrived: " + name);
            FileInfo fi = null;

            try
            {
               // grab the request file 
               fi = new FileInfo(fullPath);
            }
            catch (Exception exr)
            {
               log.Error("Request Error: " + exr.Message);
               return;
            }

            // The size is the next-to-last dot-separated part. For example, "pc1.2048.req" gives
            // 2048. Names with fewer than three parts are rejected.
            string[] parts = name.Split('.');

            if (parts.Length < 3)
            {
               log.Warn("Bogus request: " + name);
               return;
            }

            string sLen = parts[parts.Length - 2];
            long requestSize = 0;
            try
            {
               requestSize = Int64.Parse(sLen);
            }
            catch
            {
            }
            // Sizes that do not parse are left at 0 and are rejected here along with negative
            // values. In both cases the ".req" file is left in place.
            if (requestSize <= 0)
            {
               log.Warn("Bogus request size: " + name);
               return;
            }

            try
            {
               // determine whether there is room for it
               bool roomForStuff = RoomForStuff(requestSize);
               // grab the request file basename (drop the ".req" extension)
               string requestFileBase = fullPath.Substring(0, fullPath.Length - FILE_REQUEST_EXT.Length);
               try
               {
                  if (roomForStuff)
                  {
                     // The answer to the client is this rename. If the rename fails, the request
                     // file is deleted, so the client gets neither an ".ok" nor an ".err" file.
                     fi.MoveTo(requestFileBase + FILE_OK_EXT);
                  }
                  else
                  {
                     fi.MoveTo(requestFileBase + FILE_ERR_EXT);
                  }
               }
               catch (Exception ex)
               {
                  log.Error("Rename failed: " + ex.Message);
                  try
                  {
                     fi.Delete();
                  }
                  catch (Exception ex2)
                  {
                     log.Error("Delete failed: " + ex2.Message);
                  }

               }
            }
            catch (Exception ex1)
            {
               log.Error("Exception: " + ex1.Message);
            }
         }
      }

      public void CreateDirectories()
      {
         if (!Directory.Exists(GallaTo.Properties.Resources.RecordedTVDir))
            Directory.CreateDirectory(GallaTo.Properties.Resources.RecordedTVDir);
         if (!Directory.Exists(GallaTo.Properties.Resources.ControlDir))
            Directory.CreateDirectory(GallaTo.Properties.Resources.ControlDir);
      }
      // Touch control files to communicate memeber var enabled
      public void WriteControlFiles()
      {
         string currentFile, staleFile;
         if (enabled)
         {
            currentFile = GallaTo.Properties.Resources.ControlDir + "\\MCPC.enabled";
            staleFile = GallaTo.Properties.Resources.ControlDir + "\\MCPC.disabled";
         }
         else
         {
            currentFile = GallaTo.Properties.Resources.ControlDir + "\\MCPC.disabled";
            staleFile = GallaTo.Properties.Resources.ControlDir + "\\MCPC.enabled";
         }
         try
         {
            if (!File.Exists(currentFile))
               File.Create(currentFile).Close();
         }
         catch (Exception ex)
         {
            log.Error("Cannot create control file " + currentFile + ": " + ex.Message);
         }

         try
         {
            if (File.Exists(staleFile))
               File.Delete(staleFile);
         }
         catch (Exception ex)
         {
            log.Error("Cannot delete control file " + staleFile + ": " + ex.Message);
         }

      }
      // get new debug and enabled flag values    
      public void LoadConfig()
      {
         if (iniFile == null)
         {
            iniFile = new HPConfiguration.IniFile();
            iniFile.WorkingSection = "MCPC";
         }

         iniFile.Load();

         enabled = iniFile.GetBoolean("Enabled");
         storagePercent = iniFile.GetInt("StoragePercent");
         // Debug defaults to true when the setting is absent. StoragePercent has no default given
         // here.
         debug = iniFile.GetBoolean("Debug", true);

         WriteControlFiles();
      }

      protected void ServiceMain()
      {
         bool done = false;
         try
         {
            CreateDirectories();
            InitializeWatcher();

            do
            {
               try
               {
                  LoadConfig();
                  // Settings are reloaded once a minute, and request handling is switched on or
                  // off to match. Requests that arrive while the service is disabled are not
                  // picked up when it is re-enabled.
                  this.watcher.EnableRaisingEvents = enabled;
               }
               catch (Exception ex)
               {
                  log.Error(ex.Message + "\n" + ex.StackTrace);
               }
               // Wait for the shutdown event, or bail after the specified time.
               done = m_shutdownEvent.WaitOne(m_delay, true);
            }
            while (!done);
         }
         catch (Exception ex)
         {
            log.Error(ex.Message + "\n" + ex.StackTrace);
         }
      }

      #region Component Designer generated code


      /// <summary>
      /// Clean up any resources being used.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
         if (disposing && (components != null))
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      /// <summary>
      /// Required method for Designer support - do not modify
      /// the contents of this method with the code editor.
      /// </summary>
      private void InitializeComponent()
      {
         this.components = new Container();
         this.ServiceName = serviceName;
      }
      #endregion
   }
}
