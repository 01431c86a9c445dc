/*
 * Keeps a static table of named file loggers, each of which writes timestamped lines to a log file
 * and echoes them to the console. AddLogger builds a Logger. Its constructor creates the folder,
 * opens the current file in append mode, writes a start line and prunes old logs. GetLogger and
 * GetLoggers then look loggers up. In DAY mode files sit directly in the folder as
 * "<title>_yyyy-MM-dd.log", while HOUR mode gives each day a "yyyy-MM-dd" subfolder holding one
 * file per hour. Each write checks the clock first, so rollover and pruning happen on the first
 * message after a date or hour change.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace WELVOBEX
{
    public class Loggers
    {
        /// <summary>
        /// The member name is printed as text in each line through ToString, for example "WARN".
        /// </summary>
        private enum eLevel
        {
            DEBUG,
            INFO,
            WARN,
            ERROR,
            PROGRAM_ERROR
        }

        /// <summary>
        /// Chooses both the file layout and whether pruning deletes files or whole day folders.
        /// </summary>
        public enum eLogMode
        {
            DAY,
            HOUR
        }

        /// <summary>
        /// Keyed by LogTitle and stays null until the first AddLogger call.
        /// </summary>
        private static Hashtable mHsLoggers;

        public class Logger
        {
            /// <summary>
            /// The open writer for the current period, which CreateToDayLogger replaces on each
            /// rollover.
            /// </summary>
            private System.IO.StreamWriter mLogger;
            /// <summary>
            /// Time the current file was opened, which Write compares with the clock to decide when
            /// to roll over.
            /// </summary>
            private DateTime mLogCreateDate = DateTime.Now;

            // Propertys
            public string LogFolder { set; get; }
            public string LogTitle { set; get; }
            /// <summary>
            /// Age in days beyond which old logs are deleted; zero or less turns pruning off.
            /// </summary>
            public int BacupDay { set; get; }
            public eLogMode LogMode { set; get; }

            /// <summary>
            /// Taken by DEBUG, INFO, WARN and ERROR so that lines from several threads are written
            /// one at a time.
            /// </summary>
            Object thisLock = new Object();

            /// <summary>
            /// Sets only defaults: no folder is set and no file is opened.
            /// </summary>
            public Logger()
            {
                BacupDay = 30;
                LogMode = eLogMode.DAY;
            }

            public Logger(string pFolderName, string pLogTitle, int pBacupDay, eLogMode pLogMode)
            {
                LogFolder = pFolderName;
                LogTitle = pLogTitle;
                BacupDay = pBacupDay;
                LogMode = pLogMode;

                // The folder must exist before a StreamWriter can be opened inside it.
                if (!System.IO.Directory.Exists(LogFolder))
                {
                    System.IO.Directory.CreateDirectory(LogFolder);
                }

                try
                {
                    CreateToDayLogger();

                    // Goes through Write, so the start line gets the same timestamp format as
                    // every other line.
                    Write(eLevel.INFO, String.Format("Start {0} Logger", LogTitle));

                    DeleteOldLogFile();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            private void CreateToDayLogger()
            {
                try
                {
                    // Releases the previous file handle before the next period's file is opened.
                    if (mLogger != null)
                    {
                        mLogger.Close();
                        mLogger = null;
                    }

                    mLogCreateDate = DateTime.Now;

                    if (LogMode == eLogMode.DAY)
                    {
                        mLogger = new StreamWriter(Path.Combine(LogFolder, String.Format("{0}_{1}", LogTitle, mLogCreateDate.ToString("yyyy-MM-dd") + ".log")), true, Encoding.Default);
                    }
                    else
                    {
                        // The day folder's name is what DeleteOldLogFile parses as a date in HOUR
                        // mode.
                        string path = Path.Combine(LogFolder, DateTime.Now.ToString("yyyy-MM-dd"));
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                        // Append mode means reopening within the same hour continues the existing
                        // file instead of replacing it.
                        mLogger = new StreamWriter(Path.Combine(path, String.Format("{0}_{1}", LogTitle, mLogCreateDate.ToString("yyyy-MM-dd HH") + ".log")), true, Encoding.Default);
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            // 오래된 로그파일을 삭제한다
            private void DeleteOldLogFile()
            {
                try
                {
                    if (BacupDay <= 0)
                        return;

                    if (!System.IO.Directory.Exists(LogFolder))
                        return;

                    string[] files = System.IO.Directory.GetFiles(LogFolder);

                    if (LogMode == eLogMode.DAY)
                    {
                        foreach (string fi in files)
                        {
                            System.IO.FileInfo fileInfo = new System.IO.FileInfo(fi);

                            if (fileInfo.Extension.ToLower() != ".log")
                                continue;

                            // Strips "<title>_" and the extension, so "App_yyyy-MM-dd.log" leaves
                            // "yyyy-MM-dd". A file with another title keeps its prefix, fails to
                            // parse below and is skipped.
                            string fileName = fileInfo.Name.Replace(LogTitle + "_", "").Replace(fileInfo.Extension, "");
                            if (fileName.Length < 10)
                                continue;

                            try
                            {
                                // Whole days are compared: with BacupDay 30, a file dated 31 days
                                // before today is deleted, while one dated 30 days ago is kept.
                                if ((DateTime.Now.Date - Convert.ToDateTime(fileName.Substring(0, 10))).TotalDays > BacupDay)
                                {
                                    System.IO.File.Delete(fi);
                                }
                            }
                            catch (Exception eEx)
                            {
                                // A parse or delete failure on one file is printed, and the loop
                                // moves on to the next file.
                                Console.WriteLine(eEx.StackTrace);
                            }

                            fileInfo = null;
                        }
                    }
                    else
                    {
                        // HOUR mode looks only at subfolders and ignores any loose files in
                        // LogFolder.
                        files = System.IO.Directory.GetDirectories(LogFolder);
                        foreach (string fi in files)
                        {
                            System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo(fi);

                            if (dirInfo.Name.Length < 10)
                                continue;

                            try
                            {
                                // The whole folder name must parse as a date; if it is old enough,
                                // the day folder is deleted with all of its hourly files.
                                if ((DateTime.Now.Date - Convert.ToDateTime(dirInfo.Name)).TotalDays > BacupDay)
                                {
                                    System.IO.Directory.Delete(fi, true);
                                }
                            }
                            catch (Exception eEx)
                            {
                                Console.WriteLine(eEx.StackTrace);
                            }
                            dirInfo = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

            /// <summary>
            /// Writes the end line before closing, so the file shows where the logger stopped.
            /// </summary>
            public void Close()
            {
                try
                {
                    if (mLogger != null)
                    {
                        Write(eLevel.INFO, String.Format("End {0} Logger", LogTitle));
                        mLogger.Close();
                    }
                }
                catch (Exception eEx)
                {
                    Console.WriteLine(eEx.StackTrace);
                }
            }

            /// <summary>
            /// Calls to this method are compiled out unless the calling code is built with the
            /// DEBUG symbol.
            /// </summary>
            [Conditional("DEBUG")]
            public void DEBUG(string pLog)
            {
                lock (this.thisLock)
                {
                    Write(eLevel.DEBUG, pLog);
                }
            }

            public void INFO(string pLog)
            {
                lock (this.thisLock)
                {
                    Write(eLevel.INFO, pLog);
                }
            }

            public void WARN(string pLog)
            {
                lock (this.thisLock)
                {
                    Write(eLevel.WARN, pLog);
                }
            }

            public void ERROR(string pLog)
            {
                lock (this.thisLock)
                {
                    Write(eLevel.ERROR, pLog);
                }
            }

            private void Write(eLevel pLevel, string pLog)
            {
                try
                {
                    // Compares calendar days. On the first write of a new day, old logs are
                    // pruned. In DAY mode the next day's file is opened here. In HOUR mode the
                    // hour check below opens the file, since it compares the date too.
                    if (DateTime.Now.Date.ToString("yyyyMMdd") != mLogCreateDate.ToString("yyyyMMdd"))
                    {
                        DeleteOldLogFile();

                        if (LogMode == eLogMode.DAY)
                        {
                            CreateToDayLogger();
                        }
                    }

                    if (LogMode == eLogMode.HOUR)
                    {
                        // Date and hour are compared, so the same hour a day later opens a new file
                        // too. A change from 09 to 10 opens "<title>_yyyy-MM-dd 10.log" inside
                        // that day's folder.
                        if (DateTime.Now.ToString("yyyyMMddHH") != mLogCreateDate.ToString("yyyyMMddHH"))
                        {
                            CreateToDayLogger();
                        }
                    }

                    // Produces lines such as "yyyy-MM-dd HH:mm:ss.fff INFO text".
                    string msg = string.Format("{0} {1} {2}", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), pLevel.ToString(), pLog);
                    mLogger.WriteLine(msg);
                    // Flushes after every line so that the file is up to date even if Close is
                    // never called.
                    mLogger.Flush();
                    System.Console.WriteLine(msg);
                }
                catch (Exception eEx)
                {
                    // Failures are printed rather than rethrown, so callers of INFO, WARN and
                    // ERROR never see an exception from logging.
                    Console.WriteLine(eEx.StackTrace);
                }
            }
        }

        public Loggers() { }

        public static void AddLogger(string pLogFolder, string pLogTitle, int pBackupDay, eLogMode pLogMode)
        {
            if (mHsLoggers == null)
            {
                mHsLoggers = new Hashtable();
            }

            // Titles must be unique. The check runs before the Logger is built, so a duplicate
            // title opens no file and leaves the existing logger in place.
            if (mHsLoggers.Contains(pLogTitle))
            {
                throw new ArgumentException(String.Format("{0} logger is exist", pLogTitle));
            }

            mHsLoggers.Add(pLogTitle, new Logger(pLogFolder, pLogTitle, pBackupDay, pLogMode));
        }

        /// <summary>
        /// Returns the first value the Hashtable enumerates. With several loggers, which one comes
        /// first is not defined by insertion order. Before any AddLogger, the failure is caught and
        /// null is returned.
        /// </summary>
        public static Logger GetLogger()
        {
            try
            {
                foreach (Logger Logger in mHsLoggers.Values)
                {
                    return Logger;
                }
            }
            catch (Exception eEx)
            {
                Console.WriteLine(eEx.StackTrace);
            }
            return null;
        }

        /// <summary>
        /// Returns null for an unknown title, and also before any logger has been added.
        /// </summary>
        public static Logger GetLogger(string pLogTitle)
        {
            try
            {
                if (mHsLoggers.Contains(pLogTitle))
                {
                    return (Logger)mHsLoggers[pLogTitle];
                }
            }
            catch (Exception eEx)
            {
                Console.WriteLine(eEx.StackTrace);
            }
            return null;
        }

        public static Logger[] GetLoggers()
        {
            try
            {
                // The returned array is a snapshot, so changing it does not change the table.
                Logger[] Loggers = new Logger[mHsLoggers.Count];
                mHsLoggers.Values.CopyTo(Loggers, 0);
                return Loggers;
            }
            catch (Exception eEx)
            {
                Console.WriteLine(eEx.StackTrace);
            }
            // Reached when the table is still null, in which case an empty array is returned.
            return new Logger[mHsLoggers == null ? 0 : mHsLoggers.Count];
        }
    }//class
}//namespace
