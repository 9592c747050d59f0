/*
 * Checks that CheckDocumentToClose, run inside ExecuteTransaction on a branch database, closes a
 * document only when all its lines are closed.
 */
using System.Linq;
using DbManager.DbOperatons;

namespace SF.ItemsManager.Tests
{
    public class DatabaseEntitiesTests
    {
        [Fact]
        public void CheckDocumentToClose_closes_confirmed_documents_whose_lines_are_all_closed()
        {
            using var db = TestDatabase.Branch("sf_test_close");
            var master = new Master(db);
            var done = master.Document(db, 2, new DocumentLines { LineType = 1, Closed = true, Confirmed = true });
            // One closed and one open line: this document must stay open even though a line is
            // closed.
            var open = master.Document(db, 2, new DocumentLines { LineType = 1, Closed = true }, new DocumentLines { LineType = 1 });

            Assert.True(db.ExecuteTransaction(transaction => db.CheckDocumentToClose()));

            var closed = db.Documents.AsQueryable().Where(w => w.Closed).Select(s => s.ID).ToList();
            Assert.Equal(new[] { done.ID }, closed);
        }
    }
}
