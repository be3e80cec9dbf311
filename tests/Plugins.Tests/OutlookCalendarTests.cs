using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Groups;

namespace Plugins.Tests;

[Collection(TestHost.DesktopCollection)]
public class OutlookCalendarTests
{
    [Fact]
    public void Groups_are_picked_by_the_first_category_with_the_default_as_fallback()
    {
        var groups = new OutlookGroups();
        // Before a default group is set, an unknown category throws instead of falling back.
        Assert.ThrowsAny<Exception>(() => groups.GetGroup("Work"));

        var work = new Group { DisplayName = "Work" };
        groups.Add(work);
        var first = new Group { DisplayName = "First calendar" };
        var second = new Group { DisplayName = "Second calendar" };
        groups.SetDefaultGroup(first);
        // Setting a second default replaces the first and removes it from the collection.
        groups.SetDefaultGroup(second);

        // Only the first category of a comma-separated list is matched.
        Assert.Same(work, groups.GetGroup("Work, Travel"));
        Assert.Same(second, groups.GetGroup("Travel"));
        Assert.Same(second, groups.GetGroup(""));
        Assert.DoesNotContain(first, groups);
    }

    [Fact]
    public void Day_view_reports_the_error_for_the_timeline_without_the_mail_client()
    {
        var host = TestHost.Load();
        var timeline = host.Timelines.Create(OutlookCalendarPlugin.TimelineTypeName, "Mail");

        var (result, error) = host.LoadDayView(timeline, new DateTime(2024, 5, 1), new DateTime(2024, 5, 2));

        // Not running, the mail client is started from its ProgID, which names no class here.
        Assert.Null(result);
        // The ProgID resolves to no type, and Activator.CreateInstance rejects the null in its
        // parameter named "type".
        Assert.Equal("type", Assert.IsType<ArgumentNullException>(error).ParamName);
    }
}
