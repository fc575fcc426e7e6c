/*
 * Registers the productivity and categories services in an Autofac container. Every registration
 * here is a single instance shared for the container's lifetime. Some types are exposed through
 * interfaces so that consumers depend on the abstraction, and one reactive subject connects
 * publishers and subscribers of update-running changes.
 */
using Autofac;
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat;
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Shared;
using ProductivityGroup = Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity.ProductivityGroup;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

public static class ProductivityAndCategoriesConfigurationExtensions
{
    public static ContainerBuilder RegisterProductivityAndCategories(
        this ContainerBuilder builder)
    {
        // Registered both as itself and as ICacheThings, so both resolve to the same instance.
        builder.RegisterType<UserHourGroupTimeReader>().AsSelf().As<ICacheThings>().SingleInstance();

        builder.RegisterType<WebCatClient>().SingleInstance();
        builder.RegisterType<CategoriesAutomaticAssignmentService>().SingleInstance();

        builder.RegisterType<AutomaticCategoriesUpdateRunningProvider>().SingleInstance();
        builder.RegisterType<CategoriesAutomaticAssignmentScheduler>().SingleInstance();
        builder.RegisterType<ProductivityAndCategoriesActivityReader>().SingleInstance();
        // These two providers supply the generic activity-reader group interface, one for
        // productivity groups and one for category groups. ProductivityGroup is the alias to the
        // Reports.Productivity type declared in the usings.
        builder.RegisterType<ProductivityGroupProvider>().As<IProductivityAndCategoriesActivityReaderGroupProvider<ProductivityGroup>>().SingleInstance();
        builder.RegisterType<CategoryGroupProvider>().As<IProductivityAndCategoriesActivityReaderGroupProvider<CategoryGroup>>().SingleInstance();
        // Anything asking for IWebCatApiKeyProvider receives the license-based provider.
        builder.RegisterType<LicenseWebCatApiKeyProvider>().As<IWebCatApiKeyProvider>().SingleInstance();
        builder.RegisterType<WebCatTrialLicenseKeyProvider>().SingleInstance();
        builder.RegisterType<DayProductivityIntervalsReader>().SingleInstance();
        builder.RegisterType<WebCatServiceChecker>().SingleInstance();
        builder.RegisterType<WebCatServiceStatus>().SingleInstance();
        builder.RegisterType<ProductivitySourceDataService>().SingleInstance();
        builder.RegisterType<CategoriesSourceDataService>().SingleInstance();
        // One Subject is exposed as both IObservable and IObserver, so whatever is pushed through
        // the observer reaches every subscriber of the observable.
        builder.RegisterInstance(new System.Reactive.Subjects.Subject<AutomaticCategoriesUpdateRunningChanged>())
            .As<IObservable<AutomaticCategoriesUpdateRunningChanged>>()
            .As<IObserver<AutomaticCategoriesUpdateRunningChanged>>();
        
        // The builder is returned so that calls can be chained.
        return builder;
    }
}
