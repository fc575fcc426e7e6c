namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

/// <summary>
/// Gives the key for the automatic category service, or null when there is none (then the
/// service is not called).
/// </summary>
public interface IWebCatApiKeyProvider
{
    Task<string?> GetAsync();
}
