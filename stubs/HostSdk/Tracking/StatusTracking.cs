// Stand-in for the host's application status tracking types: the members the parts call.
namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
    public class ActiveProcess
    {
        public string ProcessName { get; set; }
        public int? ProductMajorPart { get; set; }
    }

    public enum ApplicationStatus
    {
        Ok,
        Private
    }

    public interface IApplicationStatusProvider
    {
        /// <summary>Null when the provider does not claim the process.</summary>
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    /// <summary>Reads a document from a window through UI Automation.</summary>
    public interface IAutomationDocumentRetreiver
    {
        bool TestRules(nint windowHandle);

        DocumentInfo GetDocumentFromProcess(nint windowHandle);
    }
}
