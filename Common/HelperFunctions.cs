using System;
using System.Data.Common;
using Common.Helper;

namespace Helper
{
    public static class HelperFunctions
    {
        // Command timeout in seconds from the "ServerTimeout" setting; null (provider default) when unset.
        public static int? GetServerTimeout(string ip)
        {
            var value = AppSettings.Get("ServerTimeout");
            return string.IsNullOrWhiteSpace(value) ? null : int.Parse(value.Trim());
        }

        // The back-office connection string pointed at the given server address (Host/Server replaced).
        public static string GetConnectionString(string ip)
        {
            var cs = AppSettings.Get("BoConnectionString") ?? throw new InvalidOperationException("Setting BoConnectionString is missing");
            if (string.IsNullOrWhiteSpace(ip)) return cs;
            var builder = new DbConnectionStringBuilder { ConnectionString = cs };
            builder.Remove("Server");
            builder["Host"] = ip.Trim();
            return builder.ConnectionString;
        }
    }
}
