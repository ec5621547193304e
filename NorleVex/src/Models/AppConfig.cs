namespace NorleVex.Models;

public class AppConfig
{
    public RemoteNorleVexConfig RemoteNorleVex { get; set; } = new();
    public RouterAiNorleVexConfig RouterAiNorleVex { get; set; } = new();
}

public class RemoteNorleVexConfig
{
    public string QueuePromptUrl { get; set; } = string.Empty;
    // Holds the literal {workflow_id} placeholder.
    public string StatusUrlTemplate { get; set; } = string.Empty;
}

public class RouterAiNorleVexConfig
{
    public bool Enabled { get; set; }
    public string QueuePromptUrl { get; set; } = string.Empty;
    public string EditQueuePromptUrl { get; set; } = string.Empty;
    public string StatusUrlTemplate { get; set; } = string.Empty;
    public string TranscribeUrl { get; set; } = string.Empty;
    public string ImageAspectRatio { get; set; } = "16:9";
    public string VideoAspectRatio { get; set; } = "16:9";
}
