/*
 * Builds a list of tag combinations from the ConnectWise project tickets, service tickets and
 * charge codes that the data provider fetches, saves it to the tag combination store, and then
 * invalidates the tag combinations cache. A full refresh rebuilds the whole list and skips the
 * save when its hash-based ETag equals the stored one. With multitenancy enabled, the full refresh
 * runs once per user inside that user's context scope. The last-hour path instead merges recently
 * fetched items into the stored list, keyed by id and type. Both public update methods run through
 * the same SingleInstanceTask field.
 */
using System.Text.Json;
using Oblatix.CyveTor.Plugins.TagCombinationsStore;
using CyveTor.Server.Plugins.ConnectWisePSA.Settings;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

using Connectwise.Client;
using Connectwise.Model;

namespace CyveTor.Server.Plugins.ConnectWisePSA.DataAccess;

public class ConnectWiseTagCombinationsUpdater
{
   private readonly ILogger<ConnectWiseTagCombinationsUpdater> _logger;
   private readonly GlobalAppSettings _appSettings;
   private readonly IMultitenancySettings _multitenancySettings;
   private readonly IUserDatabase _userDatabase;
   private readonly IUserContextScopeFactory _userContextScopeFactory;
   private readonly UserContextFactory _userContextFactory;
   private readonly Oblatix.CyveTor.Server.IE _ie;
   private readonly TagCombinationsCache _tagCombinationsCache;
   private readonly ITagCombinationStore _tagCombinationStore;
   private readonly IUserAccessor _userAccessor;
   private readonly IDataProvider _dataProvider;
   /// <summary>
   /// One instance is shared by UpdateConnectWiseDataAsync and
   /// UpdateConnectWisePsaForLastHourAsync, so the full refresh and the last-hour merge go through
   /// the same ExecuteIfNotRunningAsync gate.
   /// </summary>
   private readonly SingleInstanceTask _updaterSingleInstanceTask;

   public ConnectWiseTagCombinationsUpdater(
      ILogger<ConnectWiseTagCombinationsUpdater> logger,
      GlobalAppSettings appSettings,
      IMultitenancySettings multitenancySettings,
      IUserDatabase userDatabase,
      IUserContextScopeFactory userContextScopeFactory,
      UserContextFactory userContextFactory,
      Oblatix.CyveTor.Server.IE ie,
      TagCombinationsCache tagCombinationsCache,
      ITagCombinationStore tagCombinationStore,
      IUserAccessor userAccessor,
      IDataProvider dataProvider)
   {
      _logger = logger;
      _appSettings = appSettings;
      _multitenancySettings = multitenancySettings;
      _userDatabase = userDatabase;
      _userContextScopeFactory = userContextScopeFactory;
      _userContextFactory = userContextFactory;
      _ie = ie;
      _tagCombinationsCache = tagCombinationsCache;
      _tagCombinationStore = tagCombinationStore;
      _userAccessor = userAccessor;
      _dataProvider = dataProvider;
      _updaterSingleInstanceTask = new SingleInstanceTask();
   }

   /// <summary>
   /// The returned bool comes straight from ExecuteIfNotRunningAsync on the shared gate.
   /// </summary>
   public Task<bool> UpdateConnectWiseDataAsync(CancellationToken cancellationToken = default)
   {
      return _updaterSingleInstanceTask.ExecuteIfNotRunningAsync(
         () => DoUpdateConnectWiseDataAsync(cancellationToken), false);
   }

   /// <summary>
   /// Passes a null ETag, and string.Equals(null) is false, so this saves whenever ConnectWise
   /// settings exist. It does not use the shared gate and opens no user scope, so it acts for
   /// whatever context the caller already has.
   /// </summary>
   public async Task InitStoredTagCombinationForTenantAsync(CancellationToken cancellationToken = default)
   {
      StoredTagCombinations? tagCombinations = await GetNewTagCombinationsAsync(null, cancellationToken);
      
      if (tagCombinations != null)
      {
         await SaveTagCombinationsAsync(tagCombinations, cancellationToken)
            .ConfigureAwait(false);
      }
   }

   /// <summary>
   /// The task from the shared gate is awaited, but its bool result is discarded.
   /// </summary>
   public async Task UpdateConnectWisePsaForLastHourAsync(CancellationToken cancellationToken = default)
   {
      await _updaterSingleInstanceTask.ExecuteIfNotRunningAsync(() => 
            DoUpdateConnectWiseDataForLastHourAsync(cancellationToken), true);
   }
   
   private async Task DoUpdateConnectWiseDataAsync(CancellationToken cancellationToken)
   {
      try
      {
         _logger.LogInformation("Updating ConnectWise data started.");
         if (_multitenancySettings.Enabled)
         {
            // ToDictionary throws an ArgumentException if two users share a UserId.
            Dictionary<int, ServerUser> users = (await _userDatabase.GetAllUsersAsync(cancellationToken)
                  .ConfigureAwait(false))
               .ToDictionary(x => x.UserId);
            
            foreach (KeyValuePair<int, ServerUser> user in users)
            {
               UserContext userContext = await _userContextFactory.CreateAsync(user.Value, cancellationToken)
                  .ConfigureAwait(false);

               // UpdateTagCombinations runs inside this scope. Its GetSnapshot() call and the
               // cache invalidation, which reads _userAccessor.User, therefore happen while this
               // user's context is active.
               using (_userContextScopeFactory.Create(userContext))
               {
                  // The snapshot is scoped explicitly to this user's id. It serves only as the
                  // check that this tenant has a private key; tenants without one are skipped.
                  IGlobalAppSettingsSnapshot tenantSettings = _appSettings.GetSnapshot(
                     scopes: SettingsScopes.User(user.Key));
                  
                  if (tenantSettings.GetConnectWiseConfiguration(_ie)
                         ?.PrivateKey != null)
                  {
                     await UpdateTagCombinations(cancellationToken)
                        .ConfigureAwait(false);
                  }
               }
            }
         }
         else
         {
            IGlobalAppSettingsSnapshot settings = _appSettings.GetSnapshot();
            if (settings.GetConnectWiseConfiguration(_ie)
                   ?.PrivateKey != null)
            {
               await UpdateTagCombinations(cancellationToken)
                  .ConfigureAwait(false);
            }
         }
      }
      finally
      {
         // Logged in finally, so the end message also appears when the update throws or is
         // cancelled.
         _logger.LogInformation("Updating ConnectWise PSA services ended.");
      }
   }

   private async Task DoUpdateConnectWiseDataForLastHourAsync(CancellationToken cancellationToken = default)
   {
      IGlobalAppSettingsSnapshot settings = _appSettings.GetSnapshot();
      Connectwise.Client.Configuration connectWiseConfiguration 
         = ConnectWiseSdkConfigurationProvider.CreateConnectWiseApiConfigurationFromSettings(settings, _ie);

      // The store read uses CancellationToken.None, so the caller's token does not cancel this
      // step; only the fetches and the save receive it.
      StoredTagCombinations? storedTagCombinations = await _tagCombinationStore.GetAsync(CancellationToken.None)
         .ConfigureAwait(false);
      // Existing entries are keyed by the id and type read back from their CustomData. A fetched
      // item then replaces its old entry instead of being added twice; for example, stored service
      // ticket 42 and fetched service ticket 42 end up as one entry. If the store is empty, an
      // empty dictionary is used.
      Dictionary<TicketKey, StoredTagCombination> tagCombinationsByIds = storedTagCombinations != null
         ? storedTagCombinations.TagCombinations.ToDictionary(
            x =>
            {
               var data = JsonSerializer.Deserialize<ConnectWiseTagCombinationCustomData>(x.CustomData, JsonOptions.Default);
               return new TicketKey(data.TicketId, data.TicketType);
            })
         : new Dictionary<TicketKey, StoredTagCombination>();
      // Set by every fetched item, so a save happens only when at least one of the three fetches
      // returned something.
      bool anyNewData = false;
      
      int maxTicketCount = settings.GetConnectWiseMaxTicketCount();
      
      ProjectTicket[] projectTickets = await _dataProvider
         .GetProjectsTicketsForLastHour(
            connectWiseConfiguration,
            maxTicketCount,
            cancellationToken)
         .ConfigureAwait(false);
      
      Ticket[] serviceTickets = await _dataProvider
         .GetServiceTicketsForLastHour(
            connectWiseConfiguration,
            maxTicketCount,
            cancellationToken)
         .ConfigureAwait(false);

      ChargeCode[] chargeCodes = await _dataProvider
         .GetChargeCodesForLastHour(
            connectWiseConfiguration,
            maxTicketCount,
            cancellationToken)
         .ConfigureAwait(false);

      foreach (ProjectTicket projectTicket in projectTickets)
      {
         var key = new TicketKey(projectTicket.Id, TicketType.ProjectTicket);
         
         // The indexer adds the item when its key is new and overwrites the stored entry when the
         // key already exists.
         tagCombinationsByIds[key] = new StoredTagCombination(
            ConnectWiseTagFormatter.CreateProjectTicketTag(projectTicket),
            null,
            new ConnectWiseTagCombinationCustomData(projectTicket.Id, TicketType.ProjectTicket, projectTicket.Owner?.Id).ToDotNetJson(JsonOptions.Default));
         anyNewData = true;
      }
      
      foreach (Ticket serviceTicket in serviceTickets)
      {
         var key = new TicketKey(serviceTicket.Id, TicketType.ServiceTicket);
         
         tagCombinationsByIds[key] = new StoredTagCombination(
            ConnectWiseTagFormatter.CreateServiceTicketTag(serviceTicket),
            null,
            new ConnectWiseTagCombinationCustomData(serviceTicket.Id, TicketType.ServiceTicket, serviceTicket.Owner?.Id).ToDotNetJson(JsonOptions.Default));
         anyNewData = true;
      }
      
      foreach (ChargeCode chargeCode in chargeCodes)
      {
         var key = new TicketKey(chargeCode.Id, TicketType.ChargeCode);
         
         tagCombinationsByIds[key] = new StoredTagCombination(
            ConnectWiseTagFormatter.CreateChargeCodeTag(chargeCode),
            null,
            new ConnectWiseTagCombinationCustomData(chargeCode.Id, TicketType.ChargeCode).ToDotNetJson(JsonOptions.Default));
         anyNewData = true;
      }

      // If all three fetches return empty arrays, nothing is saved, even when the store held
      // nothing.
      if (anyNewData)
      {
         // Sorting by type, then id, gives the same order for the same set of entries whatever the
         // fetch order, which keeps the ETag stable. For example, project ticket 9 and project
         // ticket 3 are saved as 3 then 9.
         var newTagCombinations = tagCombinationsByIds.OrderBy(c => c.Key.TicketType).ThenBy(c => c.Key.TicketId).Select(x => x.Value).ToArray();
      
         string eTag = CreateETag(newTagCombinations);
         var tagCombinations = new StoredTagCombinations(newTagCombinations, null, eTag);
      
         await SaveTagCombinationsAsync(tagCombinations, cancellationToken)
            .ConfigureAwait(false);
      }
   }

   private async Task UpdateTagCombinations(CancellationToken cancellationToken = default)
   {
      // Only the stored ETag is read here, not the list itself; it is compared with the hash of
      // the freshly built list.
      string? oldETag = await _tagCombinationStore.GetETagAsync(cancellationToken)
         .ConfigureAwait(false);
      StoredTagCombinations? tagCombinations = await GetNewTagCombinationsAsync(oldETag, cancellationToken)
         .ConfigureAwait(false);
      // Null means either there are no ConnectWise settings or the rebuilt list hashes to the
      // stored ETag, so there is nothing to save.
      if (tagCombinations == null)
      {
         return;
      }

      await SaveTagCombinationsAsync(tagCombinations, cancellationToken)
         .ConfigureAwait(false);
   }

   /// <summary>
   /// Record value equality makes the pair the dictionary key, so the same id under two different
   /// types gives two distinct entries.
   /// </summary>
   private record TicketKey(int TicketId, TicketType TicketType);

   private async Task<StoredTagCombinations?> GetNewTagCombinationsAsync(string? oldETag, CancellationToken cancellationToken = default)
   {
      IGlobalAppSettingsSnapshot settings = _appSettings.GetSnapshot();
      Connectwise.Client.Configuration connectWiseConfiguration 
         = ConnectWiseSdkConfigurationProvider.CreateConnectWiseApiConfigurationFromSettings(settings, _ie);
      
      // Without ConnectWise settings nothing is fetched and null is returned. The API
      // configuration above is still built first.
      ConnectWiseSettings? cwSettings = settings.GetConnectWiseSettings();

      if (cwSettings == null)
      {
         return null;
      }

      int maxTicketCount = settings.GetConnectWiseMaxTicketCount();

      // The ResolvedWithinDays window is passed only to the project and service ticket fetches.
      // Charge codes get just the max count.
      ProjectTicket[] projectTickets = await _dataProvider
         .GetProjectsTickets(
            connectWiseConfiguration, 
            maxTicketCount,
            cwSettings.ResolvedWithinDays,
            cancellationToken)
         .ConfigureAwait(false);
      Ticket[] serviceTickets = await _dataProvider
         .GetServiceTickets(
            connectWiseConfiguration,
            maxTicketCount,
            cwSettings.ResolvedWithinDays,
            cancellationToken)
         .ConfigureAwait(false);
      ChargeCode[] chargeCodes = await _dataProvider
         .GetChargeCodesAsync(connectWiseConfiguration, maxTicketCount, cancellationToken)
         .ConfigureAwait(false);


      // Entries are added as project tickets, then service tickets, then charge codes, each in the
      // provider's order. The ETag depends on this order, so a reordered but otherwise identical
      // result counts as new data.
      List<StoredTagCombination> tagCombinations = new();

      tagCombinations.AddRange(
         projectTickets.Select(projectTicket => new StoredTagCombination(
            ConnectWiseTagFormatter.CreateProjectTicketTag(projectTicket),
               null,
               new ConnectWiseTagCombinationCustomData(projectTicket.Id, TicketType.ProjectTicket, projectTicket.Owner?.Id).ToDotNetJson(JsonOptions.Default))
         ));

      tagCombinations.AddRange(
         serviceTickets.Select(serviceTicket => new StoredTagCombination(
            ConnectWiseTagFormatter.CreateServiceTicketTag(serviceTicket),
               null,
               new ConnectWiseTagCombinationCustomData(serviceTicket.Id, TicketType.ServiceTicket, serviceTicket.Owner?.Id).ToDotNetJson(JsonOptions.Default))
         ));
      
      tagCombinations.AddRange(
         chargeCodes.Select(chargeCode => new StoredTagCombination(
            ConnectWiseTagFormatter.CreateChargeCodeTag(chargeCode),
               null,
               new ConnectWiseTagCombinationCustomData(chargeCode.Id, TicketType.ChargeCode).ToDotNetJson(JsonOptions.Default))
         ));


      // On a first run oldETag is null, and Equals(null) is false, so a non-null ETag always leads
      // to a save.
      string eTag = CreateETag(tagCombinations);
      if (eTag.Equals(oldETag))
      {
         return null;
      }

      return new StoredTagCombinations(tagCombinations, null, eTag);
   }

   private static string CreateETag(IEnumerable<StoredTagCombination> tagCombinations)
   {
      // Hashes the JSON form of the whole list and wraps the Base64 text in double quotes; for
      // example, a hash of abc= becomes "abc=" with the quotes included. Any change to a tag, to
      // custom data or to the order changes the hashed text.
      return '"' + HashHelper.GetHashAsBase64String(tagCombinations.ToJson()) + '"';
   }

   private async Task SaveTagCombinationsAsync(StoredTagCombinations tagCombinations, CancellationToken cancellationToken)
   {
      // With multitenancy enabled, the cache key is the current user's id from _userAccessor, so
      // this call must run inside that user's scope. Without multitenancy the key is null.
      await _tagCombinationStore.SaveAsync(tagCombinations, cancellationToken).ConfigureAwait(false);
      // Cleared after the save, so a read in between cannot cache the old list.
      _tagCombinationsCache.InvalidateCache(_multitenancySettings.Enabled ? _userAccessor.User.UserId : null);
   }
}
