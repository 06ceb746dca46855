/*
 * Tests the log writer against a temporary file for each test: the constructor points the shared
 * Log.LogPath at it, and Dispose deletes it and restores the old path, since xUnit builds a new
 * instance for each test.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Node_Manager.Tests
{
    [Collection("Log")] // Log.LogPath is shared: not beside the other tests that set it
    public class LogTests : IDisposable
    {
        private readonly string oldLog = Log.LogPath;

        public LogTests()
        {
            Log.LogPath = Path.GetTempFileName();
        }

        public void Dispose()
        {
            File.Delete(Log.LogPath);
            Log.LogPath = oldLog;
        }

        [Fact]
        public void LineHasDateLevelAndMessage()
        {
            Log.Info("Application started");

            Assert.Matches(@"^\d{2}-\d{2}-\d{4} \d{2}:\d{2}:\d{2},\d{3} INFO - Application started$", File.ReadAllLines(Log.LogPath).Single());
        }

        [Fact]
        public void ErrorFromExceptionAddsStackTrace()
        {
            try
            {
                throw new InvalidOperationException("broken");
            }
            catch (Exception e)
            {
                Log.Error(e);
                string text = File.ReadAllText(Log.LogPath);
                // The exception message follows the level, and the stack trace starts on the next
                // line.
                Assert.Contains(" ERROR - broken" + Environment.NewLine + e.StackTrace, text);
            }
        }

        [Fact]
        public void FileKeepsOnlyLast150Lines()
        {
            for (int i = 0; i < 200; i++)
                Log.Warning("line " + i);

            string[] lines = File.ReadAllLines(Log.LogPath);
            Assert.Equal(150, lines.Length);
            Assert.EndsWith("WARNING - line 50", lines.First());
            Assert.EndsWith("WARNING - line 199", lines.Last());
        }
    }
}
