/*
 * Holds the name and value of one command parameter as it stood when the command's opening entry
 * was logged.
 */
namespace Oblatix.CyveTor.Server.Database.Logging
{
    public class DatabaseCommandLogEntryParameter
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }
}
