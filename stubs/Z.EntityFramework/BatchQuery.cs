// Stand-in for the bulk-operations library's batch update, written on EF Core: a member-init expression
// turned into ExecuteUpdate setters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace Z.BulkOperations
{
    internal static class BatchQuery
    {
        public static int Update<T>(IQueryable<T> query, Expression<Func<T, T>> update) where T : class
        {
            var body = update.Body;
            while (body is UnaryExpression u && u.NodeType == ExpressionType.Convert) body = u.Operand;
            if (body is not MemberInitExpression init)
            {
                throw new ArgumentException("The update must be a member initialization such as u => new T { A = ... }", nameof(update));
            }
            var p = update.Parameters[0];
            var setProperty = typeof(UpdateSettersBuilder<T>).GetMethods()
                .Single(m => m.Name == nameof(UpdateSettersBuilder<T>.SetProperty) && m.IsGenericMethodDefinition
                             && m.GetParameters()[1].ParameterType.IsGenericType
                             && m.GetParameters()[1].ParameterType.GetGenericTypeDefinition() == typeof(Expression<>));
            var setters = new List<(MethodInfo method, LambdaExpression prop, LambdaExpression value)>();
            foreach (var binding in init.Bindings)
            {
                if (binding is not MemberAssignment a)
                {
                    throw new ArgumentException("Only member assignments can be used in the update: " + binding, nameof(update));
                }
                var member = Expression.MakeMemberAccess(p, a.Member);
                Expression value = a.Expression.Type == member.Type ? a.Expression : Expression.Convert(a.Expression, member.Type);
                if (!Reads(value, p))
                {
                    // A value that does not read the row (e.g. DateTime.Now.Ticks, which EF Core cannot translate) is
                    // computed here once and sent as a parameter.
                    var box = Activator.CreateInstance(typeof(StrongBox<>).MakeGenericType(member.Type), Expression.Lambda(value).Compile().DynamicInvoke());
                    value = Expression.Field(Expression.Constant(box), "Value");
                }
                setters.Add((setProperty.MakeGenericMethod(member.Type), Expression.Lambda(member, p), Expression.Lambda(value, p)));
            }
            if (setters.Count == 0)
            {
                return 0;
            }
            return query.ExecuteUpdate(b =>
            {
                foreach (var s in setters) s.method.Invoke(b, new object[] { s.prop, s.value });
            });
        }

        private static bool Reads(Expression e, ParameterExpression p)
        {
            var finder = new ParameterFinder { P = p };
            finder.Visit(e);
            return finder.Found;
        }

        private sealed class ParameterFinder : ExpressionVisitor
        {
            public ParameterExpression P;
            public bool Found;

            protected override Expression VisitParameter(ParameterExpression node)
            {
                Found |= node == P;
                return node;
            }
        }
    }
}
