/*
 * Convert retargets a predicate from TFrom to TTo. ParameterReplacer swaps the parameter and
 * rebinds each member read on it by name, so i => i.Quantity > 1 written for one type becomes the
 * same test on any type with a Quantity member.
 */
using System;
using System.Linq.Expressions;

namespace RalbeTor.Core
{
    public static class Helpers
    {
        public static Expression<Func<TTo, bool>> Convert<TFrom, TTo>(Expression<Func<TFrom, bool>> expression)
        {
            var parameter = Expression.Parameter(typeof(TTo), expression.Parameters[0].Name);
            var body = new ParameterReplacer(expression.Parameters[0], parameter).Visit(expression.Body);
            return Expression.Lambda<Func<TTo, bool>>(body, parameter);
        }
    }

    internal class ParameterReplacer : ExpressionVisitor
    {
        private readonly ParameterExpression from;
        private readonly ParameterExpression to;

        public ParameterReplacer(ParameterExpression from, ParameterExpression to)
        {
            this.from = from;
            this.to = to;
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            // Catches remaining uses of the old parameter, such as passing it whole to a method.
            return node == from ? to : base.VisitParameter(node);
        }

        protected override Expression VisitMember(MemberExpression node)
        {
            if (node.Expression == from)
            {
                // Rebinding by name rather than by the original MemberInfo lets the member belong
                // to another type. If TTo has no member of that name, PropertyOrField throws
                // ArgumentException.
                return Expression.PropertyOrField(to, node.Member.Name);
            }
            return base.VisitMember(node);
        }
    }
}
