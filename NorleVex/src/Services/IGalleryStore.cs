namespace NorleVex.Services;

public interface IGalleryStore
{
    void SaveApiKey(string apiKey);
    /// <summary>
    /// Non-nullable, unlike GetSetting, which may return null.
    /// </summary>
    string GetApiKey();
    void SaveSetting(string key, string value);
    string? GetSetting(string key);

    /// <summary>
    /// Only the first four arguments are required; createdAt and every id default to null.
    /// </summary>
    void InsertPrompt(string promtId, string projectId, string promt, string inputImageUri,
        string? outputImageUri = null, DateTime? createdAt = null, string? environmentId = null,
        string? timeOfDayId = null, string? weatherId = null, string? seasonId = null,
        string? modelId = null, string? parentId = null);

    IEnumerable<PromptRecord> GetAllPrompts();
    IEnumerable<PromptRecord> GetPromptsOlderThan(DateTime cutoffDate);
    void DeletePrompt(string promtId);
    void DeletePromptsOlderThan(DateTime cutoffDate);

    /// <summary>
    /// Same fields as DatabaseService.PromptRecord.
    /// </summary>
    public class PromptRecord
    {
        public string PromtId { get; set; } = string.Empty;
        public string ProjectId { get; set; } = string.Empty;
        public string Promt { get; set; } = string.Empty;
        public string InputImageUri { get; set; } = string.Empty;
        public string? OutputImageUri { get; set; }
        /// <summary>
        /// Kept as a string here, although InsertPrompt takes createdAt as a DateTime.
        /// </summary>
        public string CreatedAt { get; set; } = string.Empty;
        public string? EnvironmentId { get; set; }
        public string? TimeOfDayId { get; set; }
        public string? WeatherId { get; set; }
        public string? SeasonId { get; set; }
        public string? ModelId { get; set; }
        public string? ParentId { get; set; }
    }
}
