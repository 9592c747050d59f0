using Common.Enum;

namespace DbManager.DbOperatons
{
    public static class ItemValueLeadgerEntryExtensions
    {
        // A processed copy of the entry for item (Main: the entry's own item, Parent: its parent item; when
        // item is null it is read from db), with quantity and value divided by the main group's divider and
        // the same document, line, warehouse, date and type. Null when the divider is not positive or the
        // item is unknown. sequence and runningValue are the caller's numbering and running total: no
        // column keeps them.
        public static ItemValueLeadgerEntry createItemValueLedgerEntry(this ItemValueLeadgerEntry entry, long sequence,
            DatabaseEntities db, double runningValue, Warehouses warehouse, IVLType type, ItemMainGroups mainGroup,
            double divider, bool billOfMaterial, Items item)
        {
            if (!(divider > 0)) return null;
            item ??= type == IVLType.Main
                ? entry.Items ?? db.Items.Find(entry.ItemId)
                : db.Items.Find((entry.Items ?? db.Items.Find(entry.ItemId))?.ParentID ?? 0L);
            if (item == null) return null;
            return new ItemValueLeadgerEntry
            {
                ItemId = item.ID,
                DocumentId = entry.DocumentId,
                DocumentLineId = entry.DocumentLineId,
                WarehouseId = warehouse?.ID ?? entry.WarehouseId,
                SupplierId = entry.SupplierId,
                EntryDate = entry.EntryDate,
                EntryValueType = entry.EntryValueType,
                Quantity = entry.Quantity / divider,
                Value = entry.Value / divider,
                BillOfMaterial = billOfMaterial,
                Processed = true
            };
        }
    }
}
