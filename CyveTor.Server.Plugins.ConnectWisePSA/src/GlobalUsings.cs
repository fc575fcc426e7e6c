global using Oblatix.CyveTor.Server.Extensions;
