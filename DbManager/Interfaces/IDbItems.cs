/*
 * Zeroes the stock quantities of given items and returns the rows changed.
 */
namespace DbManager.Interfaces
{
    public interface IDbItems
    {
        int ToVoidQuantityOnSalesNoStock(long[] itemIds);
    }
}
