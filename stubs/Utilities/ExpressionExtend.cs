// Stand-in replacement for part of the Wlniao framework, written from its callers in src/.
using System;
using System.Linq.Expressions;

namespace Wlniao
{
    /// <summary>Composable predicates that stay translatable by EF Core (parameters are rebound, no Invoke).</summary>
    public static class ExpressionExtend
    {
        public static Expression<Func<T, bool>> True<T>() => x => true;

        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            var p = left.Parameters[0];
            var body = new Rebind(right.Parameters[0], p).Visit(right.Body);
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(left.Body, body), p);
        }

        class Rebind : ExpressionVisitor
        {
            readonly ParameterExpression from, to;
            public Rebind(ParameterExpression from, ParameterExpression to) { this.from = from; this.to = to; }
            protected override Expression VisitParameter(ParameterExpression node) => node == from ? to : node;
        }
    }
}
