using ProfileUnity.Public.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

// ReSharper disable once CheckNamespace
namespace ProfileUnity.Public.Enums.Web
{
    /// <summary>
    /// One display row per enum member. Rows are sorted by Order, with disabled members left out.
    /// </summary>
    public class EnumWrapper
    {
        public int Value { get; set; }
        public string EnumName { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Example { get; set; }
        public int Order { get; set; }

        /// <summary>
        /// Wraps the current Enum of the generic type passed in and fills the list of 
        /// wrapped enums for display in the API
        /// </summary>
        /// <returns></returns>
        public static List<EnumWrapper> Wrap<T>()
        {
            // T must be an enum with an int underlying type, as in Wrap(Type).
            return Wrap(typeof(T));
        }

        /// <summary>
        /// Wraps the current Enum of the passed in type and fills the list of
        /// wrapped enums for display in the API
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public static List<EnumWrapper> Wrap(Type t)
        {
            // t must be an enum whose underlying type is int, or GetValues or the (int) unbox
            // throws. Members where IsDisabled is true are dropped. OrderBy is stable, so equal
            // Order keeps value order.
            return Enum.GetValues(t).Cast<object>().Distinct().Select(val => new
            {
                val,
                e = (Enum.Parse(t, val.ToString(), true)) as Enum
            }).Where(a => !a.e.IsDisabled()).Select(a => new EnumWrapper()
            {
                EnumName = a.e.ToString(),
                Name = a.e.GetName(),
                Value = (int)a.val,
                Description = a.e.GetDescription(),
                Example = a.e.GetExample(),
                Order = a.e.GetOrder()
            }).OrderBy(e => e.Order).ToList();
        }
    }
}
