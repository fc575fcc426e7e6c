/*
 * Holds the latest WebCat error text; Error is null until something sets it.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat;

public class WebCatServiceStatus
{
    public string Error { get; set; }
}
