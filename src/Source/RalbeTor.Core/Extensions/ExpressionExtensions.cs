/*
 * AndAlso joins two predicates into one lambda that keeps left's parameter and rewrites right's
 * body onto it; for example, x => x.A and y => y.B become x => x.A && x.B.
 */
using System;
using System.Linq.Expressions;

namespace RalbeTor.Core.Extensions
{
    public static class ExpressionExtensions
    {
        public static Expression<Func<T, bool>> AndAlso<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            var parameter = left.Parameters[0];
            var body = new ParameterReplacer(right.Parameters[0], parameter).Visit(right.Body);
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(left.Body, body), parameter);
        }
    }
}
