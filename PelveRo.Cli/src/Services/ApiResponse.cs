/*
 * Wraps an API call result: Success sets IsSuccess and Data, while Error sets ErrorMessage and
 * leaves Data at its default.
 */
namespace PelveRo.Cli.Services;

public class ApiResponse<T>
{
    public bool IsSuccess { get; set; }
    public T? Data { get; set; }
    public string? ErrorMessage { get; set; }

    public static ApiResponse<T> Success(T data)
    {
        return new ApiResponse<T> { IsSuccess = true, Data = data };
    }

    public static ApiResponse<T> Error(string message)
    {
        return new ApiResponse<T> { IsSuccess = false, ErrorMessage = message };
    }
}
