/*
 * Registers the productivity and categories services in an Autofac container. Every registration
 * here is SingleInstance, so each type, or the interface it is exposed as, resolves to one shared
 * object per container.
 */
using Autofac;
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat;
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

public static class ProductivityAndCategoriesConfigurationExtensions
{
    public static ContainerBuilder RegisterProductivityAndCategories(this ContainerBuilder builder)
    {
        // UserHourGroupTimeReader resolves both as itself and as ICacheThings. Both resolutions
        // return the same single instance.
        builder.RegisterType<UserHourGroupTimeReader>().AsSelf().As<ICacheThings>().SingleInstance();
        builder.RegisterType<WebCatClient>().SingleInstance();
        builder.RegisterType<CategoriesAutomaticAssignmentService>().SingleInstance();
        builder.RegisterType<AutomaticCategoriesUpdateRunningProvider>().SingleInstance();
        builder.RegisterType<CategoriesAutomaticAssignmentScheduler>().SingleInstance(); 
        builder.RegisterType<ProductivityAndCategoriesActivityReader>().SingleInstance();
        // Each group provider is exposed only through the generic interface, closed over its own
        // group type. A consumer asking for
        // IProductivityAndCategoriesActivityReaderGroupProvider<ProductivityGroup> gets
        // ProductivityGroupProvider, and the CategoryGroup form gets CategoryGroupProvider.
        builder.RegisterType<ProductivityGroupProvider>().As<IProductivityAndCategoriesActivityReaderGroupProvider<ProductivityGroup>>().SingleInstance();
        builder.RegisterType<CategoryGroupProvider>().As<IProductivityAndCategoriesActivityReaderGroupProvider<CategoryGroup>>().SingleInstance();
        // There is no AsSelf here, so WebCatApiKeyProvider can only be resolved as
        // IWebCatApiKeyProvider.
        builder.RegisterType<WebCatApiKeyProvider>().As<IWebCatApiKeyProvider>().SingleInstance();
        builder.RegisterType<WebCatApiKeyService>().SingleInstance();
        builder.RegisterType<DayProductivityIntervalsReader>().SingleInstance();
        builder.RegisterType<WebCatServiceChecker>().SingleInstance();
        builder.RegisterType<WebCatServiceStatus>().SingleInstance();
        builder.RegisterType<ProductivitySourceDataService>().SingleInstance();
        builder.RegisterType<CategoriesSourceDataService>().SingleInstance();

        // Returns the same builder so registration calls can be chained.
        return builder;
    }
}
