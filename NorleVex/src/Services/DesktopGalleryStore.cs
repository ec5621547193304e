/*
 * Implements the gallery store on desktop by forwarding every call to a DatabaseService. For the
 * two queries, the database's own record type is copied into IGalleryStore.PromptRecord. Unlike
 * the browser store, the API key is always read from and written to the database, with no session
 * lock.
 */
namespace NorleVex.Services;

public class DesktopGalleryStore : IGalleryStore
{
    private readonly DatabaseService _database;

    public DesktopGalleryStore(DatabaseService? database = null)
    {
        // Without an injected database, a fresh DatabaseService is created;
        // DesktopPlatformServices builds the store this way.
        _database = database ?? new DatabaseService();
    }

    public void SaveApiKey(string apiKey) => _database.SaveApiKey(apiKey);
    public string GetApiKey() => _database.GetApiKey();

    public void SaveSetting(string key, string value) => _database.SaveSetting(key, value);
    public string? GetSetting(string key) => _database.GetSetting(key);

    public void InsertPrompt(string promtId, string projectId, string promt, string inputImageUri,
        string? outputImageUri = null, DateTime? createdAt = null, string? environmentId = null,
        string? timeOfDayId = null, string? weatherId = null, string? seasonId = null,
        string? modelId = null, string? parentId = null)
    {
        _database.InsertPrompt(promtId, projectId, promt, inputImageUri, outputImageUri, createdAt,
            environmentId, timeOfDayId, weatherId, seasonId, modelId, parentId);
    }

    public IEnumerable<IGalleryStore.PromptRecord> GetAllPrompts()
    {
        // The copy is a deferred Select, so records are built only as the caller enumerates, and
        // each enumeration builds new copies. No output-image filter is applied here.
        return _database.GetAllPrompts().Select(r => new IGalleryStore.PromptRecord
        {
            PromtId = r.PromtId,
            ProjectId = r.ProjectId,
            Promt = r.Promt,
            InputImageUri = r.InputImageUri,
            OutputImageUri = r.OutputImageUri,
            CreatedAt = r.CreatedAt,
            EnvironmentId = r.EnvironmentId,
            TimeOfDayId = r.TimeOfDayId,
            WeatherId = r.WeatherId,
            SeasonId = r.SeasonId,
            ModelId = r.ModelId,
            ParentId = r.ParentId,
        });
    }

    public IEnumerable<IGalleryStore.PromptRecord> GetPromptsOlderThan(DateTime cutoffDate)
    {
        // This repeats the field-by-field mapping of GetAllPrompts, so a new field must be added
        // in both places.
        return _database.GetPromptsOlderThan(cutoffDate).Select(r => new IGalleryStore.PromptRecord
        {
            PromtId = r.PromtId,
            ProjectId = r.ProjectId,
            Promt = r.Promt,
            InputImageUri = r.InputImageUri,
            OutputImageUri = r.OutputImageUri,
            CreatedAt = r.CreatedAt,
            EnvironmentId = r.EnvironmentId,
            TimeOfDayId = r.TimeOfDayId,
            WeatherId = r.WeatherId,
            SeasonId = r.SeasonId,
            ModelId = r.ModelId,
            ParentId = r.ParentId,
        });
    }

    public void DeletePrompt(string promtId) => _database.DeletePrompt(promtId);
    public void DeletePromptsOlderThan(DateTime cutoffDate) => _database.DeletePromptsOlderThan(cutoffDate);
}
