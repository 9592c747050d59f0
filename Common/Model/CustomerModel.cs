/*
 * Data-transfer shape of a customer. It nests the customer's accounting account, price group and
 * further addresses, so one object carries the record together with what it links to.
 */
namespace Common.Model
{
    // A customer as read from one database and written to another. DefaultPayment is the payment
    // type id; AccountId the id of its accounting account (AccountingAccounts) where it was written.
    public class CustomerModel
    {
        public long ID { get; set; }
        /// <summary>
        /// Null when the head-office id is not known.
        /// </summary>
        public long? ServerID { get; set; }
        public long AccountId { get; set; }
        /// <summary>
        /// It is filled as an object, while AccountId holds the target database's key of that
        /// account.
        /// </summary>
        public AccountingAccountModel AccountingAccounts { get; set; }
        public long? DefaultPayment { get; set; }
        public PriceGroupModel PriceGroup { get; set; }
        /// <summary>
        /// Starts as an empty array so loops need no null check, though the setter can still assign
        /// null.
        /// </summary>
        public OtherLocationModel[] OtherLocations { get; set; } = new OtherLocationModel[0];
        public string Customer { get; set; }
        public string Cod { get; set; }
        public string RagioneSociale { get; set; }
        public string ComercialDescription { get; set; }
        public double AdditionalCostMaxPerc { get; set; }
        public string Addres { get; set; }
        public string City { get; set; }
        public double AgentCommission { get; set; }
        public string AreaMarketing { get; set; }
        /// <summary>
        /// Optional marketing link; null means none.
        /// </summary>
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
        /// Nullable id of the customer billed in its place; Rebilling is a separate flag.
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
        /// UploadDate and WriteDate are nullable, so unset means null, while CreatedDate and
        /// UpdateDate default to 0.
        /// </summary>
        public long? UploadDate { get; set; }
        public long? WriteDate { get; set; }
        public string CreatedBy { get; set; }
        public long CreatedDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
    }
}
