namespace Application.Models
{
    /// <summary>
    /// An email address.
    /// </summary>
    public sealed record Email(string Value);
}
