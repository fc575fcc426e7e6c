/*
 * Times one database command and logs it as two entries that share one index. The first entry is
 * logged when the context is created and carries the command text, plus the parameters when it is
 * given an IDbCommand. The second entry is logged on Dispose and carries the elapsed time, row
 * count and error text. Callers create a context, set rows or an error, then dispose it. When
 * logging is off, Create returns one shared no-op context, so nothing is timed or logged.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Oblatix.CyveTor.Server.Database.Logging
{
    public class DatabaseCommandLogContext : IDatabaseCommandLogContext
    {
        private static readonly IDatabaseCommandLogContext NullDatabaseCommandLogContext = new NullDatabaseCommandLogContext();
        /// <summary>
        /// This counter is separate from DatabaseCommandLog.GetNextCommandIndex, and each context
        /// takes the next value, starting at 1.
        /// </summary>
        private static long _sequence;
        private readonly long _index;
        private readonly Stopwatch _stopwatch;
        private int _rowsAffected;
        private Exception _error;

        public static IDatabaseCommandLogContext Create(string commandType, IDbCommand command)
        {
            // The level is read only here. A no-op context handed out while logging was off stays
            // silent even if logging is enabled before it is disposed.
            if (DatabaseCommandLog.LoggingLevel == DatabaseCommandLoggingLevel.None)
            {
                return NullDatabaseCommandLogContext;
            }

            return new DatabaseCommandLogContext(commandType, command);
        }

        public static IDatabaseCommandLogContext Create(string commandType, string command)
        {
            if (DatabaseCommandLog.LoggingLevel == DatabaseCommandLoggingLevel.None)
            {
                return NullDatabaseCommandLogContext;
            }

            return new DatabaseCommandLogContext(commandType, command);
        }

        private DatabaseCommandLogContext(string commandType, IDbCommand command)
        {
            _index = Interlocked.Increment(ref _sequence);
            _stopwatch = Stopwatch.StartNew();
            // Parameter names and values are read once, when the context is created, so later
            // changes to the command's parameters are not recorded.
            DatabaseCommandLog.Log(new DatabaseCommandLogEntry
            {
                CommandIndex = _index,
                CommandType = commandType,
                Command = command.CommandText,
                CommandParameters = command.Parameters.Cast<IDbDataParameter>().Select(p => new DatabaseCommandLogEntryParameter
                {
                    Name = p.ParameterName,
                    Value = p.Value
                }).ToArray()
            });
        }

        private DatabaseCommandLogContext(string commandType, string command)
        {
            _index = Interlocked.Increment(ref _sequence);
            _stopwatch = Stopwatch.StartNew();
            DatabaseCommandLog.Log(new DatabaseCommandLogEntry
            {
                CommandIndex = _index,
                CommandType = commandType,
                Command = command,
            });
        }

        /// <summary>
        /// The closing entry leaves CommandType and Command null, so readers pair it with its
        /// opening entry through CommandIndex. RowsAffected is 0 unless it was set, and Elapsed
        /// runs from construction to this call. The stopwatch is not stopped, so a second Dispose
        /// would log a second entry with a longer time.
        /// </summary>
        public void Dispose()
        {
            DatabaseCommandLog.Log(new DatabaseCommandLogEntry
            {
                CommandIndex = _index,
                Elapsed = _stopwatch.Elapsed,
                RowsAffected = _rowsAffected,
                Error = _error == null ? null : _error.ToString()
            });
        }

        /// <summary>
        /// When this is called more than once, the last value is the one logged on Dispose.
        /// </summary>
        public void SetRowsAffected(int rowsAffected)
        {
            _rowsAffected = rowsAffected;
        }

        public void SetError(Exception error)
        {
            _error = error;
        }
    }
}
