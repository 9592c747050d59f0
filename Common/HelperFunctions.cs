using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Common.Helper;

namespace Helper
{
    public static class HelperFunctions
    {
        // Command timeout in seconds from the "ServerTimeout" setting; null (provider default) when unset.
        public static int? GetServerTimeout(string ip)
        {
            var value = AppSettings.Get("ServerTimeout");
            if (string.IsNullOrWhiteSpace(value)) return null;
            if (!int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
                throw new FormatException($"Setting ServerTimeout is not a number of seconds: '{value}' (server {ip})");
            return seconds;
        }

        // The back-office connection string pointed at the given server address (Host/Server replaced).
        public static string GetConnectionString(string ip)
        {
            var cs = AppSettings.Get("BoConnectionString");
            if (cs == null) throw new InvalidOperationException("Setting BoConnectionString is missing");
            if (string.IsNullOrWhiteSpace(ip)) return cs;
            var parts = new List<KeyValuePair<string, string>>();
            foreach (var part in cs.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = part.IndexOf('=');
                if (eq <= 0) continue;
                parts.Add(new KeyValuePair<string, string>(part.Substring(0, eq).Trim(), part.Substring(eq + 1).Trim()));
            }
            var isHost = new Func<string, bool>(k => k.Equals("Host", StringComparison.OrdinalIgnoreCase) || k.Equals("Server", StringComparison.OrdinalIgnoreCase));
            parts.RemoveAll(p => isHost(p.Key));
            parts.Insert(0, new KeyValuePair<string, string>("Host", ip.Trim()));
            return string.Join(";", parts.Select(p => p.Key + "=" + p.Value));
        }
    }
}
