/*
 * Entity classes for the master records: accounts, customers, suppliers and their extra locations,
 * warehouses, VAT codes, price groups, payment methods and types, cash categories, departments,
 * ticket types, users, CashBarrier and Balances rows. The file also holds the ServerSlave branch
 * list, the server's settings row and the event log. Most classes pair the key ID with a nullable
 * ServerID and a collection of the matching *ServerMap class, whose rows tie the record to
 * ServerSlave rows. AccountingAccounts instead collects the Customers, Suppliers, VAT and
 * Warehouses that reference it. Every navigation collection starts as an empty HashSet, and every
 * date is a long except Events.Timestamp.
 */
using System;
using System.Collections.Generic;

namespace DbManager.DbOperatons
{
    public class AccountingAccounts
    {
        public long ID { get; set; }
        /// <summary>
        /// Nullable and separate from ID, so a row can be saved before it has a ServerID. Most
        /// classes below repeat this ID and ServerID pair.
        /// </summary>
        public long? ServerID { get; set; }
        public string AccountingAccount { get; set; }
        public string AccountingAccountShort { get; set; }
        public string Description { get; set; }
        public bool BySystem { get; set; }
        public bool IsSubAccount { get; set; }
        /// <summary>
        /// A non-nullable long even when IsSubAccount is false, so a top-level account still stores
        /// a number here, 0 by default. Nothing in this class ties the two fields together.
        /// </summary>
        public long MainAccountID { get; set; }
        public double Value { get; set; }
        public string CreatedBy { get; set; }
        public long CreationDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
        /// <summary>
        /// These four collections mirror the AccountingAccounts reference held by Customers,
        /// Suppliers, VAT and Warehouses. None of these classes overrides Equals or GetHashCode, so
        /// the HashSet compares by reference. Adding one instance twice keeps one copy, while two
        /// separate objects with the same ID are both kept.
        /// </summary>
        public virtual ICollection<Customers> Customers { get; set; } = new HashSet<Customers>();
        public virtual ICollection<Suppliers> Suppliers { get; set; } = new HashSet<Suppliers>();
        public virtual ICollection<VAT> VAT { get; set; } = new HashSet<VAT>();
        public virtual ICollection<Warehouses> Warehouses { get; set; } = new HashSet<Warehouses>();
    }

    public class Customers
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public string Customer { get; set; }
        public string Cod { get; set; }
        public string RagioneSociale { get; set; }
        public string ComercialDescription { get; set; }
        /// <summary>
        /// Customers has both a nullable AccountingAccountID and a non-nullable CustomerAccount.
        /// Suppliers, Warehouses and VAT carry only SubAccountingAccount beside their
        /// AccountingAccounts navigation.
        /// </summary>
        public long? AccountingAccountID { get; set; }
        public long CustomerAccount { get; set; }
        public long? PaymentTypeID { get; set; }
        public long? PriceGroupID { get; set; }
        public double Points { get; set; }
        public double AdditionalCostMaxPerc { get; set; }
        /// <summary>
        /// Spelled Addres here, while Suppliers and OtherLocations use Address. A query written
        /// across these classes must use each spelling.
        /// </summary>
        public string Addres { get; set; }
        public string City { get; set; }
        public double AgentCommission { get; set; }
        public string AreaMarketing { get; set; }
        public long? MarketingID { get; set; }
        public string BFB_Business { get; set; }
        public string BFB_Status { get; set; }
        public string Currency { get; set; }
        public bool CustomerBlocked { get; set; }
        public bool CustomerClosed { get; set; }
        public string CustomerPaymentCode { get; set; }
        public string Desks { get; set; }
        public double Discounts { get; set; }
        public string Email { get; set; }
        public string Fax { get; set; }
        public string FiscalCode { get; set; }
        public string Language { get; set; }
        public string NomeLinguaggio { get; set; }
        public string NrProvCompetence { get; set; }
        public string MethodAdditionalCostList { get; set; }
        public bool Rated { get; set; }
        public bool Rebilling { get; set; }
        /// <summary>
        /// Rebilling and RebillingFor appear on Suppliers with the same types. NO_Rebilling exists
        /// only on Suppliers.
        /// </summary>
        public long? RebillingFor { get; set; }
        public string sc_Branch { get; set; }
        public string Sl_Branch { get; set; }
        public string SecondaryPhone { get; set; }
        public string TelCustomer { get; set; }
        public string User { get; set; }
        public string VATNumber { get; set; }
        public string Website { get; set; }
        /// <summary>
        /// UploadDate and WriteDate are nullable, unlike UpdateDate, so they can stay unset on a
        /// row that has been updated.
        /// </summary>
        public long? UploadDate { get; set; }
        public long? WriteDate { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Customers and Suppliers name this column CreatedDate, while the other classes that track
        /// their creator use CreationDate. Shared code cannot read both under one name.
        /// </summary>
        public long CreatedDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
        public virtual AccountingAccounts AccountingAccounts { get; set; }
        /// <summary>
        /// Starts as an empty set, so locations can be added to a new customer without a null
        /// check. Suppliers.OtherLocations holds the same class.
        /// </summary>
        public virtual ICollection<OtherLocations> OtherLocations { get; set; } = new HashSet<OtherLocations>();
        public virtual ICollection<CustomersServerMap> CustomersServerMap { get; set; } = new HashSet<CustomersServerMap>();
    }

    public class Suppliers
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public string Society { get; set; }
        public long SubAccountingAccount { get; set; }
        public long? DefaultPayment { get; set; }
        public double AdditionalCostMaxPerc { get; set; }
        public string Address { get; set; }
        public string AddressNo { get; set; }
        public string Bank { get; set; }
        public string Cell { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string Email { get; set; }
        public string Fax { get; set; }
        public string IBAN { get; set; }
        public bool ImportAsPackingSlip { get; set; }
        public string ImportsAlias { get; set; }
        public int Lead_Time { get; set; }
        public bool NO_Rebilling { get; set; }
        public string PostalCode { get; set; }
        public string Province { get; set; }
        public bool Rebilling { get; set; }
        public long? RebillingFor { get; set; }
        public string Referent { get; set; }
        public string Tel { get; set; }
        public string VAT_Number { get; set; }
        public string WebSite { get; set; }
        public string CreatedBy { get; set; }
        public long CreatedDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
        public virtual AccountingAccounts AccountingAccounts { get; set; }
        public virtual ICollection<OtherLocations> OtherLocations { get; set; } = new HashSet<OtherLocations>();
        public virtual ICollection<SuppliersServerMap> SuppliersServerMap { get; set; } = new HashSet<SuppliersServerMap>();
    }

    public class OtherLocations
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        /// <summary>
        /// CustID and SuppID are both nullable, so Customers.OtherLocations and
        /// Suppliers.OtherLocations can share this class. Nothing here stops a row from setting
        /// both or neither.
        /// </summary>
        public long? CustID { get; set; }
        public long? SuppID { get; set; }
        public string Location { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string Province { get; set; }
        public string Country { get; set; }
        public string PostalCode { get; set; }
    }

    public class Warehouses
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        /// <summary>
        /// Warehouses carries ServerSlaveID besides ServerID, as ServerConfig does, so a warehouse
        /// can point directly at one branch apart from its WarehousesServerMap rows.
        /// </summary>
        public long? ServerSlaveID { get; set; }
        public string Warehouse { get; set; }
        public long SubAccountingAccount { get; set; }
        public string CreatedBy { get; set; }
        public long CreationDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
        public virtual AccountingAccounts AccountingAccounts { get; set; }
        public virtual ICollection<WarehousesServerMap> WarehousesServerMap { get; set; } = new HashSet<WarehousesServerMap>();
    }

    public class VAT
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public string VatCode { get; set; }
        public double VatValue { get; set; }
        public long SubAccountingAccount { get; set; }
        public string CreatedBy { get; set; }
        public long CreationDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
        public virtual AccountingAccounts AccountingAccounts { get; set; }
        public virtual ICollection<VatServerMap> VatServerMap { get; set; } = new HashSet<VatServerMap>();
    }

    public class PriceGroups
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public string PriceGroup { get; set; }
        public bool Blocked { get; set; }
        public bool CanDiscount { get; set; }
        public bool CanPromo { get; set; }
        public string Currency { get; set; }
        public double MaxDiscountPercent { get; set; }
        public string CreatedBy { get; set; }
        public long CreationDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
        public virtual ICollection<PriceGroupServerMap> PriceGroupServerMap { get; set; } = new HashSet<PriceGroupServerMap>();
    }

    public class PaymentMethods
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public string PaymentMethod { get; set; }
        public string FattElettPaymentType { get; set; }
        /// <summary>
        /// UpdateDate is nullable here, and in PaymentTypes, CashCategories and Departments, while
        /// most other master classes keep a non-nullable UpdateDate with CreatedBy and UpdateBy.
        /// </summary>
        public long? UpdateDate { get; set; }
        public virtual ICollection<PaymentMethodsServerMap> PaymentMethodsServerMap { get; set; } = new HashSet<PaymentMethodsServerMap>();
    }

    public class PaymentTypes
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public string PaymentType { get; set; }
        /// <summary>
        /// A plain long, not a PaymentMethods reference, because this class has no navigation to
        /// that class.
        /// </summary>
        public long PaymentMethods { get; set; }
        public bool AutoClosed { get; set; }
        /// <summary>
        /// BeforeFirstRate, BetweenRate and NumberRates are plain ints with no bounds checked in
        /// this class, so zero or negative values are stored as given.
        /// </summary>
        public int BeforeFirstRate { get; set; }
        public int BetweenRate { get; set; }
        public bool EndMonth { get; set; }
        public int NumberRates { get; set; }
        public long? UpdateDate { get; set; }
        public virtual ICollection<PaymentTypesServerMap> PaymentTypesServerMap { get; set; } = new HashSet<PaymentTypesServerMap>();
    }

    public class CashCategories
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public string Name { get; set; }
        public string ImagePath { get; set; }
        public string Color { get; set; }
        public int CashOrder { get; set; }
        /// <summary>
        /// VatID is a plain long with no VAT navigation, so loading a category does not load its
        /// VAT row.
        /// </summary>
        public long VatID { get; set; }
        public long? UpdateDate { get; set; }
        public virtual ICollection<CashCategoriesServerMap> CashCategoriesServerMap { get; set; } = new HashSet<CashCategoriesServerMap>();
    }

    public class Departments
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public string Department { get; set; }
        public string DepartmentId { get; set; }
        /// <summary>
        /// CostEnhancement and CostEnhancementParam are both nullable, so a department can leave
        /// them unset. ItemSellType and ItemType are required ints.
        /// </summary>
        public int? CostEnhancement { get; set; }
        public double? CostEnhancementParam { get; set; }
        public bool EnabledTicket { get; set; }
        public bool EnabledTicketDiscount { get; set; }
        public int ItemSellType { get; set; }
        public int ItemType { get; set; }
        public long? UpdateDate { get; set; }
        public virtual ICollection<DepartmentsServerMap> DepartmentsServerMap { get; set; } = new HashSet<DepartmentsServerMap>();
    }

    public class TicketsType
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public double ValueForTicket { get; set; }
        public string CreatedBy { get; set; }
        public long CreationDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
        public virtual ICollection<TicketsTypeServerMap> TicketsTypeServerMap { get; set; } = new HashSet<TicketsTypeServerMap>();
    }

    public class Users
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string Email { get; set; }
        public string Cell { get; set; }
        public string Info { get; set; }
        public int UserLevel { get; set; }
        public string CashPriviledges { get; set; }
        public double MaxDiscountOperator { get; set; }
        public double MaxIncrementOperator { get; set; }
        public string IpV4Address { get; set; }
        public string CreatedBy { get; set; }
        public long CreationDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
        public virtual ICollection<UsersServerMap> UsersServerMap { get; set; } = new HashSet<UsersServerMap>();
    }

    public class CashBarrier
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        /// <summary>
        /// Warehouse is a non-nullable long here, while Balances.WarehouseID is nullable. Both
        /// classes also expose a Warehouses navigation.
        /// </summary>
        public long Warehouse { get; set; }
        public string CashCode { get; set; }
        public string CashName { get; set; }
        public int CashType { get; set; }
        public string Address { get; set; }
        public string Description { get; set; }
        public string SerialNo { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// State is a nullable int both here and on Balances, kept separate from the Enabled and
        /// Active flags.
        /// </summary>
        public int? State { get; set; }
        public string CreatedBy { get; set; }
        public long CreationDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
        public virtual Warehouses Warehouses { get; set; }
    }

    public class Balances
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public long? WarehouseID { get; set; }
        public long? PriceGroupId { get; set; }
        public string Balance { get; set; }
        public string BalanceBrand { get; set; }
        public string BalanceGroup { get; set; }
        public string IpBalance { get; set; }
        public string Mask { get; set; }
        public string MaskOnBag { get; set; }
        public string PathBag { get; set; }
        public int PluMax { get; set; }
        public bool SlaveBalance { get; set; }
        public int TypeOperation { get; set; }
        public bool Active { get; set; }
        public int? State { get; set; }
        public string CreatedBy { get; set; }
        public long CreationDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
        public virtual Warehouses Warehouses { get; set; }
        /// <summary>
        /// Holds the BalancesTextList rows whose BalancesID points at this balance. Like the other
        /// collections, it starts empty.
        /// </summary>
        public virtual ICollection<BalancesTextList> BalancesTextList { get; set; } = new HashSet<BalancesTextList>();
    }

    public class BalancesTextList
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public long BalancesID { get; set; }
        /// <summary>
        /// TextListID is an int, not a long like the other ids in these classes.
        /// </summary>
        public int TextListID { get; set; }
        public string TextList { get; set; }
        public string TextListDescription { get; set; }
    }

    public class ServerSlave
    {
        public long ID { get; set; }
        /// <summary>
        /// Spelled ServerId with a lower-case d here, unlike ServerID in the other classes, so code
        /// matching on that name must handle both.
        /// </summary>
        public long? ServerId { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// LastImport and LastSentData are nullable, so a new branch starts with neither set.
        /// </summary>
        public long? LastImport { get; set; }
        public long? LastSentData { get; set; }
        /// <summary>
        /// One nullable time for each of ItemStocks, ItemValueStocks, ItemPriceHistory, ItemsCost
        /// and ItemLotsAndExpirations, each of which has its own UpdateDate. A null marks a table
        /// for which no time has been recorded for this branch.
        /// </summary>
        public long? ItemStocksUpdateTime { get; set; }
        public long? ItemValueStocksUpdateTime { get; set; }
        public long? ItemPriceHistoryUpdateTime { get; set; }
        public long? ItemsCostUpdateTime { get; set; }
        public long? ItemLotsAndExpirationsUpdateTime { get; set; }
    }

    // The server's own settings row (read by DbManager.GetServerConfig into ServerConfigModel).
    public class ServerConfig
    {
        public long ID { get; set; }
        public int ServerType { get; set; }
        /// <summary>
        /// Nullable, so a server row can exist without naming a ServerSlave.
        /// </summary>
        public long? ServerSlaveID { get; set; }
        public string AddressHO { get; set; }
        public string DbAddressHO { get; set; }
        public string DbNameHO { get; set; }
        public bool BreakdownBuyCosts { get; set; }
        public bool SellImportAutoConfirm { get; set; }
        public long VatsAccount { get; set; }
    }

    // Event rows stored by DbManager.AddOrUpdateEvent (EventModel); the string arrays are kept joined.
    public class Events
    {
        public long ID { get; set; }
        public string HeaderKey { get; set; }
        public string HeaderParams { get; set; }
        public string BodyKey { get; set; }
        public string BodyParams { get; set; }
        public int Priority { get; set; }
        public bool Checked { get; set; }
        /// <summary>
        /// The only DateTime among these entities. Every other date is a long.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }
}
