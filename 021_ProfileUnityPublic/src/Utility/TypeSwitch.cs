/*
 * Dispatches on an object's runtime type: Do runs the first case, in order, whose Target is
 * assignable from that type, or the first Default it reaches.
 */
using System;

namespace ProfileUnity.Public.Utility
{
    public static class TypeSwitch
    {
        public static CaseInfo Case<T>(Action action)
        {
            return new CaseInfo() {Action = x => action(), Target = typeof(T) };
        }

        public static CaseInfo Case<T>(Action<T> action)
        {
            return new CaseInfo() { Action = x => action((T)x), Target = typeof(T) };
        }

        public static CaseInfo Default(Action action)
        {
            return new CaseInfo() { Action = x => action(), IsDefault = true };
        }

        /// <summary>
        /// Order matters: a base-type, interface or Default case placed earlier shadows later
        /// cases. With no match nothing runs, and a null source throws on GetType.
        /// </summary>
        public static void Do(Object source, params CaseInfo[] cases)
        {
            var type = source.GetType();

            foreach (var entry in cases)
            {
                if (entry.IsDefault || entry.Target.IsAssignableFrom(type))
                {
                    entry.Action(source);
                    break;
                }
            }
        }

        public class CaseInfo
        {
            public bool IsDefault { get; set; }
            public Type Target { get; set; }
            public Action<object> Action { get; set; }
        }
    }
}
