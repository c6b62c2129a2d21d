/*
 * Holds one mail address and formats it as "Name <address>", or as the bare address when the
 * display name is null or empty.
 */
namespace MelvoVex.Communications.Email.Models;

public class EmailAddress
{
    public string Address { get; set; } = string.Empty;
    public string? DisplayName { get; set; }

    public override string ToString() =>
        DisplayName is { Length: > 0 } ? $"{DisplayName} <{Address}>" : Address;
}
