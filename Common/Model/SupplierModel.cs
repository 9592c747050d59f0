/*
 * Data-transfer shape of a supplier. Like the customer model, it carries the supplier's accounting
 * account and further addresses along with its own fields.
 */
namespace Common.Model
{
    // A supplier as read from one database and written to another. RebillingForId is the supplier it
    // rebills for; AccountId the id of its accounting account where it was written.
    public class SupplierModel
    {
        public long ID { get; set; }
        /// <summary>
        /// Null when the head-office id is not known.
        /// </summary>
        public long? ServerID { get; set; }
        public long AccountId { get; set; }
        /// <summary>
        /// Carried as an object; AccountId holds its key in the database the supplier was written
        /// to.
        /// </summary>
        public AccountingAccountModel AccountingAccounts { get; set; }
        public long? DefaultPayment { get; set; }
        public long? RebillingForId { get; set; }
        /// <summary>
        /// Starts as an empty array so loops need no null check, though the setter can still assign
        /// null.
        /// </summary>
        public OtherLocationModel[] OtherLocations { get; set; } = new OtherLocationModel[0];
        public string Society { get; set; }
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
        /// <summary>
        /// A plain int, 0 when not set.
        /// </summary>
        public int Lead_Time { get; set; }
        /// <summary>
        /// NO_Rebilling and Rebilling are independent booleans, and nothing in the model ties them
        /// together.
        /// </summary>
        public bool NO_Rebilling { get; set; }
        public string PostalCode { get; set; }
        public string Province { get; set; }
        public bool Rebilling { get; set; }
        public string Referent { get; set; }
        public string Tel { get; set; }
        public string VAT_Number { get; set; }
        public string WebSite { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// CreatedDate and UpdateDate are not nullable, so an unset value is 0.
        /// </summary>
        public long CreatedDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
    }
}
