namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// A calendar in the wizard's list, checked when it is chosen.
    /// </summary>
    public class Office365CalendarViewModelItem
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool IsChecked { get; set; }

        public System.Windows.Media.Color CalendarColor { get; set; }
    }
}
