/*
 * Lists every concrete class in T's assembly that derives from T through class inheritance,
 * excluding T itself, sorted ordinally by full name so the order is stable.
 */
using System.Reflection;

namespace ProfileUnity.Public.Utility;

public static class ClassUtility
{
    public static IEnumerable<Type> GetEnumerableOfType<T>(params object[] constructorArgs) where T : class
    {
        var types = Assembly.GetAssembly(typeof(T)).GetTypes()
                            .Where(myType => myType.IsClass && !myType.IsAbstract && myType.IsSubclassOf(typeof(T)))
                            .ToList();
        types.Sort((x, y) => string.Compare(x.FullName, y.FullName, StringComparison.Ordinal));
        return types;
    }
}
