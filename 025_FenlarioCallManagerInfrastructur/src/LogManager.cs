using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;

namespace Fenlario.CallManager.InfrastructureLayer
{
    /// <summary>
    /// This class implements the ILogManager interface to log messages into log file.
    /// LogManager is based on singleton design pattern
    /// </summary>
    public sealed class LogManager : ILogManager
    {
        /// <summary>
        /// object to sychronize the logging of the messages in to the file
        /// </summary>
        private static object _SyncRoot = new Object();

        /// <summary>
        /// global static variable to set log level
        /// </summary>
        private static LogLevel _ApplicationLogLevel = LogLevel.LogNone;


        /// <summary>
        /// static variable to hold singleton instance
        /// </summary>
        private static volatile LogManager _LogManagerInstance;

        /// <summary>
        /// static variable to hold log file handler
        /// </summary>
        private static StreamWriter _LogFile;

        /// <summary>
        /// Path to store the log file of the application
        /// </summary>
        private static string _ApplicationLogPath = string.Empty;

        #region Log File Settings

        /// <summary>
        /// const string file extension
        /// </summary>
        private const string _FileNameExtension = ".log";

        /// <summary>
        /// const string holds the prefix file name for the log file
        /// </summary>
        private const string _FileNamePrefix = "GNCallMgr_";

        /// <summary>
        /// static variable holds the main log file name
        /// </summary>
        private static string _CyviTecFileName = "GNCallMgr.log";

        /// <summary>
        /// Variable to hold maximum number of log files are allowed
        /// </summary>
        private int _MaximumLogFilesToKeep;

        /// <summary>
        /// Variable that holds maximum size allowed for Log File
        /// </summary>
        private long _MaximumSizeOfTheLog;

        #endregion

        /// <summary>
        /// Private Constructor
        /// </summary>
        private LogManager()
        {
            // The log folder sits under the roaming application data folder; it is created here
            // once, so a folder deleted while the process runs is not recreated and OpenLogFile
            // then fails to open the file and the message is dropped.
            _ApplicationLogPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                                     + "\\Fenlario Call Manager\\";
            DirectoryInfo LocalFolder = new DirectoryInfo(_ApplicationLogPath);

            if (!(LocalFolder.Exists))
            {
                LocalFolder.Create();
            }

            // Defaults of four files and 10 MB apply until UpdateLogSettings is called; with four,
            // the kept set is the main file plus GNCallMgr_1 to GNCallMgr_3.
            _MaximumLogFilesToKeep = 4;
            // 10 * 1024 * 1024 = 10485760 bytes; MaximumSizeOfTheLog reports this back as 10.
            _MaximumSizeOfTheLog = 10 * 1024 * 1024;
        }
        
        /// <summary>
        /// singleton access 
        /// </summary>
        public static LogManager LogManagerInstance
        {
            get
            {
                // For purposes of early checking to reduce
                // locking time. Volatile guarantees 
                // same value as inner lock check.
                if (_LogManagerInstance == null)
                {
                    // Monitor provides a loadable lock
                    // mechanism
                    lock (_SyncRoot)
                    {
                        // Check ensures lazy creation of
                        // LogManagerInstance.
                        // Ensures sure only one instance is created
                        if (_LogManagerInstance == null)
                        {
                            // The constructor runs under the lock, so the folder creation happens
                            // at most once per process.
                            _LogManagerInstance = new LogManager();
                        }
                    }
                }
                return _LogManagerInstance;
            }
        }

        /// <summary>
        /// Property to set the log level for the application
        /// </summary>
        public LogLevel ApplicationLogLevel
        {
            get
            {
                // The level is static, so every caller shares one setting even though it is
                // exposed as an instance property.
                return _ApplicationLogLevel;
            }
            set
            {
                _ApplicationLogLevel = value;
            }
        }

        /// <summary>
        /// Property that gives the Maximum Log file's to be kept setting
        /// </summary>
        public int MaximumLogFilesToKeep
        {
            get
            {
                return _MaximumLogFilesToKeep;
            }
        }

        /// <summary>
        /// Property that gives the Maximum size of the log in mega bytes
        /// </summary>
        public int MaximumSizeOfTheLog
        {
            get
            {
                // Integer division truncates to whole megabytes, for example 15728639 bytes
                // reports as 14.
                return (int)(_MaximumSizeOfTheLog / 1048576);
            }
        }
        #region Method
        /// <summary>
        /// LogMessage routine logs the messages in to the log file
        /// </summary>
        ///  fMessage - Log Message
        ///  fLogPriorityLevel - Log Priority Level
        public void LogMessage(LogLevel fLogPriorityLevel, string fMessage)
        {
            // The file is opened and closed on every call, so each message costs a file open and
            // close, but no handle is held between messages and other processes can read the log.
            LogLevel LLogPriorityLevel;

            // Lock the instance object
            lock (this)
            {
                // Open log file, before logging message
                OpenLogFile();

                // A null writer means the open was denied; the message is then dropped silently
                // and no rotation check is made.
                if (_LogFile != null)
                {
                    // With All set, the requested level is routed as given, so a combined flag
                    // value matches no case in RouteLogMessage and writes nothing.
                    if (_ApplicationLogLevel == LogLevel.All)
                    {
                        RouteLogMessage(fLogPriorityLevel, fMessage);
                    }
                    else
                    {
                        // This narrows a possibly combined level to the single level to write, or
                        // LogNone when the application level does not include it.
                        LLogPriorityLevel = GetSupportedLevelLog(fLogPriorityLevel);

                        // No log to be generated
                        if (LLogPriorityLevel != LogLevel.LogNone)
                        {
                            RouteLogMessage(LLogPriorityLevel, fMessage);
                        }
                    }
                    // Check if there is need for rolling back log file(s) 
                    CheckAndRollBackLogFiles();
                }
                // Close the log file
                Close();
            }

        }

        /// <summary>
        ///  UpdateLogSettings routine updates the log settings(Max Log files and Size)
        /// MaximumSizeOfTheLog
        /// </summary>
        ///  fMaximumLogFilesToKeep - Maximum Log Files To Keep
        ///  fMaximumSizeOfTheLog - Maximum Log Size allowed
        public void UpdateLogSettings(int fMaximumLogFilesToKeep, int fMaximumSizeOfTheLog)
        {
            _MaximumLogFilesToKeep = fMaximumLogFilesToKeep;

            // The megabyte count is multiplied in int arithmetic before widening to long, so
            // values of 2048 or more overflow; 5 gives 5242880 bytes.
            _MaximumSizeOfTheLog = fMaximumSizeOfTheLog * (1024 * 1024);
        }

        /// <summary>
        /// Close routine closes the opened log file stream and flush the resources
        /// </summary>
        public void Close()
        {
            if (_LogFile != null)
            {
                // Clearing all Debug listeners also removes listeners added by any other code in
                // the process, not only the one tied to this writer.
                Debug.Listeners.Clear();
                _LogFile.Close();
            }

            // Resetting to null is what makes the next OpenLogFile create a fresh writer.
            _LogFile = null;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// OpenLogFile routine opens the log file and reference into loFile
        /// If successful loFile will be not be nothing
        /// </summary>
        private static void OpenLogFile()
        {
            if (_LogFile == null)
            {
                try
                {
                    // The file is opened in append mode with ASCII encoding, so characters outside
                    // ASCII are written as question marks.
                    _LogFile = new StreamWriter(_ApplicationLogPath + _CyviTecFileName, true, Encoding.ASCII);
                    // Each open adds a listener over the same writer, so Debug output written
                    // while the file is open also lands in the log.
                    Debug.Listeners.Add(new TextWriterTraceListener(_LogFile));
                }
                catch (UnauthorizedAccessException)
                {
                    // Request for access to the file is denied
                    _LogFile = null;
                }
                catch (IOException)
                {
                    // File is in use or the log folder is missing
                    _LogFile = null;
                }

            }
        }

        /// <summary>
        /// LogErrorMessage routine is to log the error message into the log file
        /// </summary>
        ///  fMessage - Error Message
        private static void LogErrorMessage(string fMessage)
        {
            // Each write is flushed at once so the length read by CheckAndRollBackLogFiles
            // includes it.
            _LogFile.Write("[ " + GetSystemDateTime() + " ] ");
            _LogFile.WriteLine("[ERROR] : " + fMessage);
            _LogFile.Flush();
        }

        /// <summary>
        /// LogMessage routine is to log the standard log message
        /// </summary>
        ///  fMessage - Log Message
        private static void LogMessage(string fMessage)
        {
            _LogFile.Write("[ " + GetSystemDateTime() + " ] ");
            _LogFile.WriteLine("[INFO] : " + fMessage);
            _LogFile.Flush();
        }

        /// <summary>
        /// DebugMessage routine is to log debug messages
        /// </summary>
        ///  fMessage - Debug Message
        private static void DebugMessage(string fMessage)
        {

        }

        /// <summary>
        /// RouteLogMethod routine routes the log message based on the log level to the approriate method 
        /// </summary>
        ///  fLogLevel - Current Log Level
        ///  fMessage - Debug Message
        private static void RouteLogMessage(LogLevel fLogLevel, string fMessage)
        {
            // Check for log level and write the message to log file
            switch (fLogLevel)
            {
                // Only one of these three levels writes anything; other values fall through and
                // are ignored.
                case LogLevel.Information:
                    LogMessage(fMessage);
                    break;
                case LogLevel.Error:
                    LogErrorMessage(fMessage);
                    break;
                // Debug messages reach DebugMessage, whose body is empty, so they produce no
                // output here.
                case LogLevel.Debug:
                    DebugMessage(fMessage);
                    break;
            }
        }

        /// <summary>
        /// GetSupportedLevelLog funtion returns the current enabled log level
        /// Based on which the application can write the log level message   
        /// </summary>
        ///  fLogLevel - Current Log Level
        ///  Returns LogLevel
        private static LogLevel GetSupportedLevelLog(LogLevel fLogLevel)
        {
            // Defaulting to LogNone means an unmatched level is not written.
            LogLevel LLogPriorityLevel = LogLevel.LogNone;

            // Check for log level
            if ((_ApplicationLogLevel & fLogLevel) != LogLevel.LogNone)
            {
                // Check for Error, Information, Debug Priorty
                if ((fLogLevel & LogLevel.Error) == LogLevel.Error)
                {
                    // This is kept only when Information is not also set, because the next test
                    // overrides it; Error plus Information yields Information.
                    LLogPriorityLevel = LogLevel.Error;
                }
                if ((fLogLevel & LogLevel.Information) == LogLevel.Information)
                {
                    LLogPriorityLevel = LogLevel.Information;
                }
                else if ((fLogLevel & LogLevel.Debug) == LogLevel.Debug)
                {
                    LLogPriorityLevel = LogLevel.Debug;
                }
            }
            return LLogPriorityLevel;
        }

        /// <summary>
        /// GetDateTime routine returns the Current date and time
        /// </summary>
        ///  Returns DateTime
        private static string GetSystemDateTime()
        {
            // Parts are not zero padded, so 9:05:03.007 prints as "9:5:3:7", and the date follows
            // the current culture.
            DateTime LCurrentDateTime = DateTime.Now;
            string LReturnString;

            // Returns the current DateTime in standard format
            LReturnString = LCurrentDateTime.ToShortDateString().ToString()
                            + "  " + LCurrentDateTime.Hour.ToString()
                            + ":" + LCurrentDateTime.Minute.ToString()
                            + ":" + LCurrentDateTime.Second.ToString()
                            + ":" + LCurrentDateTime.Millisecond.ToString();
            return LReturnString;
        }

        /// <summary>
        /// CheckAndRollBackLogFiles routine checks the size of the log file and 
        /// rolls back the log files if required.
        /// </summary>
        private void CheckAndRollBackLogFiles()
        {
            // Check if there is need for rolling back log file(s) 
            FileInfo LFileInformation = new FileInfo(_ApplicationLogPath + _CyviTecFileName);
            // Rotation is checked after the write, so the main file can exceed the limit by up to
            // one message before it is rolled.
            if ((LFileInformation.Exists) && (LFileInformation.Length >= _MaximumSizeOfTheLog))
            {
                // Get File Info
                DirectoryInfo LDirectoryInformation = new DirectoryInfo(LFileInformation.Directory.ToString());
                // Only files in the log folder with the .log extension are considered; numbered
                // files are recognised by stripping the prefix and extension.
                FileInfo[] LListOfLogFiles = LDirectoryInformation.GetFiles("*" + _FileNameExtension);
                List<FileInfo> LSelectedListOfLogFiles = new List<FileInfo>();

                // Updated log files based on prefix
                for (int j = 0; j < LListOfLogFiles.Length; j++)
                {
                    string LFileName = LListOfLogFiles[j].ToString();
                    // Check if its not the main log file
                    if (LFileName != _CyviTecFileName)
                    {
                        // Skip any other Log file which is not having prefix and suffix and is not integer value
                        LFileName = LFileName.Replace(_FileNameExtension, string.Empty);
                        // Replace strips every occurrence, so a name that still is not a plain
                        // integer makes int.Parse throw and the file is skipped.
                        LFileName = LFileName.Replace(_FileNamePrefix, string.Empty);

                        // try to parse to integer 
                        try
                        {
                            // Add to log list file only if matches log prefix and suffix
                            int LCurrentFileLogNumber = int.Parse(LFileName);
                            // Only numbered files below the file limit count toward the kept set.
                            if (LCurrentFileLogNumber < _MaximumLogFilesToKeep)
                            {
                                LSelectedListOfLogFiles.Add(LListOfLogFiles[j]);
                            }
                        }
                        catch (Exception)
                        {
                            // Skip log rolling back
                        }
                    }
                    else
                    {
                        // Add main file log file alone
                        if (LFileName == _CyviTecFileName)
                        {
                            // The main file itself is always counted as one of the kept files.
                            LSelectedListOfLogFiles.Add(LListOfLogFiles[j]);
                        }
                    }
                }

                // Check if we reach a limit for number of log file kept 
                if (LSelectedListOfLogFiles.Count >= _MaximumLogFilesToKeep)
                {
                    // delete last log file
                    int LLastLogFileToBeDeleted = _MaximumLogFilesToKeep - 1;
                    // The highest numbered file is removed first so the shift in RollbackLogFiles
                    // can move the next file into its name without a collision.
                    string LFileName = _FileNamePrefix + LLastLogFileToBeDeleted.ToString() + _FileNameExtension;
                    FileInfo LDeletedFileInformation = new FileInfo(_ApplicationLogPath + LFileName);

                    if (LDeletedFileInformation.Exists)
                    {
                        // MoveTo throws if the target exists, which is why this file must be gone
                        // before the rename chain runs.
                        LDeletedFileInformation.Delete();
                    }

                }

                // Close to free and unlock the current file before rolling back the log file(s)
                Close();

                // Roll backup previous log file to current log file
                RollbackLogFiles();

                // Log file is succesfully rolled back. open log file again for writing     
                OpenLogFile();
            }
        }

        /// <summary>
        /// RollbackLogFiles routine roll backs the log files based on file prfixes  
        /// </summary>
        private void RollbackLogFiles()
        {
            // Counting down moves the oldest file first, so each target name is already free: with
            // four files, 2 goes to 3, 1 to 2, then the main file to 1.
            for (int i = _MaximumLogFilesToKeep - 1; i > 0; i--)
            {
                // Index zero stands for the main unnumbered file.
                int j = i - 1;
                string FileName = string.Empty;

                // Check whether the file name is main ".log" or not
                if (j != 0)
                {
                    FileName = _FileNamePrefix + j.ToString() + _FileNameExtension;
                }
                else
                {
                    // After this move the main file no longer exists, so the next append starts a
                    // new empty file.
                    FileName = _CyviTecFileName;
                }

                FileInfo FileInformation = new FileInfo(_ApplicationLogPath + FileName);

                if (FileInformation.Exists)
                {
                    // Rename the log file by appending the number in such a way that 
                    // user will know the latest one.
                    // Perform Roll back
                    // Note : Use File.Move instead of File.Copy for optimum performance           
                    string LTargetFileName = _ApplicationLogPath + _FileNamePrefix + i.ToString() + _FileNameExtension;
                    if (File.Exists(LTargetFileName))
                    {
                        File.Delete(LTargetFileName);
                    }
                    FileInformation.MoveTo(LTargetFileName);
                }
            }
        }
        #endregion
    }

}
