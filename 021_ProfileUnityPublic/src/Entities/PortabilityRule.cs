/*
 * Abstract base for FilesystemRule and RegistryRule, declaring no members.
 */
namespace ProfileUnity.Public.Entities;

public abstract class PortabilityRule
{
}
