namespace NorleVex.Services;

public interface IBrowserInterop
{
    /// <summary>
    /// The result is nullable, so a key with nothing stored can be reported as null.
    /// </summary>
    string? LocalStorageGet(string key);
    void LocalStorageSet(string key, string value);
}
