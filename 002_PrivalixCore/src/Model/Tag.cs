/*
 * A tag with a hex GUID id, a name and an optional color.
 */
namespace Privalix.Core.Model;

public sealed class Tag
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string? Color { get; set; }
}
