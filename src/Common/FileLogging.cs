using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MUC.Common {
    public class FileLogging {
        public static readonly FileLogging Log = new FileLogging();

        /// <summary>
        /// Extention for log file
        /// </summary>
        private const string FileLogName = ".Belverex.Dialer.txt";

        public TraceLevel TraceLevel { get; set; }

        private BlockingCollection<Tuple<TraceLevel, string, string>> _fileLoggingQueue;
        private Task _fileLoggingTask;

        private DateTime _startupDateTime = DateTime.Now;
        private string _loggingPath = string.Empty;

        static long _lineCount = 0;
        private readonly Int32 _processId = Process.GetCurrentProcess().Id;

        private FileLogging() {
            TraceLevel = TraceLevel.Verbose;
        }

        internal void ToTrace(TraceLevel infoLevel, string message) {
            if (TraceLevel == TraceLevel.Off) {
                return;
            }

#if DEBUG
            if (TraceLevel == TraceLevel.Verbose) {
                System.Diagnostics.Debug.WriteLine(message);
            }
#endif
        }

        /// <summary>
        /// Start the background file logging
        /// </summary>
        public void Start() {
            if (_fileLoggingTask == null) {
                ToTrace(TraceLevel.Warning, "Start FileLogging");
                _loggingPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), @"Belverex\MUC\Logging");
                _startupDateTime = DateTime.MinValue;

                _fileLoggingQueue = new BlockingCollection<Tuple<TraceLevel, string, string>>();
                _fileLoggingTask = new Task(new Action(ProcessFileLoggingQueue), TaskCreationOptions.LongRunning);
                _fileLoggingTask.Start();
            }
        }

        public void Stop() {
            if (_fileLoggingTask != null) {
                ToTrace(TraceLevel.Warning, "Stop FileLogging");
                _fileLoggingQueue.CompleteAdding();

                if (_fileLoggingTask != null) {
                    _fileLoggingTask.Wait(TimeSpan.FromMinutes(5));
                }
            }
        }

        public void ProgramTraceLog(TraceLevel infoLevel, string source, string message) {
            if (!_fileLoggingQueue.IsAddingCompleted) {
                try {
                    Program_TraceLog(infoLevel, source, message);
                } catch (InvalidOperationException) {
                    // Stop completed the queue after the check
                }
            }
        }

        /// <summary>
        /// Queue a line for the logfile
        /// </summary>
        private void Program_TraceLog(TraceLevel infoLevel, string source, string message) {
            _fileLoggingQueue.Add(new Tuple<TraceLevel, string, string>(infoLevel, source, message));
        }

        private void ProcessFileLoggingQueue() {
            RollTraceLog();
            foreach (Tuple<TraceLevel, string, string> item in _fileLoggingQueue.GetConsumingEnumerable()) {
                // Write
                WriteTraceLog(item.Item1, item.Item2, item.Item3);

                // Roll file logging
                RollTraceLog();
            }
        }

        private void RollTraceLog() {
            if ((DateTime.Now - _startupDateTime).TotalHours < 1) {
                return;
            }

            if (!Directory.Exists(_loggingPath)) {
                return;
            }

            try {
                _startupDateTime = DateTime.Now;
                DateTime logFileToKeep = _startupDateTime.Date - TimeSpan.FromDays(2 * 7);

                IEnumerable<string> filesToDelete = from filterFile in Directory.EnumerateFiles(_loggingPath, $"*{FileLogName}")
                                                    select new { filterFile, fileDatePart = Path.GetFileName(filterFile).Substring(0, 10) } into c
                                                    where Regex.IsMatch(c.fileDatePart, @"^\d{4}-\d{2}-\d{2}", RegexOptions.Singleline)
                                                    select c.filterFile;

                var filterFilesToDelete = from file in filesToDelete
                                          select new { file, fileDatePart = Path.GetFileName(file).Substring(0, 10) } into c
                                          select new { c, fileDate = DateTime.ParseExact(c.fileDatePart, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) } into c
                                          where c.fileDate < logFileToKeep
                                          select new { fileName = c.c.file, fileDate = c.fileDate };

                int deleteFileCount = 0;
                foreach (var logFile in filterFilesToDelete) {
                    try {
                        // Delete file
                        File.Delete(logFile.fileName);
                        deleteFileCount++;
                    } 
#if DEBUG
                    catch (Exception ex) {
                        Debug.WriteLine(ex.Message);
#else
                    catch {
#endif
                    }
                }

                if (deleteFileCount > 0) {
                    ToTrace(TraceLevel.Info, "Roll TraceLog - Delete " + deleteFileCount + " files");
                }
            } catch (Exception ex) {
                ToTrace(TraceLevel.Error, $"RollTraceLog - Type:{ex.GetType()}, Exception:" + ex.Message);
            }
        }

        /// <summary>
        /// Writes a line to the logfile
        /// </summary>
        private void WriteTraceLog(TraceLevel infoLevel, string source, string message) {
            try {
                if (!Directory.Exists(_loggingPath)) {
                    Directory.CreateDirectory(_loggingPath);
                }

                string logging = Path.Combine(_loggingPath, $"{DateTime.Now.ToString("yyyy-MM-dd")}{FileLogName}");
                File.AppendAllText(logging, $"{BaseMessage()}{infoLevel}\t{source}\t{message}{Environment.NewLine}");
            } catch (Exception ex) {
                ToTrace(TraceLevel.Error, $"WriteTraceLog - Type:{ex.GetType()}, Exception:" + ex.Message);
            }
        }

        private static long MakeLineCount() {
            return Interlocked.Increment(ref _lineCount);
        }

        private static string TimeStamp() {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff");
        }

        private string BaseMessage() {
            return $"{MakeLineCount():0000000000}\t{TimeStamp()}\t[{_processId}]\t";
        }
    }
}
