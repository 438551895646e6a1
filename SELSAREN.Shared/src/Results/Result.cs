namespace SELSAREN.Shared.Results;

/// <summary>
/// Outcome of an operation that returns no value: callers branch on IsSuccess/IsFailure and read
/// Error instead of catching exceptions.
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

    /// <summary>
    /// Error.None on success, so callers can read it without a null check.
    /// </summary>
    public Error Error { get; }

    public static Result Success() => new(true, Error.None);

    public static Result<T> Success<T>(T value) => new(value, true, Error.None);

    public static Result Failure(Error error) => new(false, error);

    public static Result<T> Failure<T>(Error error) => new(default!, false, error);
}

/// <summary>
/// Outcome that carries a value on success. Value is default on failure.
/// </summary>
public class Result<T> : Result
{
    internal Result(T value, bool isSuccess, Error error)
        : base(isSuccess, error)
    {
        Value = value;
    }

    public T Value { get; }
}
