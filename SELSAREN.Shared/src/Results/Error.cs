namespace SELSAREN.Shared.Results;

public record Error(string Code, string Message, ErrorType Type)
{
    /// <summary>
    /// None has empty code and message and stands for the absence of an error.
    /// </summary>
    public static readonly Error None = new(string.Empty, string.Empty, ErrorType.Business);

    /// <summary>
    /// Most callers name only a code and a message; those are general failures.
    /// </summary>
    public Error(string code, string message)
        : this(code, message, ErrorType.Failure)
    {
    }
}
