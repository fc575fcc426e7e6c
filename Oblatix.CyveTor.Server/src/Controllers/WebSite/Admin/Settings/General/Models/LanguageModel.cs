/*
 * Pairs a short language name with a long one, both set only at object initialization.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models
{
    public class LanguageModel
    {
        public string ShortName { get; init; }

        public string LongName { get; init; }
    }
}
