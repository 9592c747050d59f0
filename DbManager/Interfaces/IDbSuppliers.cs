/*
 * Reads a supplier by id and writes a supplier model into a given context.
 */
using Common.Model;
using DbManager.DbOperatons;

namespace DbManager.Interfaces
{
    public interface IDbSuppliers
    {
        SupplierModel GetSupplier(long id);
        SupplierModel AddOrUpdateSupplierDb(DatabaseEntities db, SupplierModel model);
    }
}
