using Oblatix.CyveTor.Shared.Activities.Display.TrackedProperties;
using Oblatix.CyveTor.Shared.CyveTorGrammar;

namespace Oblatix.CyveTor.Shared.AutoTags.AutoTagFactory;

/// <summary>Reads what auto tag rules look at from an activity of type <typeparamref name="T"/>.</summary>
public interface IAutoTagActivityReader<in T> : IParsableActivityReader<T>
{
    TrackedPropertiesDisplay TrackedPropertiesDisplay(T activity);

    string? Color(T activity);

    string TimelineKey(T activity);
}
