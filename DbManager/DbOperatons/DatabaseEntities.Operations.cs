using System;
using System.Data;
using System.Linq;
using Common.Helper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace DbManager.DbOperatons
{
    // The project's own operations on the context: transactions and the ledger postings.
    public partial class DatabaseEntities
    {
        public DbSet<Events> Events { get; set; }

        // Runs the body and saves in one transaction and commits. On failure the transaction is rolled
        // back, the pending changes are dropped, the error is logged and false is returned. Inside a
        // transaction already open on this context the body just runs in it (failures reach its owner).
        public bool ExecuteTransaction(Action<IDbContextTransaction> body)
        {
            var outer = Database.CurrentTransaction != null;
            try
            {
                run(body, IsolationLevel.ReadCommitted);
                return true;
            }
            catch (Exception ex) when (!outer)
            {
                Logger.Error(ex);
                return false;
            }
        }

        public bool ExecuteTransaction(Action execute) => ExecuteTransaction(_ => execute());

        // Runs the body and saves in one repeatable-read transaction; returns the number of rows saved.
        // Failures roll back and are rethrown.
        public int PerformTransactionWithinRepeatableReadAndTimeout(Action<IDbContextTransaction> body)
        {
            return run(body, IsolationLevel.RepeatableRead);
        }

        // The body and SaveChanges in one transaction of the given level (or in the one already open);
        // failures roll back and are rethrown. Returns the number of rows saved.
        private int run(Action<IDbContextTransaction> body, IsolationLevel isolationLevel)
        {
            if (Database.CurrentTransaction != null)
            {
                body(Database.CurrentTransaction);
                return SaveChanges();
            }
            using (var transaction = Database.BeginTransaction(isolationLevel))
            {
                try
                {
                    body(transaction);
                    var saved = SaveChanges();
                    transaction.Commit();
                    return saved;
                }
                catch
                {
                    rollback(transaction);
                    throw;
                }
            }
        }

        private void rollback(IDbContextTransaction transaction)
        {
            try
            {
                transaction.Rollback();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            // What was rolled back must not be written again by a later SaveChanges.
            foreach (var entry in ChangeTracker.Entries().Where(w => w.State != EntityState.Unchanged).ToList())
            {
                entry.State = EntityState.Detached;
            }
        }

        // Closes the confirmed documents whose lines are all closed.
        public int CheckDocumentToClose()
        {
            return Documents.Where(w => w.Confirmed && !w.Closed && w.DocumentLines.All(a => a.Closed))
                .ExecuteUpdate(s => s.SetProperty(p => p.Closed, true));
        }

        // Adds every open accounting entry's ValueLine to its account's Value and closes the entry.
        // Entries whose account does not exist stay open. Returns the number of entries closed.
        public int ProcessAccountingAccountLeadgerEntry()
        {
            var entries = AccountingLeadgerEntry.Where(w => !w.Closed).ToList();
            var accountIds = entries.Select(s => s.AccountingId).Distinct().ToList();
            var accounts = AccountingAccounts.Where(w => accountIds.Contains(w.ID)).ToDictionary(k => k.ID);
            var closed = 0;
            foreach (var entry in entries)
            {
                if (!accounts.TryGetValue(entry.AccountingId, out var account)) continue;
                account.Value = account.Value + entry.ValueLine;
                entry.Closed = true;
                closed++;
            }
            SaveChanges();
            return closed;
        }

        // Applies the unprocessed point entries to the customers' points (type 3 loads, 4 unloads) and
        // marks them processed; a changed customer gets UpdateDate = ticks. Entries of a customer that
        // does not exist stay pending; entries without a customer are only marked.
        public int ProcessPointFidelityLeadgerEntry(long ticks)
        {
            var entries = PointFidelityLeadgerEntry.Where(w => !w.Processed).OrderBy(o => o.ID).ToList();
            var customerIds = entries.Where(w => w.CustomerId.HasValue).Select(s => s.CustomerId.Value).Distinct().ToList();
            var customers = Customers.Where(w => customerIds.Contains(w.ID)).ToDictionary(k => k.ID);
            var processed = 0;
            foreach (var entry in entries)
            {
                if (entry.CustomerId.HasValue)
                {
                    if (!customers.TryGetValue(entry.CustomerId.Value, out var customer)) continue;
                    var sign = entry.PointEntryType == 3 ? 1 : entry.PointEntryType == 4 ? -1 : 0;
                    if (sign != 0)
                    {
                        customer.Points += sign * (double)entry.Quantity;
                        customer.UpdateDate = ticks;
                    }
                }
                entry.Processed = true;
                processed++;
            }
            SaveChanges();
            return processed;
        }

        public int Commit() => SaveChanges();
    }
}
