// Stand-in for the host's COM helpers. There is no COM here: running programs are objects
// registered under their ProgID.
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        /// <summary>The running programs, by ProgID (the host stand-in fills it from its desktop file).</summary>
        public static readonly Dictionary<string, object> RunningObjects = new(StringComparer.OrdinalIgnoreCase);

        public static object GetActiveObject(string progId) =>
            RunningObjects.TryGetValue(progId, out var running) ? running : throw new COMException("Operation unavailable", MK_E_UNAVAILABLE);
    }
}
