/*
 * The outcome of one applied change: its exception if it failed, and when it ran.
 */
using System;

namespace CyveTor.Server.Plugins.FreshBooks.Sync.Update;

public record FreshBooksUpdateReport(FreshBooksUpdate Update, Exception? Exception, DateTime SyncUtcTime);
