using System;
using System.Linq;
using DbManager.DbOperatons;
using DbManager.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace DbManager
{
    public class DbManager
    {
        // Name of the data model that DatabaseEntities maps.
        public string DatabaseMappingName { get; } = nameof(DatabaseEntities);

        // Creates each data-access object the caller does not hold yet.
        public static void Instance(ref IDbAccountingLeadgerEntry accountingLeadgerEntry, ref IDbServerConfig serverConfig,
            ref IDbWarehouse warehouse, ref IDbEvents events, ref IDbServerSlave serverSlave, ref IDbDocuments documents,
            ref IDbItems items)
        {
            accountingLeadgerEntry ??= new DbAccountingLeadgerEntry();
            serverConfig ??= new DbServerConfig();
            warehouse ??= new DbWarehouse();
            events ??= new DbEvents();
            serverSlave ??= new DbServerSlave();
            documents ??= new DbDocuments();
            items ??= new DbItems();
        }

        public static void Instance(ref IDbCustomers customers) => customers ??= new DbCustomers();

        public static void Instance(ref IDbGiftCards giftCards) => giftCards ??= new DbGiftCards();

        public static void Instance(ref IDbCoupons coupons) => coupons ??= new DbCoupons();

        public static void Instance(ref IDbSuppliers suppliers) => suppliers ??= new DbSuppliers();

        public static bool ExecuteTransaction(DatabaseEntities db, Action<IDbContextTransaction> body)
        {
            return db.ExecuteTransaction(body);
        }

        // Marks the document confirmed; UpdateDate stays the sender's, so a slave's document confirmed
        // here is not taken for a new head-office document of that slave. With confirmLines false its
        // lines stay unconfirmed, so the document manager still posts their ledger entries.
        // Returns false when no such document exists.
        public bool ConfirmDocument(DatabaseEntities db, long documentId, bool confirmLines)
        {
            var done = db.Documents.Where(w => w.ID == documentId)
                .ExecuteUpdate(s => s.SetProperty(p => p.Confirmed, true)) > 0;
            if (done && confirmLines)
            {
                db.DocumentLines.Where(w => w.DocumentId == documentId)
                    .ExecuteUpdate(s => s.SetProperty(p => p.Confirmed, true));
            }
            return done;
        }
    }
}
