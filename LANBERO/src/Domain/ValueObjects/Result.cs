namespace LANBERO.Domain.ValueObjects;

/// <summary>
/// Outcome of an operation: success with a value, or failure with a message.
/// </summary>
public class Result
{
    protected Result(bool isSuccess, string? errorMessage)
    {
        IsSuccess = isSuccess;
        ErrorMessage = errorMessage;
    }

    public bool IsSuccess { get; }
    public string? ErrorMessage { get; }

    public static Result<object> Success(object value) => Result<object>.Success(value);
}

/// <summary>
/// On failure, Value carries a code for the caller (default when none is given).
/// </summary>
public class Result<T> : Result
{
    private Result(bool isSuccess, string? errorMessage, T value) : base(isSuccess, errorMessage)
    {
        Value = value;
    }

    public T Value { get; }

    public static Result<T> Success(T value) => new(true, null, value);

    public static Result<T> Failure(string errorMessage, T value = default!) => new(false, errorMessage, value);
}
