/*
 * Response envelope of API actions: a success flag and an optional message, with a generic
 * subclass that adds a typed data payload.
 */
namespace WebFramework.Api;

public class ApiResult
{
    public bool IsSuccess { get; set; }
    public string Message { get; set; }

    public ApiResult(bool isSuccess, string message = null)
    {
        IsSuccess = isSuccess;
        Message = message;
    }
}

public class ApiResult<TData> : ApiResult
{
    public TData Data { get; set; }

    public ApiResult(bool isSuccess, TData data, string message = null) : base(isSuccess, message)
    {
        Data = data;
    }
}
