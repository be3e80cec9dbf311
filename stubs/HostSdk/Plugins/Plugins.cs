// Stand-in for the host's plug-in loading types: the members the parts call.
namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks a class that the host creates once the parts' services are registered.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        /// <summary>What the host knows of the part (the host stand-in: its assembly name).</summary>
        public object Spec { get; set; }

        /// <summary>The folder the part's assembly was loaded from.</summary>
        public string AssemblyDir { get; set; }

        /// <summary>The part's own folder under the host's data folder.</summary>
        public string ContentDir { get; set; }
    }
}
