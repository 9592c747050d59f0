/*
 * Entity classes for stock and accounting movements, and for the per-item, per-warehouse figures
 * kept beside them. The four *LeadgerEntry classes each record one movement tied to a document,
 * and optionally to a document line, with an int type code and a Processed or Closed flag. The
 * five stock, value, cost, lot and price-history classes each carry an UpdateDate, matching the
 * five *UpdateTime columns of ServerSlave. Every date here is a long, not a DateTime. Every
 * quantity and value is a double, so fractional amounts are allowed.
 */
namespace DbManager.DbOperatons
{
    public class ItemLeadgerEntry
    {
        public long ID { get; set; }
        public long DocumentId { get; set; }
        public long? DocumentLineId { get; set; }
        public long ItemId { get; set; }
        public long WarehouseId { get; set; }
        public long? SupplierId { get; set; }
        public long? Variant1 { get; set; }
        public long? Variant2 { get; set; }
        public int EntryType { get; set; }
        public long EntryDate { get; set; }
        public double Quantity { get; set; }
        public string Lot { get; set; }
        public long? Expirations { get; set; }
        public bool BillOfMaterial { get; set; }
        public bool Processed { get; set; }
        public virtual Items Items { get; set; }
    }

    public class ItemValueLeadgerEntry
    {
        public long ID { get; set; }
        /// <summary>
        /// Nullable, unlike ItemLeadgerEntry.DocumentId, so a value movement may exist with no
        /// document. createItemValueLedgerEntry copies it as it is, null included.
        /// </summary>
        public long? DocumentId { get; set; }
        public long? DocumentLineId { get; set; }
        public long ItemId { get; set; }
        public long WarehouseId { get; set; }
        public long? SupplierId { get; set; }
        public int EntryValueType { get; set; }
        public long EntryDate { get; set; }
        public double Quantity { get; set; }
        /// <summary>
        /// createItemValueLedgerEntry divides Quantity and Value by the same divider, so their
        /// ratio is kept. For example, Quantity 12 and Value 30 with divider 4 become 3 and 7.5,
        /// and the ratio stays 2.5.
        /// </summary>
        public double Value { get; set; }
        public bool BillOfMaterial { get; set; }
        /// <summary>
        /// Copies made by createItemValueLedgerEntry always have this set to true, whatever the
        /// source entry holds.
        /// </summary>
        public bool Processed { get; set; }
        public virtual DocumentLines DocumentLines { get; set; }
        /// <summary>
        /// createItemValueLedgerEntry reads this navigation first and falls back to
        /// db.Items.Find(ItemId) when it is null, so an entry built without its item loaded still
        /// resolves.
        /// </summary>
        public virtual Items Items { get; set; }
        public virtual Warehouses Warehouses { get; set; }
    }

    public class AccountingLeadgerEntry
    {
        public long ID { get; set; }
        public long AccountingId { get; set; }
        public long DocumentId { get; set; }
        public long EntryDate { get; set; }
        public double ValueLine { get; set; }
        /// <summary>
        /// Uses Closed where the item and point ledgers use Processed, and ValueLine where the
        /// value ledger uses Value.
        /// </summary>
        public bool Closed { get; set; }
    }

    public class PointFidelityLeadgerEntry
    {
        public long ID { get; set; }
        public long? CustomerId { get; set; }
        public long DocumentId { get; set; }
        public long? DocumentLineId { get; set; }
        public long WarehouseId { get; set; }
        public int PointEntryType { get; set; }
        public long EntryDate { get; set; }
        public double Quantity { get; set; }
        public bool Processed { get; set; }
    }

    /// <summary>
    /// Carries Variant1 and Variant2 like ItemLeadgerEntry, so quantity rows can be split by
    /// variant. ItemValueStocks has no variant columns, so its rows cannot be split that way.
    /// </summary>
    public class ItemStocks
    {
        public long ID { get; set; }
        public long ItemId { get; set; }
        public long WarehouseId { get; set; }
        public long? Variant1 { get; set; }
        public long? Variant2 { get; set; }
        public double Quantity { get; set; }
        public long UpdateDate { get; set; }
        public virtual Items Items { get; set; }
    }

    public class ItemValueStocks
    {
        public long ID { get; set; }
        public long ItemId { get; set; }
        public long WarehouseId { get; set; }
        public double Quantity { get; set; }
        public double Value { get; set; }
        public long UpdateDate { get; set; }
    }

    public class ItemsCost
    {
        public long ID { get; set; }
        public long ItemId { get; set; }
        public long WarehouseId { get; set; }
        public double AvgCost { get; set; }
        public double LastCost { get; set; }
        /// <summary>
        /// ListCost is nullable while AvgCost and LastCost are not, so a cost row can exist without
        /// a list cost.
        /// </summary>
        public double? ListCost { get; set; }
        public double TotalQuantity { get; set; }
        public long UpdateDate { get; set; }
    }

    public class ItemLotsAndExpirations
    {
        public long ID { get; set; }
        public long ItemId { get; set; }
        public long WarehouseId { get; set; }
        public long? DocumentLineId { get; set; }
        public long? SupplierId { get; set; }
        public string Lot { get; set; }
        /// <summary>
        /// Expiration is a non-nullable long here, while ItemLeadgerEntry.Expirations is nullable,
        /// so a movement without an expiration has no null to copy into this column.
        /// </summary>
        public long Expiration { get; set; }
        public long DateRecived { get; set; }
        public double Quantity { get; set; }
        /// <summary>
        /// QuantityRemains sits beside the received Quantity, so a lot row can show how much of
        /// what arrived is left. Closed is a separate flag and is not derived from it in this
        /// class.
        /// </summary>
        public double QuantityRemains { get; set; }
        public bool Closed { get; set; }
        public long UpdateDate { get; set; }
    }

    public class ItemPriceHistory
    {
        public long ID { get; set; }
        public long UpdateDate { get; set; }
    }

    public class RestaurantFormats
    {
        public long ID { get; set; }
        public double StockMultiplier { get; set; }
    }
}
