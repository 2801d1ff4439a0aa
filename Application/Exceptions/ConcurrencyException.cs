namespace Application.Exceptions
{
    /// <summary>
    /// A save that lost to a concurrent change of the same rows.
    /// </summary>
    public sealed class ConcurrencyException : Exception
    {
        public ConcurrencyException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
