/*
 * Pairs a saved time entry's id with the date it started.
 */
using System;
using Oblatix.CyveTor.Shared.Helpers;
using CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;

namespace CyveTor.Server.Plugins.FreshBooks.Sync.Update;

public record FreshBooksTimeEntrySave(DateOnly Date, int TimeEntryId);
