// Stand-in for the bulk-operations library's API (the options object of the bulk calls), written on EF Core.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Z.BulkOperations
{
    public class BulkOperation<T> where T : class
    {
        // Columns that identify a row for update/merge/synchronize (default: the primary key).
        public Expression<Func<T, object>> ColumnPrimaryKeyExpression { get; set; }

        // BulkSynchronize deletes missing rows only among the rows whose columns equal those of the source rows.
        public Expression<Func<T, object>> ColumnSynchronizeDeleteKeySubsetExpression { get; set; }

        // Merge inserts the given identity values instead of letting the database generate them.
        public bool MergeKeepIdentity { get; set; }

        // Member names of `op => op.A` or `op => new { op.A, op.B }`.
        internal static List<string> Members(Expression<Func<T, object>> e)
        {
            if (e == null)
            {
                return null;
            }
            var body = Strip(e.Body);
            var parts = body is NewExpression n ? n.Arguments.Select(Strip) : new[] { body };
            return parts.Select(p => p is MemberExpression m && m.Expression == e.Parameters[0]
                    ? m.Member.Name
                    : throw new ArgumentException("Only members of the entity can be given as columns: " + e))
                .ToList();
        }

        private static Expression Strip(Expression e)
        {
            while (e is UnaryExpression u && (u.NodeType == ExpressionType.Convert || u.NodeType == ExpressionType.ConvertChecked))
            {
                e = u.Operand;
            }
            return e;
        }
    }
}
