/*
 * Exception for a lookup that found nothing; its three constructors pass any message and inner
 * exception straight to Exception.
 */
namespace Oblatix.CyveTor.Server
{
    public class NotFoundException : Exception
    {
        public NotFoundException()
        {
        }
        public NotFoundException(string message)
            : base(message)
        {
        }
        public NotFoundException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
