/*
 * Writes log lines to a file from a background task. WriteLog only queues a message, and Run
 * starts a consumer that appends each queued line to the file and flushes it. Close marks the
 * queue complete, so the consumer drains it, ends and closes the file. Messages queued before Run
 * are kept and written once it starts.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SharedGUIResources.Log
{
    public static class StaticLog
    {
        private static readonly BlockingCollection<string> _pendingLog = new BlockingCollection<string>();
        private static string _logPath;

        public static string GetLogPath()
        {
            return _logPath;
        }

        public static void Run(string logPath)
        {
            _logPath = logPath;
            if (!_pendingLog.IsAddingCompleted)
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        using (var file = new StreamWriter(_logPath, true))
                        {
                            foreach (var message in _pendingLog.GetConsumingEnumerable())
                            {
                                file.WriteLine(message);
                                file.Flush();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Thread.Sleep(1000);
                        MessageBox.Show("File is locked, logs will not be stored this session\n" + _logPath, "Warning", MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        // After the warning the queue is still drained, discarding each message,
                        // until Close.
                        foreach (var message in _pendingLog.GetConsumingEnumerable())
                        {
                        }
                    }
                });
        }

        public static void Close()
        {
            _pendingLog.CompleteAdding();
        }

        public static void WriteLog(string message)
        {
            // After Close, adding throws, since BlockingCollection rejects items once
            // CompleteAdding has run.
            _pendingLog.Add(message);
        }
    }
}
