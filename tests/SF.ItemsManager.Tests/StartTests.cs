/*
 * Checks that Start runs the branch loop and that Stop ends it. A branch database with ServerType
 * 1 and a type-2 document of three units must, within 30 seconds, gain a ledger entry and a
 * confirmed line. Stop runs in the finally block, so WaitForLoops can then return within 30000 ms.
 */
using System.Linq;
using DbManager.DbOperatons;
using Microsoft.EntityFrameworkCore;

namespace SF.ItemsManager.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_runs_the_branch_loop_and_Stop_ends_it()
        {
            using var db = TestDatabase.Branch("sf_test_start");
            db.ServerConfig.Add(new ServerConfig { ServerType = 1 });
            var master = new Master(db);
            var item = master.Item(db, "A");
            var doc = master.Document(db, 2, new DocumentLines { LineType = 1, ItemId = item.ID, Quantity = 3 });

            var manager = new Server.SF_ItemsManager.ItemsManager();
            manager.Start();
            try
            {
                Assert.True(Jobs.Within(30, () => db.ItemLeadgerEntry.AsNoTracking().Any(w => w.DocumentId == doc.ID)));
                Assert.True(db.DocumentLines.AsNoTracking().Single(w => w.DocumentId == doc.ID).Confirmed);
            }
            finally
            {
                manager.Stop();
            }
            Assert.True(manager.WaitForLoops(30000));
        }
    }
}
