namespace Domain.Primitives;

/// <summary>
/// A failure's code and text; Name reads the text.
/// </summary>
public sealed record Error(string Code, string? Description)
{
    public static readonly Error None = new(string.Empty, string.Empty);

    public string? Name => Description;
}
