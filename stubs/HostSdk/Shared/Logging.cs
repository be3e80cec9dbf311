// Stand-in for the host's application log: writes each entry as a line to standard error.
using System.Text.RegularExpressions;

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteInfo(string message, params object[] args) => Write("INFO", message, args);

        public static void WriteError(string message, params object[] args) => Write("ERROR", message, args);

        public static void WriteError(Exception exception) => Write("ERROR", exception.ToString(), []);

        private static void Write(string level, string message, object[] args)
        {
            // Placeholders, positional ({0}) or named ({name}), take the arguments in order.
            var index = 0;
            var text = args.Length == 0 ? message : Regex.Replace(message, @"\{[^{}]+\}", m => index < args.Length ? $"{args[index++]}" : m.Value);
            Console.Error.WriteLine($"{DateTime.Now:O} {level} {text}");
        }
    }
}
