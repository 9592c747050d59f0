/*
 * Holds a server's configuration: its role as head office or slave, the head office's addresses
 * and database name, and two behaviour flags.
 */
using Common.Enum;

namespace Common.Model
{
    public class ServerConfigModel
    {
        public ServerType ServerType { get; set; }
        public string AddressHO { get; set; }
        public string DbAddressHO { get; set; }
        public string DbNameHO { get; set; }
        public long? ServerSlaveID { get; set; }
        public bool SellImportAutoConfirm { get; set; }
        public bool BreakdownBuyCosts { get; set; }
    }
}
