/*
 * Registers the calendar plugin's services with the dependency container. Each service is one
 * shared instance, except the wizard view model, which is created anew on every resolve.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // Office365Authentication takes Office365Credentials in its constructor, and the container
        // resolves it whatever the registration order.
        services.AddSingleton<Office365Authentication>();
        services.AddSingleton<Office365CalendarService>();
        services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
        services.AddSingleton<Office365Credentials>();
        services.AddSingleton<ExchangeCalendarDayViewLoader>();
        services.AddSingleton<ExchangeCalendarActivityFetcher>();
        services.AddSingleton<DataAccessApi>();
    }
}
