namespace NorleVex.Services;

public static class ProjectStoragePaths
{
    /// <summary>
    /// LocalApplicationData/NorleVex/projects/&lt;projectId&gt;/&lt;kind&gt;, beside the gallery database.
    /// </summary>
    public static string GetProjectDirectory(string projectId, string kind)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "NorleVex", "projects");
        // Callers create the folder when they write into it.
        return Path.Combine(root, projectId, kind);
    }
}
