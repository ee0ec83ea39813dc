using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TradingPlatformCommons
{
    /// <summary>
    /// Records any file to log if the file changes (including renaming, deletion etc) within the monitored directory
    /// An object of this class is expected to be created and deleted in the common outer layer,
    /// so that the logged information can be accessed.
    /// Note that the creation/deletion of lock file and plain text log (if any) happen eagerly;
    /// the setup of the file monitoring occurs lazily after acquiring the system global mutex.
    /// This class expects external threads to access and/or manipulate.
    /// </summary>
    public class FileAccessLog
    {
        /// <summary>
        /// Prefix for global mutex name shared by all LanverelFileAccessLog objects
        /// './#' to avoid permission issue when more than one processes access
        /// </summary>
        const string MutexNamePrefix = @"LanverelFileAccessLog";
        /// <summary>
        /// Named mutex shared by every process that opens the same name. Only its owner sets up the
        /// watcher, so one FileAccessLog per directory watches at a time and the others wait.
        /// </summary>
        readonly System.Threading.Mutex SystemGlobalMutex;
        readonly ModuleTextFileLog Logger;


        /// <summary>
        /// Throws DirectoryNotFoundException before any log file is made. createdNew true means the
        /// watcher is already running on return. False means it starts later, on a background
        /// thread, once the current holder releases the mutex or its process ends.
        /// </summary>
        public FileAccessLog(string logFilePath, string fileDirectoryToMonitor, string[] directoriesToExclude,
            out bool createdNew,
            string logFilenamePrefix = "")
        {
            if (!Directory.Exists(fileDirectoryToMonitor))
            {
                throw new DirectoryNotFoundException();
            }
            // -1 means no size limit. Lines carry a time stamp, the file name is the prefix plus
            // the creation time, and buffered lines are flushed every 4000 ms.
            Logger = new ModuleTextFileLog(logFilePath, logFilenamePrefix, -1, //change from 1024 to -1 on 20221024, due to the "Log Full" issue
                true,
                "yyMMdd_HHmmssfff",
                4000);
            DirectoryInfo di = new DirectoryInfo(fileDirectoryToMonitor);

            //2007/3/30 record monitoring
            //See http://msdn.microsoft.com/zh-CN/library/system.io.directoryinfo(VS.80).aspx
            //"The string that is returned by the FullName property is not necessarily identical to the string that was passed to the DirectoryInfo constructor."
            //so normalize it here .
            fileDirectoryToMonitor = di.FullName.TrimEnd('\\');
            Logger.LogText("Log created (ofcos), normalized fileDirectoryToMonitor=" + fileDirectoryToMonitor);
            // Built from the normalized path, so "C:\data\" and "C:\data" share one mutex. The
            // backslash is replaced because it separates the namespace prefix in Windows object
            // names; C:\data gives "LanverelFileAccessLog|C:#data".
            string mutexName = MutexNamePrefix + "|" + fileDirectoryToMonitor;
            mutexName = mutexName.Replace('\\', '#');
            Logger.LogText("Mutex name=" + mutexName);
            // initiallyOwned is true, so a newly created mutex is owned by this constructing
            // thread. The shown code never releases it; it is freed only when the owning thread or
            // process ends.
            SystemGlobalMutex = new Mutex(true, mutexName,
                out createdNew);

            if (createdNew)
            {
                Logger.LogText("Acquired the global mutex at construct");
                initializeFileMonitor(fileDirectoryToMonitor, directoriesToExclude);
            }
            else
            {
                // Mutex ownership belongs to one thread, so the waiting and the holding happen on
                // this dedicated thread and not on the caller's.
                Thread lockThread = new Thread(() =>
                {
                    try
                    {
                        Logger.LogText("Trying to aquire the global lock by WaitOne");
                        if (SystemGlobalMutex.WaitOne())
                        {
                            Logger.LogText("Acquired the global lock at WaitOne");
                            initializeFileMonitor(fileDirectoryToMonitor, directoriesToExclude);
                        }
                    }
                    catch (AbandonedMutexException)
                    {
                        //Old process holds the lock, but is killed by someone (e.g., Task Manager)
                        Logger.LogText("Mutex was abandoned by a previous process, but we have it now.");
                        // WaitOne grants ownership even when it throws AbandonedMutexException, so
                        // setup still proceeds.
                        initializeFileMonitor(fileDirectoryToMonitor, directoriesToExclude);
                    }
                    // Ending this thread would abandon the mutex and let another waiter start a
                    // second watcher.
                    Thread.Sleep(Timeout.Infinite);     // the mutex is this thread's: it holds it until the process ends

                })
                {
                    // Background, so the parked thread never keeps the process alive.
                    IsBackground = true
                };
                lockThread.Start();
            }
        }

        /// <summary>
        /// Stays null until the mutex is acquired. The field keeps the watcher alive after setup.
        /// </summary>
        FileSystemWatcher fileWatcher;
        private void initializeFileMonitor(string directoryToMonitor, string[] directoriesToExclude)
        {
            this.fileWatcher = new FileSystemWatcher(directoryToMonitor);
            this.fileWatcher.IncludeSubdirectories = true;
            // 64 KB is the largest buffer FileSystemWatcher accepts. Events beyond it are lost and
            // reported through Error.
            this.fileWatcher.InternalBufferSize = 64 * 1024;
            this.fileWatcher.NotifyFilter = NotifyFilters.FileName //for rename, and also see FileName part in "New folder(2).xls"
                                            | NotifyFilters.DirectoryName //for new directory
                                            | NotifyFilters.Size //for binary files where size is important
                                            | NotifyFilters.LastWrite //for modification to existing excel workbooks: if a workbook is opened, then after save, an event related to it will be captured.
                                            | NotifyFilters.CreationTime //for copied files from another folder (while preserving the last write time)
                                            | NotifyFilters.Security;



            // Handlers may run concurrently on thread-pool threads; LogText serializes the writes.
            // Any exception becomes a log line instead of reaching the watcher. IsSubDirectoryOf
            // is false for identical paths, so an event on an excluded directory itself is still
            // logged.
            this.fileWatcher.Changed += (sender, args) =>
            {
                try
                {
                    foreach (string dir in directoriesToExclude)
                    {
                        if (LanverelUtility.IsSubDirectoryOf(args.FullPath, dir))
                        {
                            return;
                        }
                    }
                    Logger.LogText($"event seen: {args.ChangeType}, fullPath={args.FullPath}, " +
                                   $"new filesize={getFileSizeSafe(args.FullPath)}");

                }
                catch (Exception ex)
                {
                    Logger.LogText("error in handler, " + ex.ToString());
                }
            };

            this.fileWatcher.Created += (sender, args) =>
            {
                try
                {
                    foreach (string dir in directoriesToExclude)
                    {
                        if (LanverelUtility.IsSubDirectoryOf(args.FullPath, dir))
                        {
                            return;
                        }
                    }
                    Logger.LogText($"event seen: {args.ChangeType}, fullPath={args.FullPath}, " +
                                   $"new filesize={getFileSizeSafe(args.FullPath)}");

                }
                catch (Exception ex)
                {
                    Logger.LogText("error in handler, " + ex.ToString());
                }
            };

            this.fileWatcher.Deleted += (sender, args) =>
            {
                try
                {
                    foreach (string dir in directoriesToExclude)
                    {
                        if (LanverelUtility.IsSubDirectoryOf(args.FullPath, dir))
                        {
                            return;
                        }
                    }
                    Logger.LogText($"event seen: {args.ChangeType}, fullPath={args.FullPath}, " +
                                   $"new filesize={getFileSizeSafe(args.FullPath)}");

                }
                catch (Exception ex)
                {
                    Logger.LogText("error in handler, " + ex.ToString());
                }
            };

            // Only the new path is checked against the exclusions. A rename out of an excluded
            // directory is logged, and a rename into one is dropped.
            this.fileWatcher.Renamed += (sender, renamedEventArgs) =>
            {
                try
                {
                    foreach (string dir in directoriesToExclude)
                    {
                        if (LanverelUtility.IsSubDirectoryOf(renamedEventArgs.FullPath, dir))
                        {
                            return;
                        }
                    }
                    Logger.LogText($"event seen: {renamedEventArgs.ChangeType}, OldFullPath={renamedEventArgs.OldFullPath}, " +
                                   $"FullPath={renamedEventArgs.FullPath}, new filesize={getFileSizeSafe(renamedEventArgs.FullPath)}");

                }
                catch (Exception ex)
                {
                    Logger.LogText("error in Renamed handler, " + ex.ToString());
                }
            };
            this.fileWatcher.Error += (sender, errorEventArgs) =>
            {
                Logger.LogText(errorEventArgs.GetException().ToString());
            };
            // Enabled last, so no event can arrive before every handler is attached.
            this.fileWatcher.EnableRaisingEvents = true;

            Logger.LogText($"FileAccessLog for {directoryToMonitor} fully setup");
        }

        /// <summary>
        /// Writes buffered lines now instead of waiting for the timer.
        /// </summary>
        public void FlushLog()
        {
            Logger.Flush();
        }

        /// <summary>
        /// Gives -1 for deleted paths, for directories (FileInfo.Length throws for them) and for
        /// any other failure.
        /// </summary>
        static long getFileSizeSafe(string path)
        {
            try
            {
                FileInfo fi = new FileInfo(path);
                return fi.Length;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
