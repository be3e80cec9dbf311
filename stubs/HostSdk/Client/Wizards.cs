// Stand-in for the host's wizard and view types (WPF: compiled, not run here), the members the parts call.
using System.ComponentModel;

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>No translations are here: a key is its own text.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand(Action execute)
    {
        public bool CanExecute { get; set; } = true;
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    public static class ViewHelper
    {
        public static void ShowError(object windowHost, Exception exception) => System.Windows.MessageBox.Show(exception?.Message ?? "");

        public static void ShowMessage(System.Windows.Window owner, string title, string message, MessageButtons buttons) =>
            System.Windows.MessageBox.Show(owner, message, title);
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    using Finkit.ManicTime.Client.Views;
    using Finkit.ManicTime.Plugins.Timelines;

    public class ViewControl : System.Windows.Controls.UserControl
    {
    }

    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }

        public void AddTimeline(Timeline timeline)
        {
        }

        public void UpdateTimeline(Timeline timeline)
        {
        }
    }

    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }
        public TState State { get; set; }
        public object WindowHost { get; set; }

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public virtual Task<bool> CanMoveToNextPage() => Task.FromResult(true);

        public abstract WizardModel<TState> GetNextPage();

        public abstract bool IsLastPage { get; }

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result)
        {
        }

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
