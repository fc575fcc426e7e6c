using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using System.Diagnostics;

namespace Oblatix.CyveTor.Server.Setup
{
    /// <summary>
    /// Null implementation of Razor temp data provider - not supported in the setup application.
    /// </summary>
    public class NullTempDataProvider : ITempDataProvider
    {
        /// <inheritdoc/>
        [DebuggerHidden]
        public IDictionary<string, object?> LoadTempData(HttpContext context)
        {
            // Loading throws, so reading TempData in the setup application fails.
            throw new NotImplementedException();
        }

        /// <inheritdoc/>
        [DebuggerHidden]
        public void SaveTempData(HttpContext context, IDictionary<string, object?> values)
        {
            // Saving throws as well, so TempData must not be written.
            throw new NotImplementedException();
        }
    }
}
