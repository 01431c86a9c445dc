/*
 * Tests Loggers' registry of named loggers and the files each logger writes. Day mode writes
 * Title_yyyy-MM-dd.log in the folder. Hour mode writes Title_yyyy-MM-dd HH.log in a subfolder for
 * each day. AddLogger deletes files or day folders older than the backup day count. Each test
 * instance has a fresh title and temp folder, which keeps tests apart on the shared static table,
 * and Dispose deletes the folder with everything in it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using WELVOBEX;
using Xunit;

namespace Tests
{
    // Loggers keeps one static table: each test has its own title and folder.
    public class LoggersTests : IDisposable
    {
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "logs-" + Guid.NewGuid().ToString("N"));
        private readonly string mTitle = "T" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        private string DayFile(int nDaysAgo)
        {
            return Path.Combine(mFolder, mTitle + "_" + DateTime.Now.AddDays(-nDaysAgo).ToString("yyyy-MM-dd") + ".log");
        }

        private static string[] ReadLines(string pPath)
        {
            // FileShare.ReadWrite lets the test read a file that the logger still holds open for
            // writing.
            using (StreamReader reader = new StreamReader(new FileStream(pPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // RemoveEmptyEntries drops the empty piece after the final newline.
                return reader.ReadToEnd().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        [Fact]
        public void AddLogger_DayModeOpensTodaysFileWithStartLine()
        {
            Loggers.AddLogger(mFolder, mTitle, 30, Loggers.eLogMode.DAY);

            // Single proves that the new file holds only the start line.
            Assert.EndsWith(" INFO Start " + mTitle + " Logger", ReadLines(DayFile(0)).Single());
        }

        [Fact]
        public void AddLogger_SameTitleThrowsAndKeepsFirst()
        {
            Loggers.AddLogger(mFolder, mTitle, 30, Loggers.eLogMode.DAY);
            Loggers.Logger first = Loggers.GetLogger(mTitle);

            // The folder and mode differ but the title is the same, so AddLogger still rejects it.
            Assert.Throws<ArgumentException>(() => Loggers.AddLogger(mFolder + "2", mTitle, 30, Loggers.eLogMode.HOUR));
            Assert.Same(first, Loggers.GetLogger(mTitle));
        }

        [Fact]
        public void Write_EachLevelWritesATimestampedLine()
        {
            Loggers.AddLogger(mFolder, mTitle, 30, Loggers.eLogMode.DAY);
            Loggers.Logger logger = Loggers.GetLogger(mTitle);

            logger.INFO("one");
            logger.WARN("two");
            logger.ERROR("three");
            logger.DEBUG("four");

            string[] lines = ReadLines(DayFile(0));
            // Five lines are the start line plus one line for each of the four levels.
            Assert.Equal(5, lines.Length);
            // Each line is a date, a 24-hour time with milliseconds, the level, then the message.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} INFO one$", lines[1]);
            Assert.EndsWith(" WARN two", lines[2]);
            Assert.EndsWith(" ERROR three", lines[3]);
            Assert.EndsWith(" DEBUG four", lines[4]);
        }

        [Fact]
        public void AddLogger_HourModeWritesInTodaysFolder()
        {
            // The time is taken before AddLogger so that the expected folder and hour match the
            // ones the logger used when it opened the file.
            DateTime now = DateTime.Now;
            Loggers.AddLogger(mFolder, mTitle, 30, Loggers.eLogMode.HOUR);

            string path = Path.Combine(mFolder, now.ToString("yyyy-MM-dd"), mTitle + "_" + now.ToString("yyyy-MM-dd HH") + ".log");
            Assert.EndsWith(" INFO Start " + mTitle + " Logger", ReadLines(path).Single());
        }

        [Fact]
        public void AddLogger_DayModeDeletesFilesOlderThanBackupDays()
        {
            Directory.CreateDirectory(mFolder);
            // A file 30 days old is kept and one 31 days old is deleted, so files survive up to
            // exactly the backup day count.
            File.WriteAllText(DayFile(30), "");
            File.WriteAllText(DayFile(31), "");

            Loggers.AddLogger(mFolder, mTitle, 30, Loggers.eLogMode.DAY);

            Assert.True(File.Exists(DayFile(30)));
            Assert.False(File.Exists(DayFile(31)));
        }

        [Fact]
        public void AddLogger_HourModeDeletesOldDayFolders()
        {
            // With 2 backup days, the 3-day-old folder is deleted together with its file, and the
            // 2-day-old folder stays.
            string oldDay = Path.Combine(mFolder, DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd"));
            string keptDay = Path.Combine(mFolder, DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd"));
            Directory.CreateDirectory(oldDay);
            Directory.CreateDirectory(keptDay);
            File.WriteAllText(Path.Combine(oldDay, "x.log"), "");

            Loggers.AddLogger(mFolder, mTitle, 2, Loggers.eLogMode.HOUR);

            Assert.False(Directory.Exists(oldDay));
            Assert.True(Directory.Exists(keptDay));
        }

        [Fact]
        public void AddLogger_ZeroBackupDaysKeepsEverything()
        {
            Directory.CreateDirectory(mFolder);
            File.WriteAllText(DayFile(400), "");

            // Zero turns pruning off, so even a 400-day-old file survives.
            Loggers.AddLogger(mFolder, mTitle, 0, Loggers.eLogMode.DAY);

            Assert.True(File.Exists(DayFile(400)));
        }

        [Fact]
        public void GetLogger_FindsRegisteredLoggers()
        {
            // Before any AddLogger there is no table
            typeof(Loggers).GetField("mHsLoggers", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Assert.Empty(Loggers.GetLoggers());

            Loggers.AddLogger(mFolder, mTitle, 30, Loggers.eLogMode.DAY);
            Loggers.Logger logger = Loggers.GetLogger(mTitle);

            Assert.Equal(mTitle, logger.LogTitle);
            // GetLogger with no title returns a logger once any logger is registered.
            Assert.NotNull(Loggers.GetLogger());
            Assert.Contains(logger, Loggers.GetLoggers());
            // An unknown title gives null rather than an exception.
            Assert.Null(Loggers.GetLogger("unknown-" + mTitle));
        }

        [Fact]
        public void Close_WritesEndLineAndClosesFile()
        {
            Loggers.AddLogger(mFolder, mTitle, 30, Loggers.eLogMode.DAY);

            // Close writes the end line before it releases the file.
            Loggers.GetLogger(mTitle).Close();

            Assert.EndsWith(" INFO End " + mTitle + " Logger", ReadLines(DayFile(0)).Last());
            // Opens only when no writer holds the file
            new FileStream(DayFile(0), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }
    }
}
