/*
 * Exercises FileManager against files held open by a second handle with FileShare.None, so every
 * FileManager read or write has to wait for that handle to close or give up. Each test gets a
 * fresh temp folder: xUnit builds a new class instance per test, the field initializer creates the
 * folder and Dispose deletes it. One test releases the lock after about 500 ms and expects every
 * operation to block until then and then succeed. Another holds the lock throughout, with small
 * extra constructor arguments, and expects writes to answer false and reads to throw.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace EPLauncher.Tests
{
    public class FileManagerTests : IDisposable
    {
        /// <summary>
        /// The Guid in "N" format is 32 hex digits with no hyphens, so parallel or repeated runs
        /// never share a folder.
        /// </summary>
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "filemanager-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// The recursive delete also removes copy.txt and any other file a test left behind.
        /// </summary>
        public void Dispose() => Directory.Delete(_folder, true);

        private string NewFile(string name, string text)
        {
            var path = Path.Combine(_folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// FileMode.Open needs the file to exist, and FileShare.None makes any other open of it
        /// fail until this stream is disposed.
        /// </summary>
        private static FileStream Lock(string path) => new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

        /// <summary>
        /// The reader is disposed so its handle is gone before the next loop pass calls Lock, which
        /// would fail while any other handle is open.
        /// </summary>
        private static string ReadToEnd(TextReader reader)
        {
            using (reader)
                return reader.ReadToEnd();
        }

        [Fact]
        public void ReadsAndWritesWaitOutALockAndSucceedOnceItIsReleased()
        {
            var path = NewFile("locked.txt", "text");
            var file = new FileManager(path);
            var copy = Path.Combine(_folder, "copy.txt");
            // Reads return a string and writes return a bool, both boxed as object.
            // SetText("text") and AppendText("") leave the content at "text", so later reads still
            // match.
            var operations = new Func<object>[]
            {
                () => ReadToEnd(file.OpenText()),
                () => ReadToEnd(new StreamReader(file.OpenRead())),
                () => file.ReadAllText(),
                () => file.ReadAllTextLockedFile(),
                () => file.CopyTo(copy, true, false),
                () => file.SetText("text"),
                () => file.AppendText("")
            };
            foreach (var operation in operations)
            {
                var handle = Lock(path);
                var waited = Stopwatch.StartNew();
                // A thread-pool continuation drops the lock after 500 ms while the operation below
                // blocks this thread.
                Task.Delay(500).ContinueWith(t => handle.Dispose());
                var result = operation();
                // 400 rather than 500 allows 100 ms of timer slack while still proving the call
                // waited.
                Assert.True(waited.ElapsedMilliseconds >= 400);
                // A string result must be the file's text; anything else must be a bool true.
                Assert.True(result is string text ? text == "text" : (bool)result);
            }
            Assert.Equal("text", File.ReadAllText(copy));
            // Delete succeeds only because every handle opened in the loop has been released.
            Assert.True(file.Delete());
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void OnlyALockThatOutlastsTheTriesFailsWritesAndThrowsOnReads()
        {
            var path = Path.Combine(_folder, "locked.txt");
            var file = new FileManager(path, 2, 10);
            Assert.True(file.Create());
            // If Create left the file open, this write would fail the same way a lock does.
            Assert.True(file.SetText("text"), "Create leaves no lock of its own");
            using (Lock(path))
            {
                Assert.False(file.CopyTo(Path.Combine(_folder, "copy.txt"), true, false));
                Assert.False(file.SetText("new"));
                Assert.False(file.AppendText("new"));
                // Assert.Throws matches the exact type, so these reads must throw a plain
                // Exception, not a subclass.
                foreach (var read in new Action[] { () => file.OpenText(), () => file.OpenRead(), () => file.ReadAllText(), () => file.ReadAllTextLockedFile() })
                    Assert.StartsWith("The file is locked too long", Assert.Throws<Exception>(read).Message);
            }
        }

        [Fact]
        public void WritesToAFileThatWasAbsentKeepWhatEarlierCallsWrote()
        {
            var file = new FileManager(Path.Combine(_folder, "new.txt"));
            Assert.True(file.SetText("a"));
            Assert.True(file.AppendText("b"));
            Assert.True(file.AppendText("c"));
            // "abc" shows SetText created the missing file and each AppendText added to it rather
            // than replacing it.
            Assert.Equal("abc", file.ReadAllText());
        }

        [Fact]
        public void CopyToKeepsTheDestinationsTimesWhenAsked()
        {
            var destination = NewFile("destination.txt", "old");
            var time = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(destination, time);
            File.SetLastAccessTimeUtc(destination, time);
            // The final true asks CopyTo to keep the destination's times; the asserts below expect
            // the old times with the new content.
            Assert.True(new FileManager(NewFile("source.txt", "new")).CopyTo(destination, true, true));
            Assert.Equal(time, File.GetLastWriteTimeUtc(destination));
            Assert.Equal(time, File.GetLastAccessTimeUtc(destination));
            Assert.Equal("new", File.ReadAllText(destination));
        }
    }
}
