/*
 * Entity classes for the Documents header and the rows that hang off it (DocumentLines,
 * CashOperations, MeatControl, Rates), plus the standalone GiftCards and Coupons. They hold no
 * logic: DatabaseEntities.OnModelCreating declares which key columns join which tables, and
 * lazy-loading proxies override the virtual navigations. Collections start as empty HashSets, so a
 * new header can take child rows before it is saved, and one SaveChanges inserts them all. Dates
 * and times are kept as long values, not DateTime.
 */
using System.Collections.Generic;

namespace DbManager.DbOperatons
{
    // Document header; file 6 keys it by Code + RetailStoreID, the other files by ID / ServerID.
    public class Documents
    {
        /// <summary>
        /// ID is the primary key by EF's naming convention, which ignores case. As a long key, the
        /// database generates it on insert, so new rows leave it at 0.
        /// </summary>
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public long? ServerSrvID { get; set; }
        public string Code { get; set; }
        public long? RetailStoreID { get; set; }
        public int Type { get; set; }
        /// <summary>
        /// Date and the other long time fields have no DateTime mapping, so the Npgsql timestamp
        /// switch in DatabaseEntities does not touch them.
        /// </summary>
        public long Date { get; set; }
        public bool Associated { get; set; }
        public bool Closed { get; set; }
        public bool Confirmed { get; set; }
        public bool? PartialInventory { get; set; }
        /// <summary>
        /// The keys from here to LoggedUserID are nullable, so each relationship is optional. A
        /// document with CustomerId null simply has no Customers row, and deleting a referenced row
        /// clears the key on tracked documents rather than deleting them.
        /// </summary>
        public long? CustomerId { get; set; }
        public long? SupplierId { get; set; }
        public long? WarehouseId { get; set; }
        /// <summary>
        /// WarehouseDestinationID feeds the Warehouses1 navigation; WarehouseId feeds Warehouses.
        /// </summary>
        public long? WarehouseDestinationID { get; set; }
        public long? OtherLocationID { get; set; }
        public long? PaymentType { get; set; }
        public long? LoggedUserID { get; set; }
        /// <summary>
        /// Amounts in this class are double, stored as double precision. DocumentLines and
        /// CashOperations also have decimal fields, stored as numeric, so C# arithmetic mixing the
        /// two needs an explicit cast.
        /// </summary>
        public double CashIn { get; set; }
        public double CashOut { get; set; }
        public double Credits { get; set; }
        public string Info { get; set; }
        public bool Paid { get; set; }
        public double PaymentBankCheck { get; set; }
        public double PaymentCash { get; set; }
        public double PaymentCoupon { get; set; }
        public double PaymentFidelity { get; set; }
        public double PaymentPos { get; set; }
        public double PaymentTicket { get; set; }
        public double Quotations { get; set; }
        public double Revenue { get; set; }
        public bool Reverted { get; set; }
        public bool TicketForInvoice { get; set; }
        public double Total { get; set; }
        public double TotalCost { get; set; }
        public double TotalDiscount { get; set; }
        public double TotalDiscountHeader { get; set; }
        public double TotalDiscountRow { get; set; }
        public double TotalItems { get; set; }
        public double TotalNoVat { get; set; }
        public double TotalPoint { get; set; }
        public double TotalRow { get; set; }
        public double TotalTicketInvoice { get; set; }
        public double TotalToPaid { get; set; }
        public string ClientsTrdrForm { get; set; }
        public long? PosID { get; set; }
        public string Serie { get; set; }
        public string TimeZone { get; set; }
        public string ZKey { get; set; }
        public string CreatedBy { get; set; }
        public long CreationDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
        /// <summary>
        /// Virtual so the proxy can load the row on first access while
        /// ChangeTracker.LazyLoadingEnabled is true. On a context built with it off, the property
        /// stays null unless loaded with Include or explicitly.
        /// </summary>
        public virtual Customers Customers { get; set; }
        public virtual Suppliers Suppliers { get; set; }
        public virtual Warehouses Warehouses { get; set; }
        public virtual Warehouses Warehouses1 { get; set; }
        public virtual OtherLocations OtherLocations { get; set; }
        public virtual PaymentTypes PaymentTypes { get; set; }
        public virtual Users LoggedUser { get; set; }
        /// <summary>
        /// Deleting the header deletes DocumentLines, CashOperations and MeatControl with it; Rates
        /// only get their DocumentsID cleared.
        /// </summary>
        public virtual ICollection<DocumentLines> DocumentLines { get; set; } = new HashSet<DocumentLines>();
        public virtual ICollection<CashOperations> CashOperations { get; set; } = new HashSet<CashOperations>();
        public virtual ICollection<MeatControl> MeatControl { get; set; } = new HashSet<MeatControl>();
        public virtual ICollection<Rates> Rates { get; set; } = new HashSet<Rates>();
    }

    /// <summary>
    /// DocumentId names the owning header, with cascade delete. RefDocId reaches another document
    /// through Documents1; ItemId, CustomerID, CashId, ReferenceId and TicketsTypeID each join one
    /// table, and Variant1 and Variant2 join ItemVariantLine.
    /// </summary>
    public class DocumentLines
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public long? DocumentId { get; set; }
        public string Code { get; set; }
        public long? RetailStoreID { get; set; }
        /// <summary>
        /// LineId, DocLineTicketId, DocLineDetId, FormatId, SupItemID, SupMUID and PaymentMethodID
        /// join nothing in the model. They are plain columns with no foreign key.
        /// </summary>
        public long? LineId { get; set; }
        public int SortOrder { get; set; }
        public int LineType { get; set; }
        public bool Closed { get; set; }
        public bool Confirmed { get; set; }
        public long? ItemId { get; set; }
        public long? Variant1 { get; set; }
        public long? Variant2 { get; set; }
        public long? CustomerID { get; set; }
        public long? CashId { get; set; }
        public long? RefDocId { get; set; }
        public long? ReferenceId { get; set; }
        public long? TicketsTypeID { get; set; }
        public long? DocLineTicketId { get; set; }
        public long? DocLineDetId { get; set; }
        public long FormatId { get; set; }
        public double Quantity { get; set; }
        public double PriceUnit { get; set; }
        public double BaseUnitPrice { get; set; }
        public double TotalCost { get; set; }
        public double TotalLine { get; set; }
        public double TotalLineNoVat { get; set; }
        public double TotalDiscount { get; set; }
        public double TotalItemTicket { get; set; }
        public double TotalRowTicket { get; set; }
        public double TotalTicketInvoice { get; set; }
        public double VatValue { get; set; }
        public double? Points { get; set; }
        public long? Expiration { get; set; }
        public string Lot { get; set; }
        public double CashIn { get; set; }
        public double CashOut { get; set; }
        public double Credits { get; set; }
        public long? DateTimeTicket { get; set; }
        public string Description { get; set; }
        public bool DiscountApplyed { get; set; }
        public string FidelityCard { get; set; }
        public string Info { get; set; }
        public bool IsVoid { get; set; }
        public double PaymentBankCheck { get; set; }
        public double PaymentCash { get; set; }
        public double PaymentFidelity { get; set; }
        public double PaymentPos { get; set; }
        public double PaymentTicket { get; set; }
        public double Quotations { get; set; }
        public string TicketNo { get; set; }
        public string Barcode { get; set; }
        public string CheckDigitBarcode { get; set; }
        public string MainBarcode { get; set; }
        /// <summary>
        /// Qty, MainQty, MainSupQty, BonusQty and SupQuantity are decimal, stored as numeric, next
        /// to the double Quantity. MainSupQty and SupQuantity are nullable.
        /// </summary>
        public decimal Qty { get; set; }
        public decimal MainQty { get; set; }
        public decimal? MainSupQty { get; set; }
        public decimal BonusQty { get; set; }
        public decimal? SupQuantity { get; set; }
        public double Value { get; set; }
        public double MUValue { get; set; }
        public double NetValue { get; set; }
        public double DiscountValue { get; set; }
        public double TaxesValue { get; set; }
        public double FinalValue { get; set; }
        public double VAT { get; set; }
        public double DscValue { get; set; }
        public double DscPerc { get; set; }
        public double PointValue { get; set; }
        public double SupPointValue { get; set; }
        public double SupValue { get; set; }
        public double SupPercentage { get; set; }
        public int SupDay { get; set; }
        public long? SupItemID { get; set; }
        public long? SupMUID { get; set; }
        public int PriceType { get; set; }
        public int DiscountType { get; set; }
        public string Notes { get; set; }
        public bool IsCanceled { get; set; }
        public string Serie { get; set; }
        public long? DtTime { get; set; }
        public int ResturantLevel { get; set; }
        public long? PaymentMethodID { get; set; }
        public string MU { get; set; }
        public string MainMU { get; set; }
        public string MainSupMU { get; set; }
        public string CouponCode { get; set; }
        public string CreatedBy { get; set; }
        public long CreationDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
        /// <summary>
        /// Documents is the inverse of Documents.DocumentLines. Documents1 is the RefDocId document
        /// and has no inverse.
        /// </summary>
        public virtual Documents Documents { get; set; }
        public virtual Documents Documents1 { get; set; }
        public virtual Items Items { get; set; }
        public virtual Customers Customers { get; set; }
        public virtual CashBarrier CashBarrier { get; set; }
        public virtual SuppliersReference SuppliersReference { get; set; }
        public virtual TicketsType TicketsType { get; set; }
        public virtual ItemVariantLine ItemVariantLine { get; set; }
        public virtual ItemVariantLine ItemVariantLine1 { get; set; }
    }

    /// <summary>
    /// DocumentID names the owner, with cascade delete, and CashID the CashBarrier. There is no
    /// navigation back to Documents, so code that needs the header loads it by DocumentID.
    /// </summary>
    public class CashOperations
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public long? DocumentID { get; set; }
        public long? CashID { get; set; }
        public string Code { get; set; }
        public long? RetailStoreID { get; set; }
        public long? LineId { get; set; }
        public int SortOrder { get; set; }
        public string AdditionalInfo { get; set; }
        /// <summary>
        /// CashOperationID and PaymentMethodID are plain columns that the model joins to no table.
        /// </summary>
        public long? CashOperationID { get; set; }
        public double CashVariation { get; set; }
        public double CouponVariation { get; set; }
        public double CreditVariation { get; set; }
        public double FidelityVariation { get; set; }
        public double PosVariation { get; set; }
        public double TicketVariation { get; set; }
        public double TotalVariation { get; set; }
        public int OperationType { get; set; }
        public string Operator { get; set; }
        public long? PaymentMethodID { get; set; }
        /// <summary>
        /// The four value fields are decimal (numeric), while the Variation fields above are
        /// double.
        /// </summary>
        public decimal NetValue { get; set; }
        public decimal TaxesValue { get; set; }
        public decimal FinalValue { get; set; }
        public decimal PaidValue { get; set; }
        public long CreationDate { get; set; }
        public virtual CashBarrier CashBarrier { get; set; }
    }

    /// <summary>
    /// DocumentId is the only link to the owning document, as no navigation to Documents exists.
    /// Rows are deleted along with their document.
    /// </summary>
    public class MeatControl
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public long? DocumentId { get; set; }
        public string Code { get; set; }
        public long? RetailStoreID { get; set; }
        public long? LineId { get; set; }
        public int SortOrder { get; set; }
        public string BreedingCode { get; set; }
        public long? DateOfSlaughter { get; set; }
        public string EarTag { get; set; }
        public string Lot { get; set; }
        public string MeatType { get; set; }
        public string ProductDescription { get; set; }
        public string Slaughterhouse { get; set; }
        public decimal Quantity { get; set; }
        public decimal Width { get; set; }
        public decimal Height { get; set; }
        public decimal Weight { get; set; }
        public int BoxesNumber { get; set; }
    }

    public class Rates
    {
        public long ID { get; set; }
        /// <summary>
        /// The key is optional and paired with the Documents navigation. When the rates are
        /// tracked, deleting their document clears DocumentsID instead of deleting them. ItemID and
        /// CollaboratorId are plain columns.
        /// </summary>
        public long? DocumentsID { get; set; }
        public string Code { get; set; }
        public long? RetailStoreID { get; set; }
        public long? ItemID { get; set; }
        public long? CollaboratorId { get; set; }
        public long Date { get; set; }
        public int InOutRate { get; set; }
        public double Rate { get; set; }
        public string RateNotes { get; set; }
        public string UserCode { get; set; }
        public long UpdateDate { get; set; }
        public virtual Documents Documents { get; set; }
    }

    /// <summary>
    /// No relationship is configured for this class. CustomerID, GiftCardsTypeID and ItemID are
    /// plain columns without foreign keys, since EF infers a relationship only from a navigation or
    /// explicit configuration.
    /// </summary>
    public class GiftCards
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public string CardCode { get; set; }
        public long? CustomerID { get; set; }
        public long? GiftCardsTypeID { get; set; }
        public long? ItemID { get; set; }
        public double Value { get; set; }
        public double Amount { get; set; }
        public double Spent { get; set; }
        public bool Closed { get; set; }
        public bool Expired { get; set; }
        public string Info { get; set; }
        public int RedeemMonths { get; set; }
        public int UsageType { get; set; }
        public long? ValidityFrom { get; set; }
        public long? ValidityTo { get; set; }
        public long UpdateDate { get; set; }
    }

    /// <summary>
    /// Coupons also stands alone. ItemJournalID, TicketConsumer and TicketProducer are plain long
    /// columns that the model joins to no table.
    /// </summary>
    public class Coupons
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public string Code { get; set; }
        public string VoucherCode { get; set; }
        public string Description { get; set; }
        public bool Active { get; set; }
        public bool Consumed { get; set; }
        public bool Expired { get; set; }
        public bool Mandatory { get; set; }
        public int DiscountType { get; set; }
        public double DiscountValue { get; set; }
        public long? ItemJournalID { get; set; }
        public int UsageType { get; set; }
        public long? TicketConsumer { get; set; }
        public long? TicketProducer { get; set; }
        public long? ValidFrom { get; set; }
        public long? ValidTo { get; set; }
        public long? ValidityFrom { get; set; }
        public long? ValidityTo { get; set; }
        public double Value { get; set; }
        public double Amount { get; set; }
        public double ValueConsumed { get; set; }
        public long UpdateDate { get; set; }
    }
}
