namespace Common.Model
{
    // The accounting account of a customer or supplier (ServerID: its head-office id, when known).
    // Its Value is not carried: each database posts its own ledger into it.
    public class AccountingAccountModel
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public string AccountingAccount { get; set; }
        public string AccountingAccountShort { get; set; }
        public string Description { get; set; }
        public bool BySystem { get; set; }
        public bool IsSubAccount { get; set; }
        public long MainAccountID { get; set; }
        public string CreatedBy { get; set; }
        public long CreationDate { get; set; }
        public string UpdateBy { get; set; }
        public long UpdateDate { get; set; }
    }
}
