// Stand-in for the host's logger adapter: writes each line to standard output.
using System;
using AddOn.Interfaces.V1;

namespace HostStandIns
{
    public sealed class ConsoleLogger : ILoggerAdapterV1
    {
        public void Error(string addonId, int addonVersion, string message) => Write("ERROR", addonId, addonVersion, message);
        public void Warn(string addonId, int addonVersion, string message) => Write("WARN", addonId, addonVersion, message);
        public void Info(string addonId, int addonVersion, string message) => Write("INFO", addonId, addonVersion, message);
        public void Debug(string addonId, int addonVersion, string message) => Write("DEBUG", addonId, addonVersion, message);

        private static void Write(string level, string addonId, int addonVersion, string message)
        {
            Console.WriteLine($"[{level}] {addonId} v{addonVersion}: {message}");
        }
    }
}
