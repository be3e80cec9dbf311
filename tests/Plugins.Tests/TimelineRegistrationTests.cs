namespace Plugins.Tests;

public class TimelineRegistrationTests
{
    [Theory]
    [InlineData("ManicTime/ExchangeCalendar")]
    [InlineData("ManicTime/GoogleCalendar")]
    [InlineData("ManicTime/OutlookCalendar")]
    public void One_type_name_carries_factory_entity_factory_loader_source_type_wizard_and_fetcher(string type)
    {
        var registry = TestHost.Load().Timelines;

        Assert.All(new System.Collections.IDictionary[] { registry.TimelineTypes, registry.TimelineFactories, registry.EntityFactories, registry.SourceTypes, registry.DayViewLoaders, registry.AddTimelineViewModelFactories, registry.ActivityFetchers },
            d => Assert.True(d.Contains(type)));
        // Registries are keyed by the full "ManicTime/…" name, while Create takes only the part
        // after the slash.
        Assert.Equal(type, registry.Create(type.Split('/')[1], "Timeline").TimelineType.Name);
    }
}
