// Stand-in for the host's application settings: string values by key (the host stand-in takes
// them from --setting KEY=VALUE), the data folder, and change notification.
using System.Collections.Concurrent;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public static class AppSettingsKeys
    {
        public const string IsEnabled = "IsEnabled";
    }

    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);

        string DataDir();
    }

    public class GlobalAppSettings(string dataDir, IEnumerable<KeyValuePair<string, string>> values)
    {
        private readonly ConcurrentDictionary<string, string> _values = new(values);
        private event Action<IGlobalAppSettingsSnapshot> Changed;

        public IGlobalAppSettingsSnapshot GetSnapshot() => new Snapshot(dataDir, new Dictionary<string, string>(_values));

        /// <summary>Calls the handler with a new snapshot on each change; a failing handler is logged.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            Action<IGlobalAppSettingsSnapshot> handler = snapshot =>
            {
                try
                {
                    onChanged(snapshot);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
            };
            Changed += handler;
            return new Subscription(() => Changed -= handler);
        }

        public void Set(string key, string value)
        {
            _values[key] = value;
            Changed?.Invoke(GetSnapshot());
        }

        private sealed class Snapshot(string dataDir, Dictionary<string, string> values) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string key)
            {
                if (!values.TryGetValue(key, out var text))
                {
                    return default;
                }

                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return (T)Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
            }

            public string DataDir() => dataDir;
        }

        private sealed class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }
}
