/*
 * Appends timestamped text entries to daily log folders and rolls to a new numbered file once the
 * current one reaches 5 MB. Each write resolves today's folder, reuses the highest-ordered file
 * while it is under the limit or else moves to the next serial, and appends under a lock shared by
 * all Logger instances in the process. CleanupOldLogs deletes whole daily folders older than a
 * retention period under the same lock.
 */
namespace DQR_API.Logger
{
    using System;
    using System.IO;
    using System.Linq;
    using DQR_API.Models;

    public class Logger
    {
        private readonly string _baseLogDirectory;

        /// <summary>
        /// 5 MB is 5,242,880 bytes; a file at or above this size receives no further entries.
        /// </summary>
        private const long MAX_FILE_SIZE = 5 * 1024 * 1024;

        /// <summary>
        /// Static, so every Logger instance, including the fresh ones DbAccess creates per call,
        /// serializes appends and cleanup within the process.
        /// </summary>
        private static readonly object _lockObj = new object();

        public Logger(string baseLogDirectory = null)
        {
            // Null falls back to a Logs folder under the application base directory, which is
            // created here if absent.
            _baseLogDirectory = baseLogDirectory ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");

            if (!Directory.Exists(_baseLogDirectory))
            {
                Directory.CreateDirectory(_baseLogDirectory);
            }
        }

        /// <summary>
        /// Returns the full path of today's log file, with proper serial increment if needed.
        /// </summary>
        private string GetLogFilePath()
        {
            // The folder name uses the local date, so entries written after midnight go to a new
            // folder and start again at serial 1.
            string dateFolder = DateTime.Now.ToString("yyyy-MM-dd");
            string dailyFolderPath = Path.Combine(_baseLogDirectory, dateFolder);

            if (!Directory.Exists(dailyFolderPath))
            {
                Directory.CreateDirectory(dailyFolderPath);
            }

            return GetNextLogFilePath(dailyFolderPath);
        }

        /// <summary>
        /// Determines whether the current file exceeds size limit.
        /// If yes, returns the next incremented file.
        /// </summary>
        private string GetNextLogFilePath(string dailyFolderPath)
        {
            string datePrefix = $"{Constants.logFileName}_{DateTime.Now:yyyy-MM-dd}";
            string searchPattern = datePrefix + "_*.log";

            // Find all existing log files of today
            string[] existingFiles = Directory.Exists(dailyFolderPath)
                ? Directory.GetFiles(dailyFolderPath, searchPattern)
                : Array.Empty<string>();

            // If no log file for today, start with _1
            if (existingFiles.Length == 0)
            {
                return Path.Combine(dailyFolderPath, $"{datePrefix}_1.log");
            }

            // Sort by serial number
            var sortedFiles = existingFiles.OrderBy(f => f.Length).ThenBy(f => f).ToArray();
            // Ordering by full path length first puts larger serials last when the prefix is the
            // same, e.g. _9.log before _10.log, where plain string order would put _10 first.
            string lastFile = sortedFiles.Last();

            FileInfo lastInfo = new FileInfo(lastFile);

            // If last file < 5 MB, continue in same
            if (lastInfo.Exists && lastInfo.Length < MAX_FILE_SIZE)
            {
                return lastFile;
            }

            // Otherwise, create next serial number file
            int nextSerial = 1;

            // Takes the largest numeric suffix after the last underscore and adds one, e.g. full
            // files _1 and _2 give _3; names whose suffix is not a number are skipped.
            foreach (var file in sortedFiles)
            {
                var name = Path.GetFileNameWithoutExtension(file);
                var parts = name.Split('_');
                var serialPart = parts.Last(); // serial number

                if (int.TryParse(serialPart, out int sn))
                {
                    if (sn >= nextSerial)
                    {
                        nextSerial = sn + 1;
                    }
                }
            }

            return Path.Combine(dailyFolderPath, $"{datePrefix}_{nextSerial}.log");
        }

        public void Log(string message, Constants.LogLevel level = Constants.LogLevel.Info)
        {
            string logEntry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            WriteToLog(logEntry);
        }

        public void LogException(Exception ex)
        {
            string logEntry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [ERROR] Exception: {ex.Message}\nStackTrace: {ex.StackTrace}";

            if (ex.InnerException != null)
            {
                logEntry += $"\nInner Exception: {ex.InnerException.Message}\nInner StackTrace: {ex.InnerException.StackTrace}";
            }

            WriteToLog(logEntry);
        }

        private void WriteToLog(string logEntry)
        {
            // The path is chosen before taking the lock and checked again inside, because another
            // thread may have filled the file in between, in which case the next serial is used.
            string logFilePath = GetLogFilePath();

            lock (_lockObj)
            {
                FileInfo info = new FileInfo(logFilePath);

                // New serial file check
                if (info.Exists && info.Length >= MAX_FILE_SIZE)
                {
                    string dailyFolder = Path.GetDirectoryName(logFilePath);
                    logFilePath = GetNextLogFilePath(dailyFolder);
                }

                File.AppendAllText(logFilePath, logEntry + Environment.NewLine);
            }
        }

        public void CleanupOldLogs(TimeSpan retentionPeriod)
        {
            try
            {
                lock (_lockObj)
                {
                    if (!Directory.Exists(_baseLogDirectory)) return;

                    DateTime cutoff = DateTime.Now.Subtract(retentionPeriod);

                    string[] dirs = Directory.GetDirectories(_baseLogDirectory);

                    foreach (string dir in dirs)
                    {
                        string folderName = Path.GetFileName(dir);

                        // Folder names parse as dates at midnight while the cutoff keeps the
                        // current time of day, so with seven days' retention at 10:00 the folder
                        // for exactly seven days back is deleted too; folders whose names are not
                        // dates are kept.
                        if (DateTime.TryParse(folderName, out DateTime folderDate) && folderDate < cutoff)
                        {
                            Directory.Delete(dir, recursive: true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The lock has been released by the time this runs, so Log can take it again; only
                // the message, not the stack trace, is recorded.
                Log("Error during log cleanup: " + ex.Message, Constants.LogLevel.Error);
            }
        }
    }
}
