/*
 * Lists the selectable SMTP providers: three fixed entries that use port 587 with SSL and
 * authentication, plus a Custom entry with id 0. The dictionary is rebuilt from a fresh email
 * settings snapshot on every GetAll or Get call. That way the Custom entry matches the settings
 * stored at the time of the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.Settings;

public class PredefinedSmtpProviderDic
{
    private readonly GlobalAppSettings _globalAppSettings;

    public PredefinedSmtpProviderDic(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    private Dictionary<int, PredefinedSmtpProvider> _dictionary;
    
    public static int Gmail = 1;
    public static int Hotmail = 2;
    public static int Yahoo = 3;
    public static int Custom = 0;

    private void CreateDictionaryAsync()
    {
        EmailSettings settings = _globalAppSettings.GetSnapshot().GetEmailSettings();

        // Custom carries the stored port, host, SSL and auth values only while the stored provider
        // id is Custom. Otherwise it is a blank placeholder with no port and an empty host.
        _dictionary = new Dictionary<int, PredefinedSmtpProvider>
        {
            { Gmail, new PredefinedSmtpProvider(Gmail, "Gmail", 587, "smtp.gmail.com", true, true) },
            { Hotmail, new PredefinedSmtpProvider(Hotmail, "Hotmail", 587, "smtp.live.com", true, true) },
            { Yahoo, new PredefinedSmtpProvider(Yahoo, "Yahoo", 587, "smtp.mail.yahoo.com", true, true) },
            {
                Custom, 
                settings.SmtpProviderId == Custom 
                    ? new PredefinedSmtpProvider(Custom, "Custom", settings.EmailPort, settings.EmailHostName, settings.EmailSslEnabled, settings.EmailAuthEnabled) 
                    : new PredefinedSmtpProvider(Custom, "Custom", null, "", false, false) }
        };
    }

    public List<PredefinedSmtpProvider> GetAll()
    {
        CreateDictionaryAsync();

        return _dictionary.Values.ToList();
    }

    /// <summary>
    /// Throws ArgumentException for an id that is not one of the four keys, for example 4.
    /// </summary>
    public PredefinedSmtpProvider Get(int id)
    {
        CreateDictionaryAsync();

        if (_dictionary.ContainsKey(id))
        {
            return _dictionary[id];
        }

        throw new ArgumentException( $"Predefined SMTP provider with id {id} does not exists.");
    }
}
