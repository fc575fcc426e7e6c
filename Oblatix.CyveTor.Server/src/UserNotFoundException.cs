/*
 * Exception with only a parameterless constructor, so it carries no message of its own.
 */
namespace Oblatix.CyveTor.Server
{
    public class UserNotFoundException : Exception
    {
        public UserNotFoundException()
        {
        }
    }
}
