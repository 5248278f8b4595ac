/*
 * Filters start from True and grow by chained And calls, each giving a new lambda x => left &&
 * right over the left lambda's parameter, so the result is one predicate with one parameter.
 */
namespace IXRARIX.ExamServer.Helpers
{
    using System;
    using System.Linq.Expressions;

    /// <summary>
    /// Builds filter predicates step by step. The combined lambda keeps one parameter, so LiteDB
    /// can translate it.
    /// </summary>
    public static class ExpressionHelper
    {
        public static Expression<Func<T, bool>> True<T>() => x => true;

        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            var parameter = left.Parameters[0];
            // The right body still refers to its own parameter; without rewriting it to the left
            // one, the new lambda would hold an unbound parameter and could not be compiled.
            // Example: x => x.A > 1 and y => y.B == 2 give x => x.A > 1 && x.B == 2.
            var rightBody = new ParameterReplacer(right.Parameters[0], parameter).Visit(right.Body);
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(left.Body, rightBody), parameter);
        }

        private sealed class ParameterReplacer : ExpressionVisitor
        {
            private readonly ParameterExpression _from;
            private readonly ParameterExpression _to;

            public ParameterReplacer(ParameterExpression from, ParameterExpression to)
            {
                _from = from;
                _to = to;
            }

            /// <summary>
            /// Matching is by reference, so only the right lambda's own parameter is swapped and
            /// any other parameter is left as it is.
            /// </summary>
            protected override Expression VisitParameter(ParameterExpression node) => node == _from ? _to : node;
        }
    }
}
