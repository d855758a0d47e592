namespace Common.Exceptions;

/// <summary>
/// Answered with 400 and the message by the exception handler in Program.
/// </summary>
public class BadRequestException : Exception
{
    public BadRequestException(string message) : base(message)
    {
    }

    public BadRequestException(object additionalData) : base(additionalData?.ToString())
    {
    }
}

/// <summary>
/// Answered with 404 and the message by the exception handler in Program.
/// </summary>
public class NotFoundException : Exception
{
    public NotFoundException(string message) : base(message)
    {
    }
}
