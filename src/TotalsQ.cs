/*
 * Holds per-item quantity and value totals.
 */
namespace Server.SF_ItemsManager
{
    public class TotalsQ
    {
        public long ItemId { get; set; }
        public double TotalQuantity { get; set; }
        public double TotalValue { get; set; }
    }
}
