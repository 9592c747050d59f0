/*
 * Carries one coupon between databases: its local and head-office ids, state flags, discount,
 * usage, validity windows and amounts.
 */
namespace Common.Model
{
    // TicketProducer / TicketConsumer: the document lines that issued and redeemed the coupon.
    public class CouponModel
    {
        public long ID { get; set; }
        /// <summary>
        /// Null when no head-office id is known, as in the other models that have ServerID.
        /// </summary>
        public long? ServerID { get; set; }
        public string Code { get; set; }
        public string VoucherCode { get; set; }
        public string Description { get; set; }
        public bool Active { get; set; }
        public bool Consumed { get; set; }
        public bool Expired { get; set; }
        public bool Mandatory { get; set; }
        /// <summary>
        /// DiscountType and UsageType are plain ints, and no enum constrains them here.
        /// </summary>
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
