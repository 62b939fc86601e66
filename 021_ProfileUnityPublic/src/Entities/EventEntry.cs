/*
 * Abstract base with no members, so it adds no shared state.
 */
namespace ProfileUnity.Public.Entities;

public abstract class EventEntry
{
    
}
