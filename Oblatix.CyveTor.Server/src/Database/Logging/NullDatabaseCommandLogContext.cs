/*
 * Does nothing on every call. Create hands out one shared instance while logging is off, so
 * callers need no null checks.
 */
using System;

namespace Oblatix.CyveTor.Server.Database.Logging
{
    public class NullDatabaseCommandLogContext : IDatabaseCommandLogContext
    {
        public void Dispose()
        {
        }

        public void SetRowsAffected(int rowsAffected)
        {
        }

        public void SetError(Exception error)
        {
        }
    }
}
