/*
 * Holds one JSON line of the database command log. An opening entry fills the command type, text
 * and parameters, and a closing entry with the same CommandIndex fills the results.
 */
using System;

namespace Oblatix.CyveTor.Server.Database.Logging
{
    public class DatabaseCommandLogEntry
    {
        public DateTimeOffset Time { get; set; }
        public int ProcessId { get; set; }
        public int ThreadId { get; set; }
        public long CommandIndex { get; set; }
        public string CommandType { get; set; }
        public string Command { get; set; }
        public DatabaseCommandLogEntryParameter[] CommandParameters { get; set; }
        public TimeSpan? Elapsed { get; set; }
        public int? RowsAffected { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// This is filled only at the CommandsAndStackTraces level.
        /// </summary>
        public string StackTrace { get; set; }
    }
}
