/*
 * Defines the numeric codes the program stores and compares for ledger movements, item and
 * document kinds, document lines, server roles, pricing and priorities, and the units of measure.
 * Many members are aliases that share one number, so any alias matches the stored value. The
 * weight flag of each unit is kept in UMsAttribute and read back by reflection in
 * EnumExtender.GetUMsAttribute.
 */
using System;

namespace Common
{
    public enum SellPromoType
    {
        Promotions = 1,
    }
}

namespace Common.Enum
{
    // One ledger movement may carry several names (the files use several vocabularies).
    public enum EntryType
    {
        /// <summary>
        /// Because aliases share a value, ToString and Enum.GetName give only one name per value,
        /// and which one is not specified; keep the number, not the name, in text or storage.
        /// </summary>
        Sales = 1, SellInvoice = 1, Sell = 1, Revenue = 1,
        SalesReturn = 2, Reso = 2, Settlement = 2,
        PurchleaseReturn = 3, BuyInvoice = 3, NonConsumable = 3, Purchase = 3,
        Adjustment = 4, PositiveAdjustment = 4, PositiveInventoryAdjustment = 4, Transfer = 4,
        ConsumeIncidences = 5, NegativeAdjustment = 5, NegativeInventoryAdjustment = 5, NonConsumableReturn = 5,
        Consume = 6, ComponentBuy = 6, RightConsumptionReturn = 6,
        Output = 7, ComponentSell = 7, RestReturnCash = 7, RightConsumption = 7,
        ComponentProd = 8,
        Movement = 9,
        Regularization = 10,
        SellNoItemStock = 11,
        PurchaseInvoice = 12,
        RevenueValue = 13,
        PurchaseValue = 14,
        ProductionExit = 15,
        AccountingMovement = 16,
        ReturningSupplier = 17,
    }

    public enum ItemsType
    {
        Good = 1, Goods = 1,
        Labor = 2, NotBatchSupervised = 2,
        GoodAuto = 3, SNSupervised = 3,
        Kit = 4, Production = 4,
        Service = 5,
        KitAuto = 6, Assembly = 6,
        Fixed = 7, Material = 7,
    }

    public enum ItemType
    {
        Component = 4,
    }

    public enum eItemType
    {
        ProductSale = 1,
    }

    public enum MaterialType
    {
        Static = 1,
        Dinamic = 2, Material = 2,
    }

    public enum DocumentType
    {
        Inventory = 1,
        SupplierPackingSlip = 2,
        SupplierInvoice = 3, Purchase = 3,
        CustomerPackingSlip = 4,
        CustomerInvoice = 5,
        WarehouseAdjustment = 6, StockMovement = 6,
        SellCash = 7, Sell = 7,
    }

    public enum DocumentLineType
    {
        Item = 1, Component = 2, ComponentProd = 3, Heading = 4, Comment = 5, Subscription = 6, Packing = 7,
        CustItem = 8, LineSale = 8,
        CustComponent = 9, CustComponentProd = 10,
        CustComment = 11, LineComment = 11, LineNote = 11,
        LineAssociated = 12, LineReso = 13, LineGift = 14, LinePos = 15, LineNeg = 16, LineTrasf = 17,
        LineRestRet = 18, LineRestHave = 19, LineDisc = 20, LineMove = 21, LineFidelity = 22,
    }

    public enum ServerType
    {
        HO = 1,
        Slave = 2,
    }

    public enum CostEnhancement
    {
        /// <summary>
        /// Numbers count up from None = 0: FixedCost 1, MarkupOnCost 2, PercentageOfPrice 3,
        /// MarginOnPrice 4. Inserting a member in the middle shifts every later number.
        /// </summary>
        None = 0, FixedCost, MarkupOnCost, PercentageOfPrice, MarginOnPrice,
    }

    public enum IVLType
    {
        Main, Parent,
    }

    public enum Priority
    {
        /// <summary>
        /// Normal is 0, Warning 1 and Danger 2 by declaration order, and that order also decides
        /// how the values compare.
        /// </summary>
        Normal, Warning, Danger,
    }

    public enum Functions
    {
        SF_ItemsManager = 1,
    }

    public enum MsgType
    {
        Item = 1,
    }

    // Units of measure (Items.UM); the attribute tells whether quantities are weights (3 decimals).
    public enum UMs
    {
        /// <summary>
        /// GetUMsAttribute finds the attribute through the field's name, so a unit added without it
        /// reads as not a weight.
        /// </summary>
        [UMs(IsWeight = false)] Unit = 1,
        [UMs(IsWeight = true)] Kg = 2,
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class UMsAttribute : Attribute
    {
        /// <summary>
        /// False unless the attribute sets it.
        /// </summary>
        public bool IsWeight { get; set; }
    }
}
