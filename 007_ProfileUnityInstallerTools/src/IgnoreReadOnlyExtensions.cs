/*
 * Lets callers name the type for IgnoreReadOnly as a generic argument, forwarding typeof(TSource)
 * and the attributes to the Type-based overload.
 */
using System;
using AutoMapper;

namespace ProfileUnity.Installer.Tools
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
