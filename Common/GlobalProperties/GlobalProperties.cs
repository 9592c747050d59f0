/*
 * Holds the one server-wide property object that the server functions share, and two string
 * extensions. The extensions fall back to head-office defaults when a database address or name is
 * blank.
 */
using Common.Helper;
using Common.Service.ServiceHelper;

namespace Common.GlobalProperties
{
    // Server-wide state shared by the server functions; the host sets it at start.
    public sealed class GlobalServerProperty
    {
        private static readonly object _lock = new object();
        private static GlobalServerProperty _instance;

        private GlobalServerProperty()
        {
        }

        public static GlobalServerProperty Instance()
        {
            lock (_lock)
            {
                // The lock makes sure only one instance is created even when several threads ask
                // at start; every caller gets that same object.
                return _instance ??= new GlobalServerProperty();
            }
        }

        /// <summary>
        /// The volatile field lets a change of the maintenance flag by one thread be seen by others
        /// without taking a lock.
        /// </summary>
        private volatile bool _inMaintenance;
        public bool InMaintenance { get => _inMaintenance; set => _inMaintenance = value; }
        public HeadOfficeClient Client { get; set; }
        public string ItemsImageFolder { get; set; }
        public string CashCategoryImageFolder { get; set; }
    }

    public static class GlobalStaticMethods
    {
        public static string DbAddressOrDefault(this string dbAddress, string addressHO)
        {
            return string.IsNullOrWhiteSpace(dbAddress) ? addressHO : dbAddress;
        }

        public static string DbNameOrDefault(this string dbNameHO)
        {
            // A blank name reads the DefaultHoDatabaseName setting, which is null if that key was
            // never loaded.
            return string.IsNullOrWhiteSpace(dbNameHO) ? AppSettings.Get("DefaultHoDatabaseName") : dbNameHO;
        }
    }
}
