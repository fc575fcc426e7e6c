/*
 * Immutable record pairing two MapperOption values, exposed as First and Second.
 */
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;

namespace Oblatix.CyveTor.Server.Plugins.Connections;

public record MapperResult(MapperOption First, MapperOption Second);
