namespace MelvoVex.Communications.Common;

/// <summary>
/// Standardni navratovy typ pro sluzby s chybovou strukturou.
/// Sjednocuje chybovy model napric MelvoVex projekty.
/// </summary>
public class ServiceResult<T>
{
    public bool Success { get; init; }
    public T? Data { get; init; }
    public string? Error { get; init; }
    public string? ErrorCode { get; init; }
    public string? Message { get; init; }

    /// <summary>
    /// Sets Success true; Error and ErrorCode stay null.
    /// </summary>
    public static ServiceResult<T> Ok(T data, string? message = null) => new()
    {
        Success = true,
        Data = data,
        Message = message
    };

    /// <summary>
    /// Data stays default(T) on failure, so callers should check Success before reading Data.
    /// </summary>
    public static ServiceResult<T> Fail(string error, string? errorCode = null) => new()
    {
        Success = false,
        Error = error,
        ErrorCode = errorCode
    };
}
