namespace Common.Model
{
    // A customer's price group (ID is a key of the database the model is written to).
    public class PriceGroupModel
    {
        public long ID { get; set; }
        public string PriceGroup { get; set; }
    }
}
