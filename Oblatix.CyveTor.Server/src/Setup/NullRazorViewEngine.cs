/*
 * Stands in for the Razor view engine where views cannot be rendered. Every member throws
 * NotImplementedException, so any path that asks it to find, get or resolve a view or page fails
 * at once. DebuggerHidden keeps the debugger from stepping into these bodies.
 */
using Microsoft.AspNetCore.Mvc.Razor;
using System.Diagnostics;

namespace Oblatix.CyveTor.Server.Setup
{
    /// <summary>
    /// Null implementation of Razor view engine - not supported in the setup application.
    /// </summary>
    public class NullRazorViewEngine : IRazorViewEngine
    {
        /// <inheritdoc/>
        [DebuggerHidden]
        public Microsoft.AspNetCore.Mvc.ViewEngines.ViewEngineResult FindView(Microsoft.AspNetCore.Mvc.ActionContext context, string viewName, bool isMainPage)
        {
            // DatabaseServiceProviderFactory registers this type as IRazorViewEngine, so services
            // there that depend on the interface can be constructed but fail on first use.
            throw new NotImplementedException();
        }

        /// <inheritdoc/>
        [DebuggerHidden]
        public Microsoft.AspNetCore.Mvc.ViewEngines.ViewEngineResult GetView(string executingFilePath, string viewPath, bool isMainPage)
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc/>
        [DebuggerHidden]
        public RazorPageResult FindPage(Microsoft.AspNetCore.Mvc.ActionContext context, string pageName)
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc/>
        [DebuggerHidden]
        public RazorPageResult GetPage(string executingFilePath, string pagePath)
        {
            throw new NotImplementedException();
        }

        /// <inheritdoc/>
        [DebuggerHidden]
        public string GetAbsolutePath(string executingFilePath, string pagePath)
        {
            throw new NotImplementedException();
        }
    }
}
