using System.Text.Json.Serialization;

namespace Domain.Primitives;

/// <summary>
/// The outcome of an operation: success, or failure with an Error.
/// </summary>
public class Result
{
    protected Result(bool isSuccess, Error error)
    {
        IsSuccess = isSuccess;
        Error = error;
    }

    public bool IsSuccess { get; }

    public bool IsFailure => !IsSuccess;

    public Error Error { get; }

    public static Result<TValue> Success<TValue>(TValue value) => new(value, true, Error.None);

    public static Result<TValue> Failure<TValue>(Error error) => new(default, false, error);

    /// <summary>
    /// A failure that still carries a value, for callers that report what was found.
    /// </summary>
    public static Result<TValue> Failure<TValue>(TValue value, Error error) => new(value, false, error);
}

/// <summary>
/// A result with a value; the value of a failure is whatever it was given, or default.
/// </summary>
public class Result<TValue> : Result
{
    [JsonConstructor]
    protected internal Result(TValue? value, bool isSuccess, Error error)
        : base(isSuccess, error)
    {
        Value = value!;
    }

    public TValue Value { get; }

    public static implicit operator Result<TValue>(TValue value) => Success(value);
}
