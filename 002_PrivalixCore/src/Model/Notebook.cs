/*
 * A notebook with a hex GUID id, a name, an optional ParentId pointing to another notebook, and
 * UTC timestamps.
 */
namespace Privalix.Core.Model;

public sealed class Notebook
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string? ParentId { get; set; }
    public int SortOrder { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
