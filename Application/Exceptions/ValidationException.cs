namespace Application.Exceptions
{
    /// <summary>
    /// Thrown by ValidationBehavior when a request breaks its validator's rules.
    /// </summary>
    public sealed class ValidationException : Exception
    {
        public ValidationException(IEnumerable<ValidationError> errors)
            : base("One or more validation failures have occurred.")
        {
            Errors = errors.ToList();
        }

        public IReadOnlyList<ValidationError> Errors { get; }
    }

    public sealed record ValidationError(string PropertyName, string ErrorMessage);
}
