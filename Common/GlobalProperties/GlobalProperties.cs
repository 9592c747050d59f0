using Common.Helper;
using Common.Service.ServiceHelper;

namespace Common.GlobalProperties
{
    // Server-wide state shared by the server functions. The first Instance() takes its defaults from
    // AppSettings (HeadOfficeUrl, ItemsImageFolder, CashCategoryImageFolder); the host may set them again.
    public sealed class GlobalServerProperty
    {
        private static readonly object _lock = new object();
        private static GlobalServerProperty _instance;

        private GlobalServerProperty()
        {
            var url = AppSettings.Get("HeadOfficeUrl");
            Client = string.IsNullOrWhiteSpace(url) ? null : new HeadOfficeClient(url);
            ItemsImageFolder = AppSettings.Get("ItemsImageFolder");
            CashCategoryImageFolder = AppSettings.Get("CashCategoryImageFolder");
        }

        public static GlobalServerProperty Instance()
        {
            lock (_lock)
            {
                return _instance ??= new GlobalServerProperty();
            }
        }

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
            return string.IsNullOrWhiteSpace(dbNameHO) ? AppSettings.Get("DefaultHoDatabaseName") : dbNameHO;
        }
    }
}
