using System.Linq;
using System.Reflection;

namespace DbManager.DbOperatons
{
    public static class CopyHelper
    {
        private static readonly PropertyInfo[] _documentColumns = typeof(Documents).GetProperties()
            .Where(w => w.CanRead && w.CanWrite && w.Name != nameof(Documents.ID)
                        && (w.PropertyType.IsValueType || w.PropertyType == typeof(string)))
            .ToArray();

        // A new document with every scalar column of doc except its key; no navigation is copied.
        public static Documents CopyDocument(Documents doc)
        {
            var copy = new Documents();
            foreach (var column in _documentColumns)
            {
                column.SetValue(copy, column.GetValue(doc));
            }
            return copy;
        }
    }
}
