/*
 * Fixed English texts for operator messages: one format template and the record-kind names that
 * fill it. For example, string.Format(ImpossibleSendForMissing, Item, "X", Vat) gives "Impossible
 * to send Item 'X': missing VAT".
 */
namespace StandardHelper.MessageDictionary._LR_Message
{
    public static class LR_Message
    {
        // {0} kind of record, {1} its name or code, {2} the missing related record.
        public static string ImpossibleSendForMissing => "Impossible to send {0} '{1}': missing {2}";
    }
}

namespace StandardHelper.MessageDictionary._LR_Properties
{
    /// <summary>
    /// Each getter returns the same constant text on every call, and nothing here is localized.
    /// </summary>
    public static class LR_Properties
    {
        public static string CashCategories => "Cash categories";
        public static string CategoryItem => "Item category";
        public static string Department => "Department";
        public static string Item => "Item";
        public static string ItemMaterial => "Item material";
        public static string PaymentMethods => "Payment methods";
        public static string PaymentType => "Payment type";
        public static string Promo => "Promotion";
        public static string Supplier => "Supplier";
        public static string Variant => "Variant";
        public static string Vat => "VAT";
    }
}
