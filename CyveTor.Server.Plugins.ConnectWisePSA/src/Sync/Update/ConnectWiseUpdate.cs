/*
 * Pairs an entry's existing ConnectWise state, null when new, with its target.
 */
using Connectwise.Model;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Sync.Update;

public record ConnectWiseUpdate(TimeEntry? Before, TimeEntry After);
