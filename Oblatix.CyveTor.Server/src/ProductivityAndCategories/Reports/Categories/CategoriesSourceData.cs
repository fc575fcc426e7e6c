/*
 * Carries hourly user times grouped by integer ID, plus the translation and timeline filter used.
 */
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories;

public record CategoriesSourceData(UserHourGroupTime<int>[] Times, ITranslation Translation, Func<Timeline, bool> TimelineFilter);
