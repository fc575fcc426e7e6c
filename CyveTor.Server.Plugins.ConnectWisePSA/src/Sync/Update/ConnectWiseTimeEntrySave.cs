/*
 * Pairs a ConnectWise time entry id with its date for the synced-id store.
 */
using System;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Sync.Update;

public record ConnectWiseTimeEntrySave(DateOnly Date, int TimeEntryId);
