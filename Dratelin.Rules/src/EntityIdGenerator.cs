/*
 * Creates time-ordered version 7 GUIDs from the given clock's UTC time, or the system clock's.
 */
namespace Dratelin.Rules;

public static class EntityIdGenerator
{
    public static Guid NewId(TimeProvider? timeProvider = null)
    {
        return Guid.CreateVersion7((timeProvider ?? TimeProvider.System).GetUtcNow());
    }
}
