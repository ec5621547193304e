/*
 * Client for an image-generation server's HTTP and WebSocket API, built on one HttpClient whose
 * base address is fixed at construction. GetResultAsync is the main path: it queues a workflow
 * with QueuePromptAsync, waits on the server's WebSocket in WaitForPromptCompletionAsync, looks up
 * the prompt's history entry, then downloads each output image through GetViewAsync. The client id
 * made when queuing is carried through to the socket so status messages can be matched to this
 * caller. The other methods are single HTTP calls that throw on any non-success status.
 */
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ComfyUI {
    public class ComfyUIClient : IDisposable {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        public ComfyUIClient(string baseUrl, HttpClient? httpClient = null) {
            _baseUrl = baseUrl.TrimEnd('/');
            _httpClient = httpClient ?? new HttpClient();
            _httpClient.BaseAddress = new Uri(_baseUrl);
            _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
        }

        public async Task<ServerStatus> GetServerStatusAsync() {
            var response = await _httpClient.GetAsync("/system_stats");
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<ServerStatus>(content) ?? new ServerStatus();
        }

        public async Task<Dictionary<string, object>> GetObjectTypesAsync() {
            var response = await _httpClient.GetAsync("/object_info");
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<Dictionary<string, object>>(content) ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// workflowPrompt must be valid JSON, since JsonNode.Parse throws otherwise. The client id,
        /// given or freshly generated, is written onto the result so later steps can filter
        /// WebSocket messages by it.
        /// </summary>
        public async Task<PromptExecutionResult> QueuePromptAsync(string workflowPrompt, string? clientId = null) {
            var usedClientId = clientId ?? Guid.NewGuid().ToString();
            var payload = new JsonObject {
                ["prompt"] = JsonNode.Parse(workflowPrompt),
                ["client_id"] = usedClientId
            };

            var response = await _httpClient.PostAsJsonAsync("/prompt", payload);
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<PromptExecutionResult>(content);
            if (result != null)
                result.ClientId = usedClientId;
            // An empty or null response body still yields a result, but its PromptId is unset,
            // which makes GetResultAsync throw.
            return result ?? new PromptExecutionResult { ClientId = usedClientId };
        }

        /// <summary>
        /// Images come back in the order the history's Outputs dictionary yields them, each
        /// downloaded one after another. The timeout covers only the WebSocket wait, not queuing or
        /// downloads.
        /// </summary>
        public async Task<List<byte[]>> GetResultAsync(string workflowPrompt, string? clientId = null, TimeSpan? timeout = null, CancellationToken cancellationToken = default) {
            timeout ??= TimeSpan.FromMinutes(5);

            // Queue the prompt
            var queueResult = await QueuePromptAsync(workflowPrompt, clientId);

            var promptId = queueResult.PromptId;
            if (string.IsNullOrEmpty(promptId)) {
                throw new InvalidOperationException("Prompt ID is missing from queue response.");
            }

            // Wait for completion via WebSocket
            await WaitForPromptCompletionAsync(promptId, timeout.Value, queueResult.ClientId, cancellationToken);

            // Get history entry for the prompt
            var historyEntry = await GetHistoryAsync(promptId);
            if (historyEntry == null) {
                throw new InvalidOperationException($"History not found for prompt {promptId}");
            }

            // Extract images from outputs
            var images = new List<byte[]>();
            if (historyEntry.Outputs != null) {
                foreach (var output in historyEntry.Outputs.Values) {
                    if (output.Images != null) {
                        foreach (var outputImage in output.Images) {
                            var imageData = await GetViewAsync(outputImage);
                            images.Add(imageData);
                        }
                    }
                }
            }

            return images;
        }

        /// <summary>
        /// Returns when the prompt is seen as finished and throws InvalidOperationException for a
        /// reported failure or TimeoutException when the wait ends without either.
        /// </summary>
        private async Task WaitForPromptCompletionAsync(string promptId, TimeSpan timeout, string? clientId = null, CancellationToken cancellationToken = default) {
            var uriBuilder = new UriBuilder(_baseUrl) {
                Scheme = _baseUrl.StartsWith("https") ? "wss" : "ws",
                Path = "ws"
            };
            if (!string.IsNullOrEmpty(clientId)) {
                uriBuilder.Query = "clientId=" + Uri.EscapeDataString(clientId);
            }
            var uri = uriBuilder.Uri;

            using var ws = new ClientWebSocket();
            await ws.ConnectAsync(uri, cancellationToken);
            // A prompt that finished before the socket opened sends no more messages; its history
            // entry tells that it is done, and its status whether it failed.
            var finishedEntry = await GetHistoryAsync(promptId);
            if (finishedEntry?.Status?.Completed == false)
                throw new InvalidOperationException("Prompt execution failed: Unknown error (Exception: Unknown)");
            if (finishedEntry != null)
                return;

            // Fixed receive chunk; longer messages are gathered across receives into the stream
            // below.
            var buffer = new byte[4096];
            var startTime = DateTime.UtcNow;

            // Each receive is also bound to the timeout, so a server that sends nothing ends the
            // wait in the TimeoutException below.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(timeout);
            // The elapsed-time check and the linked token both enforce the same limit. If the
            // caller's token is already cancelled here, the loop ends and the TimeoutException
            // after it is thrown.
            while (DateTime.UtcNow - startTime < timeout) {
                if (cancellationToken.IsCancellationRequested)
                    break;

                var segment = new ArraySegment<byte>(buffer);
                WebSocketReceiveResult result;
                // A message longer than the buffer arrives in several receives.
                using var message = new MemoryStream();

                try {
                    do {
                        result = await ws.ReceiveAsync(segment, timeoutCts.Token);
                        // Only the bytes this receive filled are copied, so stale bytes from an
                        // earlier, longer chunk never enter the message.
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) {
                    break;
                }
                catch (WebSocketException wsEx) {
                    throw new WebSocketException("WebSocket error while waiting for prompt completion", wsEx);
                }

                // A server close ends the wait, which then reports a timeout.
                if (result.MessageType == WebSocketMessageType.Close)
                    break;

                // Binary frames carry preview images, not JSON status messages
                if (result.MessageType == WebSocketMessageType.Binary)
                    continue;

                try {
                    // GetBuffer may be larger than the data, so only Length bytes are decoded.
                    var json = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    using var doc = JsonDocument.Parse(json);

                    // A text message without a "type" property throws here and surfaces as the
                    // wrapped exception below.
                    var type = doc.RootElement.GetProperty("type").GetString();

                    if (type == "executing") {
                        var data = doc.RootElement.GetProperty("data");
                        var node = data.GetProperty("node");
                        var executingPromptId = data.TryGetProperty("prompt_id", out var pid) ? pid.GetString() : null;

                        // An "executing" message whose node is null marks the end of that prompt.
                        // Messages without prompt_id give null and never match.
                        if (executingPromptId == promptId && node.ValueKind == JsonValueKind.Null) {
                            return;
                        }
                    } else if (type == "execution_cached") {
                    } else if (type == "execution_error") {
                        var data = doc.RootElement.GetProperty("data");
                        var errorPromptId = data.GetProperty("prompt_id").GetString();

                        if (errorPromptId == promptId) {
                            var exceptionMessage = data.TryGetProperty("exception", out var exceptionElement) ? exceptionElement.GetString() : null;
                            var messageText = data.TryGetProperty("message", out var messageElement) ? messageElement.GetString() : null;
                            // The server's message and exception text are carried into the error,
                            // with "Unknown" fallbacks.
                            throw new InvalidOperationException($"Prompt execution failed: {messageText ?? "Unknown error"} (Exception: {exceptionMessage ?? "Unknown"})");
                        }
                    } else if (type == "status") {
                        var data = doc.RootElement.GetProperty("data");
                        bool matchesClient = true;
                        // Without a client id, or when the message has no sid, every status
                        // message counts as this client's.
                        if (clientId != null && data.TryGetProperty("sid", out var sid)) {
                            matchesClient = sid.GetString() == clientId;
                        }
                        // A status reporting queue_remaining of 0 is taken as completion; a
                        // missing or non-integer value keeps the loop waiting.
                        if (matchesClient
                            && data.TryGetProperty("status", out var status)
                            && status.TryGetProperty("exec_info", out var execInfo)
                            && execInfo.TryGetProperty("queue_remaining", out var remainingElem)
                            && remainingElem.TryGetInt32(out var queueRemaining)
                            && queueRemaining == 0) {
                            return;
                        }
                    }
                }
                catch (Exception ex) {
                    throw new Exception("Invalid message format", ex);
                }
            }

            throw new TimeoutException($"Prompt {promptId} did not complete within {timeout.TotalSeconds} seconds.");
        }

        public async Task<QueueStatus> GetQueueStatusAsync() {
            var response = await _httpClient.GetAsync("/queue");
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<QueueStatus>(content) ?? new QueueStatus();
        }

        public async Task<Dictionary<string, HistoryEntry>> GetHistoryAsync() {
            var response = await _httpClient.GetAsync("/history");
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<Dictionary<string, HistoryEntry>>(content) ?? new Dictionary<string, HistoryEntry>();
        }

        /// <summary>
        /// Downloads the full history on each call and returns null when the prompt id is absent
        /// from it.
        /// </summary>
        public async Task<HistoryEntry?> GetHistoryAsync(string promptId) {
            var history = await GetHistoryAsync();
            return history.TryGetValue(promptId, out var entry) ? entry : null;
        }

        public async Task InterruptAsync() {
            var response = await _httpClient.PostAsync("/interrupt", null);
            response.EnsureSuccessStatusCode();
        }

        public async Task ClearQueueAsync() {
            // StringContent sends this body as text/plain in UTF-8, since no media type is given.
            var response = await _httpClient.PostAsync("/queue", new StringContent("{\"clear\": true}"));
            response.EnsureSuccessStatusCode();
        }

        public async Task ClearHistoryAsync() {
            var response = await _httpClient.PostAsync("/history", new StringContent("{\"clear\": true}"));
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Uploads an image file to ComfyUI and returns the stored file name.
        /// </summary>
        public async Task<string> UploadImageAsync(string localFilePath, string destinationFileName) {
            // A missing or empty path returns null without sending any request.
            if (string.IsNullOrEmpty(localFilePath) || !File.Exists(localFilePath)) {
                return null;
            }

            var bytes = File.ReadAllBytes(localFilePath);
            // A null destinationFileName falls back to the local file's own name.
            var fileName = destinationFileName ?? Path.GetFileName(localFilePath);

            using var content = new MultipartFormDataContent();
            var imageContent = new ByteArrayContent(bytes);
            // The part's content type is picked from the file name's extension.
            imageContent.Headers.Add("Content-Type", GetImageContentType(fileName));
            content.Add(imageContent, "image", fileName);

            var response = await _httpClient.PostAsync("/upload/image", content);
            response.EnsureSuccessStatusCode();

            var respText = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(respText);
            var root = doc.RootElement;
            // The name the server reports back is returned, and a response without "name" makes
            // GetProperty throw.
            var name = root.GetProperty("name").GetString();
            return name ?? string.Empty;
        }

        /// <summary>
        /// Matching is case-insensitive, so ".JPG" maps to image/jpeg; unknown or missing
        /// extensions default to image/png.
        /// </summary>
        private static string GetImageContentType(string fileName) {
            var ext = Path.GetExtension(fileName).ToLowerInvariant();
            return ext switch {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".webp" => "image/webp",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                _ => "image/png",
            };
        }

        /// <summary>
        /// Builds a /view query from the image's fields; for Filename "a b.png" and Subfolder "x"
        /// the request is "/view?filename=a%20b.png&amp;subfolder=x".
        /// </summary>
        public async Task<byte[]> GetViewAsync(OutputImage outputImage) {
            if (outputImage == null) {
                throw new ArgumentNullException(nameof(outputImage));
            }

            var queryParams = new List<string>();
            queryParams.Add($"filename={Uri.EscapeDataString(outputImage.Filename ?? "")}");
            if (!string.IsNullOrEmpty(outputImage.Subfolder)) {
                queryParams.Add($"subfolder={Uri.EscapeDataString(outputImage.Subfolder)}");
            }
            // An empty Type or "output" adds no parameter; any other value, such as "temp", adds
            // "type=temp".
            if (!string.IsNullOrEmpty(outputImage.Type) && outputImage.Type != "output") {
                queryParams.Add($"type={Uri.EscapeDataString(outputImage.Type)}");
            }

            var queryString = string.Join("&", queryParams);
            var url = $"/view?{queryString}";

            var response = await _httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync();
        }

        /// <summary>
        /// Same query as GetViewAsync, but the body is returned as a stream that the caller must
        /// dispose.
        /// </summary>
        public async Task<Stream> GetViewStreamAsync(OutputImage outputImage) {
            if (outputImage == null) {
                throw new ArgumentNullException(nameof(outputImage));
            }

            var queryParams = new List<string>();
            queryParams.Add($"filename={Uri.EscapeDataString(outputImage.Filename ?? "")}");
            if (!string.IsNullOrEmpty(outputImage.Subfolder)) {
                queryParams.Add($"subfolder={Uri.EscapeDataString(outputImage.Subfolder)}");
            }
            if (!string.IsNullOrEmpty(outputImage.Type) && outputImage.Type != "output") {
                queryParams.Add($"type={Uri.EscapeDataString(outputImage.Type)}");
            }

            var queryString = string.Join("&", queryParams);
            var url = $"/view?{queryString}";

            var response = await _httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync();
        }

        public void Dispose() {
            // Disposes the HttpClient even when it was passed in by the caller, so a shared client
            // becomes unusable afterwards.
            _httpClient?.Dispose();
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Target of the /system_stats response; both properties stay null when their JSON keys are
    /// missing.
    /// </summary>
    public class ServerStatus {
        [JsonPropertyName("system")]
        public SystemInfo? System { get; set; }

        [JsonPropertyName("devices")]
        public List<DeviceInfo>? Devices { get; set; }
    }
}
