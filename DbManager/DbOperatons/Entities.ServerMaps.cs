/*
 * Link classes, each pairing one master row with one ServerSlave row. Every class holds its own
 * ID, the master row's ID in a column named after the master class plus ID, and ServerSlaveID.
 * They carry only scalar ids, with no navigation to either side, so reading a map row loads
 * neither the master row nor the branch.
 */
namespace DbManager.DbOperatons
{
    // Which branch (ServerSlave) receives which master row.
    public class CashCategoriesServerMap
    {
        public long ID { get; set; }
        public long CashCategoriesID { get; set; }
        /// <summary>
        /// ServerSlaveID is a non-nullable long in every map class, so a map row always stores a
        /// branch id, 0 by default.
        /// </summary>
        public long ServerSlaveID { get; set; }
    }

    public class CustomersServerMap
    {
        public long ID { get; set; }
        public long CustomersID { get; set; }
        public long ServerSlaveID { get; set; }
    }

    public class DepartmentsServerMap
    {
        public long ID { get; set; }
        public long DepartmentsID { get; set; }
        public long ServerSlaveID { get; set; }
    }

    public class GroupsServerMap
    {
        public long ID { get; set; }
        public long GroupsID { get; set; }
        public long ServerSlaveID { get; set; }
    }

    public class ItemsServerMap
    {
        public long ID { get; set; }
        public long ItemsID { get; set; }
        public long ServerSlaveID { get; set; }
    }

    public class PaymentMethodsServerMap
    {
        public long ID { get; set; }
        public long PaymentMethodsID { get; set; }
        public long ServerSlaveID { get; set; }
    }

    public class PaymentTypesServerMap
    {
        public long ID { get; set; }
        public long PaymentTypesID { get; set; }
        public long ServerSlaveID { get; set; }
    }

    public class PriceGroupServerMap
    {
        public long ID { get; set; }
        /// <summary>
        /// The column is PriceGroupsID, after the PriceGroups class, although the map class itself
        /// is named PriceGroupServerMap.
        /// </summary>
        public long PriceGroupsID { get; set; }
        public long ServerSlaveID { get; set; }
    }

    public class SellPromoServerMap
    {
        public long ID { get; set; }
        public long SellPromoID { get; set; }
        public long ServerSlaveID { get; set; }
    }

    public class SuppliersServerMap
    {
        public long ID { get; set; }
        public long SuppliersID { get; set; }
        public long ServerSlaveID { get; set; }
    }

    public class TicketsTypeServerMap
    {
        public long ID { get; set; }
        public long TicketsTypeID { get; set; }
        public long ServerSlaveID { get; set; }
    }

    public class UsersServerMap
    {
        public long ID { get; set; }
        public long UsersID { get; set; }
        public long ServerSlaveID { get; set; }
    }

    public class VatServerMap
    {
        public long ID { get; set; }
        /// <summary>
        /// VATID keeps the upper-case spelling of the VAT class rather than following
        /// VatServerMap's own casing.
        /// </summary>
        public long VATID { get; set; }
        public long ServerSlaveID { get; set; }
    }

    public class WarehousesServerMap
    {
        public long ID { get; set; }
        public long WarehousesID { get; set; }
        public long ServerSlaveID { get; set; }
    }
}
