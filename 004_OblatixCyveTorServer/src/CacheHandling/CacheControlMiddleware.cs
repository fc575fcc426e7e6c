/*
 * Adds a no-cache header with a zero max age to GET responses that carry no Cache-Control yet,
 * then passes the request on.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace Oblatix.CyveTor.Server.CacheHandling;

public class CacheControlMiddleware
{
	private readonly RequestDelegate _next;

	public CacheControlMiddleware(RequestDelegate next)
	{
		_next = next;
	}

	public async Task Invoke(HttpContext context)
	{
		// Skipped once the response has started, because headers can no longer change then.
		if (!context.Response.HasStarted && 
		    context.Request.Method == HttpMethods.Get && 
		    context.Response.GetTypedHeaders().CacheControl == null)
		{
			context.Response.GetTypedHeaders().CacheControl = new CacheControlHeaderValue { NoCache = true, MaxAge = TimeSpan.FromSeconds(0) };
		}

		await _next.Invoke(context);
	}
}
