using System.Text.Json;
using System.Text.Json.Serialization;

namespace ComfyUI {
    public class PromptExecutionResult {
        [JsonPropertyName("prompt_id")]
        public string? PromptId { get; set; }

        [JsonPropertyName("number")]
        public int Number { get; set; }

        // Not in the reply: QueuePromptAsync sets the client id it sent.
        [JsonIgnore]
        public string? ClientId { get; set; }
    }

    public class HistoryEntry {
        [JsonPropertyName("outputs")]
        public Dictionary<string, NodeOutput>? Outputs { get; set; }

        [JsonPropertyName("status")]
        public PromptStatus? Status { get; set; }
    }

    public class PromptStatus {
        [JsonPropertyName("completed")]
        public bool Completed { get; set; }
    }

    public class NodeOutput {
        [JsonPropertyName("images")]
        public List<OutputImage>? Images { get; set; }
    }

    public class OutputImage {
        [JsonPropertyName("filename")]
        public string? Filename { get; set; }

        [JsonPropertyName("subfolder")]
        public string? Subfolder { get; set; }

        [JsonPropertyName("type")]
        public string? Type { get; set; }
    }

    public class QueueStatus {
        // Each item is [number, prompt_id, prompt, extra_data, outputs_to_execute].
        [JsonPropertyName("queue_running")]
        public List<JsonElement>? QueueRunning { get; set; }

        [JsonPropertyName("queue_pending")]
        public List<JsonElement>? QueuePending { get; set; }
    }

    public class SystemInfo {
        [JsonPropertyName("os")]
        public string? Os { get; set; }

        [JsonPropertyName("comfyui_version")]
        public string? ComfyUIVersion { get; set; }

        [JsonPropertyName("ram_total")]
        public long RamTotal { get; set; }

        [JsonPropertyName("ram_free")]
        public long RamFree { get; set; }
    }

    public class DeviceInfo {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("type")]
        public string? Type { get; set; }

        [JsonPropertyName("vram_total")]
        public long VramTotal { get; set; }

        [JsonPropertyName("vram_free")]
        public long VramFree { get; set; }
    }
}
