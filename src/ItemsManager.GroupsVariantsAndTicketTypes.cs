/*
 * Copies groups, item variants and ticket types from incoming source rows into the destination
 * context dbBo, keyed by the source row's ID stored in ServerID. Each method first loads a
 * ServerID-to-local-ID map and resolves every copy's local ID. Copies with no local match are
 * inserted one at a time so the generated ID is known before child lines reference it. Child lines
 * are then synchronized per parent, and parents are bulk written last. The variant and ticket type
 * methods return the largest UpdateDate they handled, or 0 when there is none.
 */
using Common.FunctionsHelper;
using DbManager.DbOperatons;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using Z.EntityFramework.Extensions;

namespace Server.SF_ItemsManager
{
    public partial class ItemsManager : ServerFunction
    {
        private void groupToSend(DatabaseEntities dbBo, IEnumerable<Groups> groupsToSend, ServerSlave serverSlave)
        {
            // Only rows that already carry a ServerID are mapped, and ToDictionary throws if two
            // local rows share one ServerID.
            var groupsDest = dbBo.Groups.AsNoTracking()
                .Where(w => w.ServerID != null)
                .ToDictionary(k => k.ServerID.Value, v => v.ID);

            // Each copy takes the source ID as ServerID and leaves ID at its default until the
            // loop resolves it; GroupLines still points at the source lines, which the inner loop
            // reads.
            var currGroups =
                groupsToSend
                .AsEnumerable()
                .Select(s => new Groups()
                {
                    ServerID = s.ID,
                    GroupCode = s.GroupCode,
                    GroupName = s.GroupName,
                    GroupType = s.GroupType,
                    ToSend = true,
                    UpdateDate = s.UpdateDate,
                    GroupLines = s.GroupLines
                })
                .ToArray();

            foreach (var curr in currGroups)
            {
                // For example, if source group 7 is already stored locally with ID 42, the copy
                // takes ID 42 and is not inserted again.
                if (groupsDest.ContainsKey(curr.ServerID.Value))
                {
                    curr.ID = groupsDest[curr.ServerID.Value];
                }
                else
                {
                    // The insert runs immediately so curr.ID holds the generated key, and
                    // recording it in the map makes a repeated source ID later in the same batch
                    // reuse that row.
                    dbBo.Groups.SingleInsert(curr);
                    groupsDest.Add(curr.ServerID.Value, curr.ID);
                    curr.ID = groupsDest[curr.ServerID.Value];
                }

                var currGroupLines = new List<GroupLines>();
                foreach (var g in curr.GroupLines)
                {
                    // Runs one query per line, translating the source ItemID to the local item
                    // whose ServerID matches; a null ItemID throws on .Value.
                    var item = dbBo.Items.AsNoTracking()
                        .Where(w => w.ServerID == g.ItemID.Value)
                        .Select(s => (long?)s.ID).FirstOrDefault();

                    // Lines whose item has no local counterpart are dropped rather than saved with
                    // a dangling reference.
                    if (item != null && item > 0)
                        currGroupLines.Add(new GroupLines()
                        {
                            GroupsID = curr.ID,
                            ItemID = item
                        });
                }

                if (currGroupLines.Any())
                {
                    // The delete-key subset on GroupsID confines removals to this group's lines,
                    // so local lines of this group that are absent from the list are deleted
                    // without touching other groups.
                    dbBo.GroupLines.BulkSynchronize(currGroupLines,
                        operation => { operation.ColumnSynchronizeDeleteKeySubsetExpression = op => op.GroupsID; });
                }
                else
                {
                    // With nothing to synchronize, every existing line of this group is deleted
                    // directly, so a group with no resolvable items ends up empty.
                    dbBo.GroupLines.Where(w => w.GroupsID == curr.ID).DeleteFromQuery();
                }
            }

            // Merging by ID updates the matched rows and rewrites the rows just inserted with the
            // same values.
            dbBo.Groups.BulkMerge(currGroups, operation => { operation.ColumnPrimaryKeyExpression = op => op.ID; });
        }

        private long variantToSend(DatabaseEntities dbBo, IEnumerable<ItemVariant> variantsToSend, ServerSlave serverSlave)
        {
            var variantDest = dbBo.ItemVariant.AsNoTracking()
                .Where(w => w.ServerID != null)
                .ToDictionary(k => k.ServerID.Value, v => v.ID);

            var currVariants =
                variantsToSend
                .AsEnumerable()
                .Select(s => new ItemVariant
                {
                    ServerID = s.ID,
                    Code = s.Code,
                    CreatedBy = s.CreatedBy,
                    CreationDate = s.CreationDate,
                    Description = s.Description,
                    UpdateBy = s.UpdateBy,
                    UpdateDate = s.UpdateDate,
                    ItemVariantLine = s.ItemVariantLine
                })
                .ToArray();

            foreach (var curr in currVariants)
            {
                if (variantDest.ContainsKey(curr.ServerID.Value))
                {
                    curr.ID = variantDest[curr.ServerID.Value];
                }
                else
                {
                    dbBo.ItemVariant.SingleInsert(curr);
                    variantDest.Add(curr.ServerID.Value, curr.ID);

                    curr.ID = variantDest[curr.ServerID.Value];
                }

                var currLines = new List<ItemVariantLine>();
                foreach (var line in curr.ItemVariantLine)
                {
                    // The line is looked up by ServerID across all local variant lines, not only
                    // those of the current variant.
                    var lineDest = dbBo.ItemVariantLine.AsNoTracking().Where(w => w.ServerID == line.ID).FirstOrDefault();

                    // A line with no local match is created under the current variant with its
                    // source ID as ServerID.
                    if (lineDest == null || lineDest.ID <= 0)
                    {
                        currLines.Add(new ItemVariantLine()
                        {
                            ItemVariantID = curr.ID,
                            CreatedBy = line.CreatedBy,
                            CreationDate = line.CreationDate,
                            Description = line.Description,
                            UpdateBy = line.UpdateBy,
                            UpdateDate = line.UpdateDate,
                            VariantCode = line.VariantCode,
                            ServerID = line.ID
                        });
                    }
                    else
                    {
                        // Only these four fields are refreshed on an existing line; its creation
                        // fields and parent key stay as stored.
                        lineDest.Description = line.Description;
                        lineDest.UpdateBy = line.UpdateBy;
                        lineDest.UpdateDate = line.UpdateDate;
                        lineDest.VariantCode = line.VariantCode;
                        currLines.Add(lineDest);
                    }
                }

                if (currLines.Any())
                {
                    dbBo.ItemVariantLine.BulkSynchronize(currLines,
                        operation => { operation.ColumnSynchronizeDeleteKeySubsetExpression = op => op.ItemVariantID; });
                }
                else
                {
                    dbBo.ItemVariantLine.Where(w => w.ItemVariantID == curr.ID).DeleteFromQuery();
                }
            }

            dbBo.ItemVariant.BulkMerge(currVariants, operation => { operation.ColumnPrimaryKeyExpression = op => op.ID; });

            // The result comes from the incoming source rows; with update dates 100 and 250 it
            // returns 250, and an empty input returns 0.
            if (variantsToSend.Count() <= 0)
                return 0;
            return variantsToSend.Select(s => s.UpdateDate).Max();
        }

        private long ticketsTypeToSend(DatabaseEntities dbBo, IEnumerable<TicketsType> ticketsTypeToSend, ServerSlave serverSlave)
        {
            var ticketsTypesDest = dbBo.TicketsType.AsNoTracking()
                .Where(w => w.ServerID != null)
                .ToDictionary(k => k.ServerID.Value, v => v.ID);


            // Only ticket types that have a server map entry for the given serverSlave are copied;
            // all others are ignored.
            var currTicketsType =
                ticketsTypeToSend
                .Where(w => w.TicketsTypeServerMap.Any(a => a.ServerSlaveID == serverSlave.ID))
                .AsEnumerable()
                .Select(s => new TicketsType()
                {
                    ServerID = s.ID,
                    Code = s.Code,
                    Description = s.Description,
                    ValueForTicket = s.ValueForTicket,
                    CreatedBy = s.CreatedBy,
                    CreationDate = s.CreationDate,
                    UpdateBy = s.UpdateBy,
                    UpdateDate = s.UpdateDate
                })
                .ToArray();

            foreach (var curr in currTicketsType)
            {
                if (ticketsTypesDest.ContainsKey(curr.ServerID.Value))
                {
                    curr.ID = ticketsTypesDest[curr.ServerID.Value];
                }
                else
                {
                    // As with groups, the insert supplies the local ID before the bulk write
                    // below.
                    dbBo.TicketsType.SingleInsert(curr);
                    ticketsTypesDest.Add(curr.ServerID.Value, curr.ID);

                    curr.ID = ticketsTypesDest[curr.ServerID.Value];
                }
            }

            // BulkUpdate only updates rows; new ticket types already exist here because of the
            // inserts above.
            dbBo.TicketsType.BulkUpdate(currTicketsType, operation => { operation.ColumnPrimaryKeyExpression = op => op.ID; });

            // Unlike variants, the maximum is taken over the filtered copies, so types not mapped
            // to this slave do not affect it.
            if (currTicketsType.Length == 0)
                return 0;
            return currTicketsType.Select(s => s.UpdateDate).Max();
        }
    }
}
