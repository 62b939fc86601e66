/*
 * Combines two single-parameter predicate expressions into one predicate, using a short-circuit
 * AND or OR, and returns it as a lambda that expression-tree consumers can still translate. Both
 * combinators keep the first predicate's parameter. The nested visitor rewrites each reference to
 * the second predicate's parameter onto that one, so the combined body refers to exactly one bound
 * parameter.
 */
using System.Linq.Expressions;

#pragma warning disable ReSharper disable All

namespace ProfileUnity.Public.Extensions
{
    public static partial class ExpressionExtensions
    {
        public static Expression<Func<T, bool>> And<T>(
                this Expression<Func<T, bool>> a,
                Expression<Func<T, bool>> b
            )
        {
            ParameterExpression param = a.Parameters[0];

            SubstExpressionVisitor visitor = new SubstExpressionVisitor();
            // Without this mapping, b's body would still use its own parameter, which the new
            // lambda does not declare, and compiling or translating the result would fail.
            visitor.Subst[b.Parameters[0]] = param;

            // AndAlso evaluates b's rewritten body only when a's body is true.
            Expression body = Expression.AndAlso(
                    a.Body, visitor.Visit(b.Body));

            return Expression.Lambda<Func<T, bool>>(body, param);
        }

        public static Expression<Func<T, bool>> Or<T>(
                this Expression<Func<T, bool>> a,
                Expression<Func<T, bool>> b
            )
        {
            ParameterExpression param = a.Parameters[0];

            SubstExpressionVisitor visitor = new SubstExpressionVisitor();
            visitor.Subst[b.Parameters[0]] = param;

            Expression body = Expression.OrElse(
                    a.Body, visitor.Visit(b.Body));

            return Expression.Lambda<Func<T, bool>>(body, param);
        }

        private class SubstExpressionVisitor : ExpressionVisitor
        {
            /// <summary>
            /// Keys use default equality, which is reference identity for parameter nodes, so only
            /// b's exact parameter object is replaced even if a has a parameter of the same name.
            /// </summary>
            public readonly Dictionary<Expression, Expression> Subst = new Dictionary<Expression, Expression>();

            protected override Expression VisitParameter(ParameterExpression node)
            {
                Expression newValue;

                if (!Subst.TryGetValue(node, out newValue))
                {
                    return node;
                }

                return newValue;
            }
        }
    }
}
