namespace NorleVex.Services;

public class RenderException : Exception
{
    public string ErrorCode { get; }

    public RenderException(string code, string message, Exception? inner = null)
        : base(message, inner)
    {
        ErrorCode = code;
    }

    /// <summary>
    /// The innermost RenderException in the InnerException chain, or null if there is none.
    /// </summary>
    public static RenderException? FindRootRenderException(Exception? ex)
    {
        RenderException? found = null;
        for (var current = ex; current != null; current = current.InnerException)
        {
            if (current is RenderException renderException)
                found = renderException;
        }

        return found;
    }
}
