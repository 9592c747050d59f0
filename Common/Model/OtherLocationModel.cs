/*
 * A plain address record, used in the OtherLocations arrays of CustomerModel and SupplierModel.
 */
namespace Common.Model
{
    // A further address of a customer or supplier.
    public class OtherLocationModel
    {
        public long ID { get; set; }
        public long? ServerID { get; set; }
        public string Location { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string Province { get; set; }
        public string Country { get; set; }
        public string PostalCode { get; set; }
    }
}
