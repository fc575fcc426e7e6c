/*
 * Holds the time the client reported for the current request.
 */
namespace Oblatix.CyveTor.Server.Client;

public record ClientContext(DateTimeOffset Time);
