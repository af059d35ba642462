/*
 * Writes a text trace log to a logs folder under MyDocuments, one file per construction, with a
 * header line of app and device details. Write formats a semicolon-separated line and hands it to
 * a ThreadedLogger, which appends it on a background thread. If setup fails, logging stays off and
 * Write does nothing. Stop ends logging and waits for the background thread to finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xamarin.Essentials;
using _123Helpers;
namespace _velreRia.Helpers
{
    public class FileLogger : ILogger
    {
        readonly string _logDir;
        string _logFile;
        bool _logging;
        readonly string _appVersion;
        /// <summary>
        /// Created only when setup succeeds; Write reaches it only while _logging is true.
        /// </summary>
        readonly ThreadedLogger _fileLogger;

        public FileLogger(string appVersion)
        {
            _logDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "logs");
            _appVersion = appVersion;
            // This first call is outside the try, so an error in the cleanup propagates from the
            // constructor.
            CheckRemoveOld();
            try
            {
                CheckRemoveOld();
                if (!Directory.Exists(_logDir))
                {
                    Directory.CreateDirectory(_logDir);
                }
                // The name carries the creation time to the second, so two loggers made in the
                // same second share a file; the existing file is deleted below.
                string fileName = $"123Trace_{System.DateTime.Now:yyyy-MM-dd HH:mm:ss}.txt";
                _logFile = Path.Combine(_logDir, fileName);
                if (File.Exists(_logFile))
                {
                    File.Delete(_logFile);
                }
                // InitFile writes the header line synchronously, before the background writer
                // exists.
                InitFile();
                System.Console.WriteLine($"{_logDir}={System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments)}");
                _fileLogger = new ThreadedLogger();
                // Set last, so any exception above leaves logging disabled.
                _logging = true;
            }
            catch (Exception)
            {
                //Assume something is wrong with the file.
            }
        }

        public void Write(LogLevelEnum level, string tag, string message)
        {
            if (!_logging)
                return;

            StringBuilder sb = new StringBuilder();
            // A line reads as time with milliseconds, level, tag and message, each followed by a
            // semicolon.
            sb.Append(System.DateTime.Now.ToString("HH:mm:ss:fff") + ";");
            sb.Append(level.ToString() + ";");
            sb.Append(tag + ";");
            sb.Append(message + ";");

            _fileLogger.LogMessage(_logFile, $"{sb}{Environment.NewLine}");
        }

        IEnumerable<string> Files()
        {
            if (!Directory.Exists(_logDir))
                return new List<string>();

            // Files are ordered newest-first by last write time and include every file in the
            // folder, not only ones this instance wrote.
            var files = new DirectoryInfo(_logDir).GetFiles().OrderByDescending(f => f.LastWriteTime).ToArray();
            var result = new List<string>();
            foreach (var file in files)
                result.Add(file.FullName);
            return result;
        }

        public List<string> Latest()
        {
            // Returns at most the two most recently written files, or an empty list if the folder
            // is missing.
            return Files().Take(2).ToList();
        }

        void InitFile()
        {
            try
            {
                var fileModeConstant = File.Exists(_logFile) ? System.IO.FileMode.Append : System.IO.FileMode.Create;
                using (var fileStream = new FileStream(_logFile, fileModeConstant))
                using (var streamWriter = new StreamWriter(fileStream))
                {
                    streamWriter.WriteLine($"123Tune+ version {_appVersion} Trace log, device: {DeviceInfo.Idiom} {DeviceInfo.Manufacturer} {DeviceInfo.Model} {DeviceInfo.VersionString}");
                }
            }
            catch (Exception)
            {
                //Assume something is wrong with the file.
            }
        }

        public void Stop()
        {
            _logFile = string.Empty;
            _logging = false;

            // Dispose blocks until the background thread finishes the messages already queued.
            _fileLogger?.Dispose();
        }

        private void CheckRemoveOld()
        {

            if (!Directory.Exists(_logDir))
                return;

            var files = Directory.GetFiles(_logDir);
            foreach (var file in files)
            {
                // Files last written more than three days ago are deleted; a failed delete is
                // skipped.
                if (File.GetLastWriteTime(file) < System.DateTime.Now.AddDays(-3))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                        //Consume delete error
                    }
                }
            }
        }
    }
}
