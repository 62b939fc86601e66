/*
 * Adds a generic form of IgnoreReadOnly that passes typeof(TSource), together with the attribute
 * types, to the non-generic overload.
 */
using System;
using AutoMapper;

namespace ProfileUnity.Host.Clone
{
    public static partial class IgnoreReadOnlyExtensions
    {
        public static IMappingExpression IgnoreReadOnly<TSource>(this IMappingExpression expression, params Type[] targetAttributes)
        {
            var sourceType = typeof(TSource);
            return expression.IgnoreReadOnly(sourceType, targetAttributes);
        }
    }
}
