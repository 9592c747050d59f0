/*
 * Carries one gift card's data: its code, the customer, type and item it belongs to, money values,
 * state flags and validity window.
 */
namespace Common.Model
{
    public class GiftCardsModel
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public string CardCode { get; set; }
        /// <summary>
        /// The customer, type and item ids are nullable, so a card can be carried without them.
        /// </summary>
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
}
