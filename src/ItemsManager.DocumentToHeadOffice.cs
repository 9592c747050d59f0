/*
 * Copies one branch document, with its cash operations, meat control records and lines, into the
 * head-office database, then records the head-office IDs back on the branch rows as ServerID. The
 * head-office inserts run in one repeatable-read transaction, and the branch write-back runs in a
 * second transaction on a separate context. If the write-back fails, a third transaction deletes
 * every head-office row stored under the new document ID, so the two databases are not left half
 * linked. Lines that point at another line are inserted last, because their DocLineTicketId must
 * first be remapped to a head-office ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.FunctionsHelper;
using Common.Helper;
using Z.EntityFramework.Extensions;
using DbManager.DbOperatons;
using Helper;
using static Helper.HelperFunctions;

namespace Server.SF_ItemsManager
{
    public partial class ItemsManager : ServerFunction
    {
        /// <summary>
        /// Takes a loaded branch document whose child collections are in memory, and mutates the
        /// ServerID of each child row as the head-office IDs become known.
        /// </summary>
        private void sendDataToHO(DbManager.DbOperatons.Documents docBo)
        {
            // The head-office context has isBackoffice set to false and is opened with the same
            // connection string lookup as the branch context further down.
            using (var dbHo = new DbManager.DbOperatons.DatabaseEntities(dbManager.DatabaseMappingName,

                override_connection_string: GetConnectionString(docBo.LoggedUser.IpV4Address), isBackoffice: false)

            {
                CommandTimeout = HelperFunctions.GetServerTimeout(docBo.LoggedUser?.IpV4Address)
            })
            {

                // Every list holds copies of the branch rows, which keep their own IDs, ordered by
                // SortOrder as the write-back loops below are, so index i names the same row on both sides.
                List<CashOperations> cashOpList = docBo.CashOperations.OrderBy(u => u.SortOrder).Select(s => CopyHelper.CopyRow(s)).ToList();
                List<MeatControl> meatControlList = docBo.MeatControl.OrderBy(u => u.SortOrder).Select(s => CopyHelper.CopyRow(s)).ToList();
                // Unreferenced lines go in first. The write-back loop uses the same filter.
                List<DocumentLines> docLineNoRef = docBo.DocumentLines.Where(w => w.DocLineTicketId == 0 || w.DocLineTicketId == null)
                                               .OrderBy(u => u.SortOrder).Select(s => CopyHelper.CopyRow(s)).ToList();
                //lines that reference another line of the document, inserted after their references
                List<DocumentLines> docLineWithRef = docBo.DocumentLines.Where(w => w.DocLineTicketId != 0 && w.DocLineTicketId != null)
                                               .OrderBy(u => u.SortOrder).Select(s => CopyHelper.CopyRow(s)).ToList();
                // This is declared outside the transaction so the compensating delete can still
                // find the head-office rows after that transaction has committed.
                long documentIDHO = 0;

                //to be copied word for word with BO doc,except for Lines having references
                Documents docHo = CopyHelper.CopyDocument(docBo);

                dbHo.PerformTransactionWithinRepeatableReadAndTimeout(t =>
                {
                    try
                    {
                        // The code then reads docHo.ID and relies on it holding the generated key,
                        // which it stamps on every child row.
                        dbHo.Documents.SingleInsert(docHo);

                        cashOpList.ForEach(f => f.DocumentID = docHo.ID);
                        // Each later check that an ID is not 0 assumes the bulk insert wrote the
                        // generated identities back into these copies.
                        dbHo.CashOperations.BulkInsert(cashOpList);

                        meatControlList.ForEach(f => f.DocumentId = docHo.ID);
                        dbHo.MeatControl.BulkInsert(meatControlList);

                        docLineNoRef.ForEach(f => f.DocumentId = docHo.ID);
                        dbHo.DocumentLines.BulkInsert(docLineNoRef);
                        documentIDHO = docHo.ID;

                        // Re-filtering and re-sorting with the same keys gives the same order, and
                        // LINQ OrderBy is stable, so ties on SortOrder keep their order too. For
                        // example, if unreferenced line A gets head-office ID 501, the branch row
                        // A receives ServerID 501.
                        for (int i = 0; i < docLineNoRef.Count(); i++)
                        {
                            if (docLineNoRef[i].ID == 0)
                            {
                                throw new Exception("Link failed");
                            }
                            //ServerID missing
                            docBo.DocumentLines.Where(w => w.DocLineTicketId == 0 || w.DocLineTicketId == null)
                                               .OrderBy(u => u.SortOrder).ToList()[i].ServerID = docLineNoRef[i].ID;
                        }
                        //************************* LINKED ROWS SINCE THEIR REFERENCE WAS INSERTED ONE ABOVE
                        for (int i = 0; i < docLineWithRef.Count; i++)
                        {
                            if (docHo.ID == 0)
                            {
                                throw new Exception("Link failed");
                            }
                            docLineWithRef[i].DocumentId = docHo.ID;
                            if (docLineWithRef[i].DocLineTicketId == 0)
                            {
                                throw new Exception("Link failed");
                            }
                            // Replaces the branch line ID with the referenced line's ServerID. If
                            // line B pointed at A, B now points at 501. First throws when no line
                            // of this document has that ID, and the exception rolls back the
                            // head-office transaction.
                            docLineWithRef[i].DocLineTicketId = docBo.DocumentLines.Where(w => w.ID == docLineWithRef[i].DocLineTicketId)
                                                                                   .Select(s => s.ServerID).First();

                        }
                        // This runs only after the loop above, so no referencing line reaches head
                        // office with a branch-side ID.
                        dbHo.DocumentLines.BulkInsert(docLineWithRef);

                        // The loop is bounded by the branch collection, which has the same count
                        // as cashOpList because that list was copied from it.
                        for (int i = 0; i < docBo.CashOperations.Count; i++)
                        {
                            if (cashOpList[i].ID == 0)
                            {
                                throw new Exception("Link failed");
                            }
                            //ServerID missing
                            docBo.CashOperations.OrderBy(u => u.SortOrder).ToList()[i].ServerID = cashOpList[i].ID;
                        }


                        for (int i = 0; i < docBo.MeatControl.Count; i++)
                        {
                            if (meatControlList[i].ID == 0)
                            {
                                throw new Exception("Link failed");
                            }
                            //ServerID missing
                            docBo.MeatControl.OrderBy(u => u.SortOrder).ToList()[i].ServerID = meatControlList[i].ID;
                        }

                        for (int i = 0; i < docLineWithRef.Count(); i++)
                        {
                            if (docLineWithRef[i].ID == 0)
                            {
                                throw new Exception("Link failed");
                            }
                            //ServerID missing
                            docBo.DocumentLines.Where(w => w.DocLineTicketId != 0 && w.DocLineTicketId != null)
                                               .OrderBy(u => u.SortOrder).ToList()[i].ServerID = docLineWithRef[i].ID;
                        }


                    }
                    catch (Exception ex)
                    {
                        // Logs which document failed and rethrows. The transaction helper is then
                        // left to abandon the head-office inserts, and the branch update below is
                        // never reached.
                        Logger.Error(new Exception($"Update on HO failed for doc {docHo.Code} of {docHo.Date} "));
                        throw ex;
                    }
                });

                try
                {
                    // If anything in this block throws, the catch below removes what head office
                    // already committed.
                    using (var dbBo = new DbManager.DbOperatons.DatabaseEntities(dbManager.DatabaseMappingName,
                        override_connection_string: GetConnectionString(docBo.LoggedUser.IpV4Address), isBackoffice: true)
                    { CommandTimeout = HelperFunctions.GetServerTimeout(docBo.LoggedUser?.IpV4Address) })
                    {
                        dbBo.PerformTransactionWithinRepeatableReadAndTimeout(tt =>
                        {
                            try
                            {
                                //update local BO docs, at this stage all links are valid
                                dbBo.Documents.Where(w => w.ID == docBo.ID).UpdateFromQuery(u => new Documents { ServerID = docHo.ID });
                                // The merge writes the ServerID values that the loops above
                                // assigned to the in-memory branch rows.
                                dbBo.CashOperations.BulkMerge(docBo.CashOperations);
                                dbBo.MeatControl.BulkMerge(docBo.MeatControl);
                                dbBo.DocumentLines.BulkMerge(docBo.DocumentLines);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(new Exception($"Update on BO failed for doc {docHo.Code} of {docHo.Date} "));
                                throw ex;
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    //roll back HO
                    dbHo.PerformTransactionWithinRepeatableReadAndTimeout(tt =>
                    {
                        //remove all HO data
                        dbHo.DocumentLines.Where(w => w.DocumentId == documentIDHO).DeleteFromQuery();
                        // Uses the same document ID key as the lines delete above, so every child
                        // row tied to the new head-office document goes.
                        dbHo.CashOperations.Where(w => w.DocumentID == documentIDHO).DeleteFromQuery();
                        dbHo.MeatControl.Where(w => w.DocumentId == documentIDHO).DeleteFromQuery();
                        // Lines, cash operations and meat records are deleted before their parent document.
                        dbHo.Documents.Where(w => w.ID == documentIDHO).DeleteFromQuery();
                    });
                    // Rethrows after cleanup so the caller still sees the original branch-side
                    // failure.
                    throw ex;
                }

            }

        }
    }
}
