/*
 * Entity classes for the item catalogue: Items with its barcodes, bills of materials, PLU and
 * price rows, supplier references, groups and variants, and the SellPromo headers with their
 * discount, extra-point, take-buy and trigger details. They hold no logic;
 * DatabaseEntities.OnModelCreating ties their key columns to navigations, and proxies override the
 * virtual ones. A sell-promo detail row has two parents, its SellPromo through ID_SellPromo and
 * its item through ID_Item, so it appears in collections on both.
 */
using System.Collections.Generic;

namespace DbManager.DbOperatons
{
    public class Items
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public string ItemCode { get; set; }
        public string Description { get; set; }
        public string ImagePath { get; set; }
        public int Type { get; set; }
        public int UM { get; set; }
        /// <summary>
        /// ParentID, MainItem, Category, CashCategory, Department, Variant1 and Variant2 join no
        /// table in the model, so no foreign key is created for them. ParentID is non-nullable and
        /// holds 0 when never set.
        /// </summary>
        public long ParentID { get; set; }
        public long? MainItem { get; set; }
        public long? Category { get; set; }
        public long? CashCategory { get; set; }
        public long? Department { get; set; }
        /// <summary>
        /// VAT is the key column of the required VAT1 relationship. An insert fails unless it names
        /// an existing VAT row.
        /// </summary>
        public long VAT { get; set; }
        public long? Variant1 { get; set; }
        public long? Variant2 { get; set; }
        public int? CostEnhancement { get; set; }
        public double? CostEnhancementParam { get; set; }
        /// <summary>
        /// These are optional links to ItemMainGroups and ItemSubGroups. The sub group has its own
        /// MainGroupsID, which the model does not tie to this one, so the two can name different
        /// main groups.
        /// </summary>
        public long? MainGroupsID { get; set; }
        public long? SubGroupsID { get; set; }
        public long UpdateDate { get; set; }
        public virtual VAT VAT1 { get; set; }
        public virtual ItemMainGroups MainGroups { get; set; }
        public virtual ItemSubGroups SubGroups { get; set; }
        /// <summary>
        /// Collections start empty, so rows added to a new item are inserted with it. Only
        /// BillOfMaterials has a navigation back to Items.
        /// </summary>
        public virtual ICollection<Barcodes> Barcodes { get; set; } = new HashSet<Barcodes>();
        public virtual ICollection<BillOfMaterials> BillOfMaterials { get; set; } = new HashSet<BillOfMaterials>();
        public virtual ICollection<ItemsServerMap> ItemsServerMap { get; set; } = new HashSet<ItemsServerMap>();
        public virtual ICollection<PLUTable> PLUTable { get; set; } = new HashSet<PLUTable>();
        public virtual ICollection<PriceTable> PriceTable { get; set; } = new HashSet<PriceTable>();
        public virtual ICollection<SellPromoDiscount> SellPromoDiscount { get; set; } = new HashSet<SellPromoDiscount>();
        public virtual ICollection<SellPromoExtraPoint> SellPromoExtraPoint { get; set; } = new HashSet<SellPromoExtraPoint>();
        public virtual ICollection<SellPromoTakeBuy> SellPromoTakeBuy { get; set; } = new HashSet<SellPromoTakeBuy>();
        public virtual ICollection<SellPromoTrigger> SellPromoTrigger { get; set; } = new HashSet<SellPromoTrigger>();
        public virtual ICollection<SuppliersReference> SuppliersReference { get; set; } = new HashSet<SuppliersReference>();
    }

    /// <summary>
    /// No DbSet exists for this class; it enters the model through the MainGroups navigations on
    /// Items and ItemSubGroups, so its table is named after the class.
    /// </summary>
    public class ItemMainGroups
    {
        public long ID { get; set; }
        public double Divider { get; set; }
    }

    public class ItemSubGroups
    {
        public long ID { get; set; }
        public long? MainGroupsID { get; set; }
        public virtual ItemMainGroups MainGroups { get; set; }
    }

    public class Barcodes
    {
        public long ID { get; set; }
        /// <summary>
        /// ItemId is a required key to Items. An item may hold any number of barcodes, and nothing
        /// in the model makes Barcode unique.
        /// </summary>
        public long ItemId { get; set; }
        public string Barcode { get; set; }
    }

    public class BillOfMaterials
    {
        public long ID { get; set; }
        public long ItemId { get; set; }
        /// <summary>
        /// Only ItemId is tied to Items, through the Items navigation; ItemIdMaterials is a plain
        /// column with no foreign key.
        /// </summary>
        public long ItemIdMaterials { get; set; }
        public int MaterialType { get; set; }
        public double Quantity { get; set; }
        public virtual Items Items { get; set; }
    }

    public class PLUTable
    {
        public long ID { get; set; }
        public long ItemID { get; set; }
        /// <summary>
        /// Nullable, so a PLU row can exist without a Balances row.
        /// </summary>
        public long? BalanceID { get; set; }
        public int PLU { get; set; }
        public virtual Balances Balances { get; set; }
    }

    public class PriceTable
    {
        public long ID { get; set; }
        public long ItemID { get; set; }
        /// <summary>
        /// A plain column: the model joins PriceTable only to Items.
        /// </summary>
        public long? PriceGroupID { get; set; }
    }

    public class SuppliersReference
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        /// <summary>
        /// Item is the required key to Items. Supplier and SupplierID are plain columns with no
        /// relationship.
        /// </summary>
        public long Item { get; set; }
        public long? Supplier { get; set; }
        public long? SupplierID { get; set; }
        public double AvgPrice { get; set; }
        public double LastPrice { get; set; }
        public double TotalQuantity { get; set; }
        public long UpdateDate { get; set; }
    }

    public class ItemsCategories
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public string ImportAlias { get; set; }
        public bool IsSubCategory { get; set; }
        public long? MainCategory { get; set; }
        public string CreatedBy { get; set; }
        public long CreationDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
    }

    public class ItemVariant
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string CreatedBy { get; set; }
        public long CreationDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
        public virtual ICollection<ItemVariantLine> ItemVariantLine { get; set; } = new HashSet<ItemVariantLine>();
    }

    public class ItemVariantLine
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        /// <summary>
        /// Required key to the ItemVariant header. DocumentLines reach these rows through their
        /// Variant1 and Variant2 keys.
        /// </summary>
        public long ItemVariantID { get; set; }
        public string VariantCode { get; set; }
        public string Description { get; set; }
        public string CreatedBy { get; set; }
        public long CreationDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
    }

    public class Groups
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public string GroupCode { get; set; }
        public string GroupName { get; set; }
        public int GroupType { get; set; }
        public bool ToSend { get; set; }
        /// <summary>
        /// Nullable here, unlike the UpdateDate of most other entities.
        /// </summary>
        public long? UpdateDate { get; set; }
        public virtual ICollection<GroupLines> GroupLines { get; set; } = new HashSet<GroupLines>();
        public virtual ICollection<GroupsServerMap> GroupsServerMap { get; set; } = new HashSet<GroupsServerMap>();
    }

    public class GroupLines
    {
        public long ID { get; set; }
        /// <summary>
        /// GroupsID is the required key to Groups; ItemID is a plain column.
        /// </summary>
        public long GroupsID { get; set; }
        public long? ItemID { get; set; }
    }

    public class SellPromo
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public string SellPromoCode { get; set; }
        public short SellPromoType { get; set; }
        public string Description { get; set; }
        public bool Active { get; set; }
        public bool Confirmed { get; set; }
        public bool Expired { get; set; }
        public long? SupplierId { get; set; }
        public int? FromAge { get; set; }
        public int? ToAge { get; set; }
        public long? FromDateTime { get; set; }
        public long? ToDateTime { get; set; }
        public string Gender { get; set; }
        public double? MinPoint { get; set; }
        public bool OnlyFidelity { get; set; }
        public string ValidityPeriods { get; set; }
        public string CreatedBy { get; set; }
        public long CreationDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
        public virtual ICollection<SellPromoDiscount> SellPromoDiscount { get; set; } = new HashSet<SellPromoDiscount>();
        public virtual ICollection<SellPromoExtraPoint> SellPromoExtraPoint { get; set; } = new HashSet<SellPromoExtraPoint>();
        public virtual ICollection<SellPromoTakeBuy> SellPromoTakeBuy { get; set; } = new HashSet<SellPromoTakeBuy>();
        public virtual ICollection<SellPromoTrigger> SellPromoTrigger { get; set; } = new HashSet<SellPromoTrigger>();
        public virtual ICollection<SellPromoServerMap> SellPromoServerMap { get; set; } = new HashSet<SellPromoServerMap>();
    }

    public class SellPromoDiscount
    {
        public long ID { get; set; }
        /// <summary>
        /// Both keys are non-nullable, so a discount row needs an existing promo and an existing
        /// item. ID_Reference is a plain column.
        /// </summary>
        public long ID_SellPromo { get; set; }
        public long ID_Item { get; set; }
        public long? ID_Reference { get; set; }
        public double PriceDiscount { get; set; }
        public double? MaxQuantity { get; set; }
        public bool OnlyFidelity { get; set; }
        public string CreatedBy { get; set; }
        public long CreationDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
        public virtual SellPromo SellPromo { get; set; }
    }

    public class SellPromoExtraPoint
    {
        public long ID { get; set; }
        public long ID_SellPromo { get; set; }
        public long ID_Item { get; set; }
        public double ExtraPoint { get; set; }
        public bool OnlyFidelity { get; set; }
        public string CreatedBy { get; set; }
        public long CreationDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
        public virtual SellPromo SellPromo { get; set; }
    }

    public class SellPromoTakeBuy
    {
        public long ID { get; set; }
        public long ID_SellPromo { get; set; }
        public long ID_Item { get; set; }
        public double Take { get; set; }
        public double Buy { get; set; }
        public bool OnlyOne { get; set; }
        public bool OnlyFidelity { get; set; }
        public string CreatedBy { get; set; }
        public long CreationDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
        public virtual SellPromo SellPromo { get; set; }
    }

    public class SellPromoTrigger
    {
        public long ID { get; set; }
        public long ID_SellPromo { get; set; }
        public long ID_Item { get; set; }
        /// <summary>
        /// TriggerItemID and TriggerGroupID join no table; in this class only ID_Item and
        /// ID_SellPromo are foreign keys.
        /// </summary>
        public long TriggerItemID { get; set; }
        public long? TriggerGroupID { get; set; }
        public double Quantity { get; set; }
        public double TriggerValue { get; set; }
        public double DiscountPrice { get; set; }
        public bool OnlyFidelity { get; set; }
        public string CreatedBy { get; set; }
        public long CreationDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
        public virtual SellPromo SellPromo { get; set; }
    }
}
