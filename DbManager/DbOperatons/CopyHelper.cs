using DbManager.Interfaces;

namespace DbManager.DbOperatons
{
    public static class CopyHelper
    {
        // A new document with every scalar column of doc except its key; no navigation is copied.
        public static Documents CopyDocument(Documents doc) => DbHelper.CopyColumns(doc, new Documents(), nameof(Documents.ID));

        // The same for one of a document's rows (lines, cash operations, meat records).
        public static T CopyRow<T>(T row) where T : new() => DbHelper.CopyColumns(row, new T(), "ID");
    }
}
