/*
 * A parameterless marker attribute that carries no data.
 */
namespace ProfileUnity.Public.Utility;

public class ReservedKeyAttribute : Attribute
{
    public ReservedKeyAttribute() { }
}
