/*
 * Collects database command log entries from any thread into a blocking queue, and a single
 * background task writes them as JSON lines to a daily rolling file. Log drops entries until
 * Enable has started the writer, and again after the writer stops, because LoggingLevel is None at
 * those times. Time, process id, thread id and, at the highest level, the stack trace are stamped
 * when an entry is queued, not when it is written.
 */
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.TimeProviders;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Database.Logging
{
    public static class DatabaseCommandLog
    {
        /// <summary>
        /// This unbounded queue is shared between Log, which adds entries from any thread, and the
        /// single writer task, which takes them in the order they were added.
        /// </summary>
        private static readonly BlockingCollection<DatabaseCommandLogEntry> _entries = new();
        private static readonly int _processId = Environment.ProcessId;
        private static int _commandIndex;
        private static DailyRollingFile _file;

        public static DatabaseCommandLoggingLevel LoggingLevel { get; private set; }

        public static int GetNextCommandIndex()
        {
            // The interlocked increment hands out unique, increasing numbers across threads, and
            // the first call returns 1.
            return Interlocked.Increment(ref _commandIndex);
        }

        public static void Log(DatabaseCommandLogEntry entry)
        {
            if (LoggingLevel == DatabaseCommandLoggingLevel.None)
            {
                return;
            }

            entry.Time = Clock.Now();
            entry.ProcessId = _processId;
            entry.ThreadId = Environment.CurrentManagedThreadId;
            if (LoggingLevel == DatabaseCommandLoggingLevel.CommandsAndStackTraces)
            {
                entry.StackTrace = Environment.StackTrace;
            }

            _entries.Add(entry);
        }

        public static void Enable(string filePath, DatabaseCommandLoggingLevel loggingLevel)
        {
            // Enable can succeed only while logging is off. After the writer stops and sets the
            // level back to None, Enable can run again.
            if (LoggingLevel != DatabaseCommandLoggingLevel.None)
            {
                throw new InvalidOperationException("Already enabled");
            }

            if (loggingLevel == DatabaseCommandLoggingLevel.None)
            {
                return;
            }

            // The level is set before the writer starts, so Log begins queueing entries at once
            // and the writer picks them up when it runs.
            LoggingLevel = loggingLevel;
            _file = new(filePath, 1, null);
            Task.Factory.StartNew(() =>
            {
                int lastError = 0;
                // The queue is never completed for adding, so this loop ends only through the
                // return below; otherwise it blocks waiting for the next entry.
                foreach (var e in _entries.GetConsumingEnumerable())
                {
                    try
                    {
                        _file.WriteLine(Serialization.Json.JsonSerializer.Serialize(e));
                        lastError = 0;
                    }
                    catch (Exception ex)
                    {
                        // The counter tracks consecutive failures, and any success resets it. For
                        // example, ten failures followed by a success keep the writer going, but
                        // eleven failures in a row stop it.
                        lastError++;
                        if (lastError > 10)
                        {
                            ApplicationLog.WriteError("Too many database command log errors.");
                            return; // Stop
                        }

                        ApplicationLog.WriteError(ex);
                    }
                }
            }).ContinueWith(t =>
            {
                // Once the writer has ended, the level returns to None, so Log stops queueing and
                // Enable may be called again.
                LoggingLevel = DatabaseCommandLoggingLevel.None;
                // The exception is set only when the task faulted outside the per-entry try block.
                if (t.Exception != null)
                {
                    ApplicationLog.WriteError(t.Exception);
                }

                ApplicationLog.WriteInfo("Database command log disabled");
            });
            ApplicationLog.WriteInfo("Database command log enabled ({0})", LoggingLevel);
        }
    }
}
