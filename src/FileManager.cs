/*
 * Wraps operations on a single file path in retry loops that tolerate another process briefly
 * holding the file. Each operation retries only when IsFileLocked classifies an IOException as a
 * lock, sleeping a fixed interval between tries. The reading methods throw once the retries run
 * out, while Delete, CopyTo, Create, SetText and AppendText return false instead. Delete, Create,
 * SetText and AppendText replace the cached FileInfo after succeeding, so later Exists checks on
 * the same instance see the new state.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace EPLauncher
{
    public class FileManager
    {
        /// <summary>
        /// FileInfo caches file state such as Exists when it is first read, so methods that create,
        /// delete or write the file build a new instance from _fileFullPath.
        /// </summary>
        private FileInfo _fileInfo;
        /// <summary>
        /// Kept apart from the FileInfo so a fresh one can be built; ReadAllTextLockedFile also
        /// opens this path directly.
        /// </summary>
        private string _fileFullPath;
        /// <summary>
        /// Counts retries after the first failed attempt, so a value of 20 allows up to 21 attempts
        /// in all.
        /// </summary>
        private readonly int _numberOfTries;
        private readonly int _timeIntervalBetweenTriesMs;

        public FileManager(FileInfo fileInfo, int numberOfTries, int timeIntervalBetweenTriesMs)
        {
            _fileInfo = fileInfo;
            _fileFullPath = fileInfo.FullName;
            _numberOfTries = numberOfTries;
            _timeIntervalBetweenTriesMs = timeIntervalBetweenTriesMs;
        }

        public FileManager(string fileFullPath, int numberOfTries, int timeIntervalBetweenTriesMs)
        {
            _fileInfo = new FileInfo(fileFullPath);
            _fileFullPath = fileFullPath;
            _numberOfTries = numberOfTries;
            _timeIntervalBetweenTriesMs = timeIntervalBetweenTriesMs;
        }

        /// <summary>
        /// With the defaults of 20 retries 200 ms apart, the retries end after about 4 seconds of
        /// waiting (20 × 200 ms).
        /// </summary>
        public FileManager(string fileFullPath)
        {
            _fileInfo = new FileInfo(fileFullPath);
            _fileFullPath = fileFullPath;
            _numberOfTries = 20;
            _timeIntervalBetweenTriesMs = 200;
        }

        /// <summary>
        /// Only opening is retried. The returned reader stays open and belongs to the caller, who
        /// must dispose it.
        /// </summary>
        public StreamReader OpenText()
        {
            var tries = 0;
            while (true)
            {
                try
                {
                    return _fileInfo.OpenText();
                }
                catch (IOException exception)
                {
                    // Errors that are not locks propagate unchanged. The first lock failure sets
                    // tries to 1; with 20 retries, the 21st failure sets tries to 21, which is
                    // greater than 20, and the original exception is thrown wrapped.
                    if (!IsFileLocked(exception)) throw;
                    if (++tries > _numberOfTries)
                        throw new Exception("The file is locked too long: " + exception.Message, exception);
                    Thread.Sleep(_timeIntervalBetweenTriesMs);
                }
            }
        }

        /// <summary>
        /// Same retry pattern as OpenText, but it returns a raw read stream that the caller must
        /// dispose.
        /// </summary>
        public FileStream OpenRead()
        {
            var tries = 0;
            while (true)
            {
                try
                {
                    return _fileInfo.OpenRead();
                }
                catch (IOException exception)
                {
                    if (!IsFileLocked(exception)) throw;
                    if (++tries > _numberOfTries)
                        throw new Exception("The file is locked too long: " + exception.Message, exception);
                    Thread.Sleep(_timeIntervalBetweenTriesMs);
                }
            }
        }

        /// <summary>
        /// Opening and reading share one try block, so a lock error raised during ReadToEnd also
        /// restarts the whole read from the beginning.
        /// </summary>
        public string ReadAllText()
        {
            var tries = 0;
            while (true)
            {
                try
                {
                    using (StreamReader r = _fileInfo.OpenText())
                    {
                        string s = r.ReadToEnd();
                        r.Close();
                        return s;
                    }
                }
                catch (IOException exception)
                {
                    if (!IsFileLocked(exception)) throw;
                    if (++tries > _numberOfTries)
                        throw new Exception("The file is locked too long: " + exception.Message, exception);
                    Thread.Sleep(_timeIntervalBetweenTriesMs);
                }
            }
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite so the file can be read while another process keeps it
        /// open for writing, which the read-only sharing of OpenText would refuse. It decodes with
        /// Encoding.Default rather than the UTF-8 that OpenText uses.
        /// </summary>
        public string ReadAllTextLockedFile()
        {
            int tries = 0;
            while (true)
            {
                try
                {
                    using (FileStream fs = new FileStream(_fileFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (StreamReader r = new StreamReader(fs, Encoding.Default))
                    {
                        string s = r.ReadToEnd();
                        r.Close();
                        return s;
                    }
                }
                catch (IOException exception)
                {
                    if (!IsFileLocked(exception)) throw;
                    if (++tries > _numberOfTries)
                        throw new Exception("The file is locked too long: " + exception.Message, exception);
                    Thread.Sleep(_timeIntervalBetweenTriesMs);
                }
            }
        }

        /// <summary>
        /// Returns true when the cached Exists says the file is already absent. An IOException that
        /// is not a lock returns false at once, but exceptions outside IOException, such as access
        /// denied, still propagate.
        /// </summary>
        public bool Delete()
        {
            int tries = 0;
            while (true)
            {
                try
                {
                    if (!_fileInfo.Exists) return true;
                    _fileInfo.Delete();
                    // A fresh FileInfo makes Exists read false on later calls to this instance.
                    _fileInfo = new FileInfo(_fileFullPath);
                    return true;
                }
                catch (IOException exception)
                {
                    if (!IsFileLocked(exception)) return false;
                    if (++tries > _numberOfTries) return false;
                    Thread.Sleep(_timeIntervalBetweenTriesMs);
                }
            }
        }

        public bool CopyTo(string destFileName, bool overwrite, bool copyAttributesIfFileExists)
        {
            int tries = 0;
            while (true)
            {
                try
                {
                    // Only works when then extension of file name isn't changed (because new file doesn't exist and it can't copy file attributes)
                    var fileAttributesHaveToBeCopied = false;
                    var creationTimeUtc = DateTime.UtcNow;
                    var lastAccessTimeUtc = DateTime.UtcNow;
                    var lastWriteTimeUtc = DateTime.UtcNow;
                    // The destination's timestamps are captured before the copy overwrites them,
                    // and only when both flags are set and the destination exists. The UtcNow
                    // defaults are never written, because the restore step checks the same flag.
                    if (copyAttributesIfFileExists & overwrite && File.Exists(destFileName))
                    {
                        creationTimeUtc = File.GetCreationTimeUtc(destFileName);
                        lastAccessTimeUtc = File.GetLastAccessTimeUtc(destFileName);
                        lastWriteTimeUtc = File.GetLastWriteTimeUtc(destFileName);
                        fileAttributesHaveToBeCopied = true;
                    }

                    _fileInfo.CopyTo(destFileName, overwrite);
                    // Restoring the timestamps makes the replaced file keep the old file's
                    // creation, access and write times instead of the ones the copy gives it.
                    if (copyAttributesIfFileExists & overwrite & fileAttributesHaveToBeCopied)
                    {
                        File.SetCreationTimeUtc(destFileName, creationTimeUtc);
                        File.SetLastAccessTimeUtc(destFileName, lastAccessTimeUtc);
                        File.SetLastWriteTimeUtc(destFileName, lastWriteTimeUtc);
                    }
                    return true;
                }
                catch (IOException exception)
                {
                    // The whole body sits inside the try, so each retry reads the destination
                    // timestamps again before copying.
                    if (!IsFileLocked(exception)) return false;
                    if (++tries > _numberOfTries) return false;
                    Thread.Sleep(_timeIntervalBetweenTriesMs);
                }
            }
        }

        /// <summary>
        /// An existing file is left untouched and counts as success.
        /// </summary>
        public bool Create()
        {
            int tries = 0;
            while (true)
            {
                try
                {
                    if (_fileInfo.Exists) return true;
                    // Disposing the returned stream at once releases the handle, so the new empty
                    // file is not held open.
                    _fileInfo.Create().Dispose();
                    _fileInfo = new FileInfo(_fileFullPath);
                    return true;
                }
                catch (IOException exception)
                {
                    if (!IsFileLocked(exception)) return false;
                    if (++tries > _numberOfTries) return false;
                    Thread.Sleep(_timeIntervalBetweenTriesMs);
                }
            }
        }

        /// <summary>
        /// Replaces the file's content. It truncates an existing file or creates a new one, then
        /// writes through a StreamWriter using its default UTF-8 encoding. Disposing the writer
        /// flushes the text and closes the stream.
        /// </summary>
        public bool SetText(string text)
        {
            var tries = 0;
            while (true)
            {
                try
                {
                    // The mode is chosen from the cached Exists, which the refresh after each
                    // successful write keeps current for this instance.
                    using (FileStream fs = new FileStream(_fileInfo.FullName, _fileInfo.Exists ? FileMode.Truncate : FileMode.Create))
                    {
                        using (TextWriter w = new StreamWriter(fs))
                        {
                            w.Write(text);
                        }
                    }
                    _fileInfo = new FileInfo(_fileFullPath);
                    return true;
                }
                catch (IOException exception)
                {
                    if (!IsFileLocked(exception)) return false;
                    if (++tries > _numberOfTries) return false;
                    Thread.Sleep(_timeIntervalBetweenTriesMs);
                }
            }
        }

        /// <summary>
        /// Works like SetText, but Append mode adds the text after the existing content; a missing
        /// file is created.
        /// </summary>
        public bool AppendText(string text)
        {
            var tries = 0;
            while (true)
            {
                try
                {
                    using (FileStream fs = new FileStream(_fileInfo.FullName, _fileInfo.Exists ? FileMode.Append : FileMode.Create))
                    {
                        using (TextWriter w = new StreamWriter(fs))
                        {
                            w.Write(text);
                        }
                    }
                    _fileInfo = new FileInfo(_fileFullPath);
                    return true;
                }
                catch (IOException exception)
                {
                    if (!IsFileLocked(exception)) return false;
                    if (++tries > _numberOfTries) return false;
                    Thread.Sleep(_timeIntervalBetweenTriesMs);
                }
            }
        }

        private static bool IsFileLocked(IOException exception)
        {
            // (1 << 16) - 1 is 0xFFFF, which masks the HRESULT down to its 16-bit code field. For
            // an HRESULT built from a Win32 error, that field holds the error's code.
            var errorCode = Marshal.GetHRForException(exception) & ((1 << 16) - 1);
            // Only 32 and 33 count as a lock, so any other IO error ends the retry loop at once.
            return errorCode == 32 || errorCode == 33;
        }
    }
}
