/*
 * Drives render, edit, stylization, video and voice jobs through NorleVexWindowViewModel built on
 * the real services, then checks what FakeNorleVexApi recorded (prompt, model, options, input
 * file, auth header, polls) and what the VM and gallery database hold afterwards. xUnit makes a
 * new instance per test, so each test gets its own fake API, temp folder, project id and config,
 * and Dispose stops the API and deletes the folders. FakeTranslator upper-cases by default so
 * translated text stands out, and FakeRecorder replaces the microphone. Two theories call
 * TranslationService and RouterAiNorleVexService directly.
 */
using GTranslate.Results;
using GTranslate.Translators;
using NorleVex.Models;
using NorleVex.Services;
using NorleVex.ViewModels;
using Xunit;
using static NorleVex.Services.NorleVexApiWire;

namespace NorleVex.Tests.Api;

/// <summary>
/// Records each text in Seen so tests can count translator calls, and answers with translate(text);
/// because translate runs before the task is built, a throwing function makes TranslateAsync throw
/// directly instead of returning a faulted task.
/// </summary>
internal sealed class FakeTranslator(Func<string, string> translate) : ITranslator
{
    public List<string> Seen { get; } = [];

    public Task<ITranslationResult> TranslateAsync(string text, string toLanguage, string? fromLanguage = null)
    {
        Seen.Add(text);
        return Task.FromResult<ITranslationResult>(new AggregateTranslationResult(translate(text)));
    }
}

/// <summary>
/// Every stop returns the same four bytes as wav, which the transcription test expects to find
/// unchanged in its request.
/// </summary>
internal sealed class FakeRecorder : IVoiceRecorder
{
    public bool IsSupported => true;
    public double CurrentLevel => 0;
    public Task StartAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task<VoiceRecording?> StopAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<VoiceRecording?>(new VoiceRecording([1, 2, 3, 4], "wav"));
}

/// <summary>The render/edit/transcribe jobs through the window's VM and the real services, against the API on loopback.</summary>
public sealed class ApiTests : IDisposable
{
    /// <summary>
    /// LastQueued looks up the latest request sent to one of these paths.
    /// </summary>
    private const string Render = "/app/queuePromptRouterAi";
    private const string Edit = "/app/queueEditPromptRouterAi";
    private readonly FakeNorleVexApi _api = new();
    private readonly string _temp = Directory.CreateTempSubdirectory("norlevex-api-test").FullName;
    private readonly string _projectId = Guid.NewGuid().ToString();
    private readonly AppConfig _config;

    public ApiTests()
    {
        // PollInterval is static, so this short wait applies to every client in the process.
        NorleVexApiClient.PollInterval = TimeSpan.FromMilliseconds(10);
        _config = BrowserConfigFactory.Create(_api.Base);
        _config.RouterAiNorleVex.Enabled = true;
    }

    public void Dispose()
    {
        _api.Dispose();
        Directory.Delete(_temp, true);
        // Project storage lies outside _temp, so the parent of the project's output directory is
        // deleted here.
        var project = Path.GetDirectoryName(ProjectStoragePaths.GetProjectDirectory(_projectId, "output"))!;
        if (Directory.Exists(project))
            Directory.Delete(project, true);
    }

    /// <summary>
    /// Upper-casing shows which text passed the translator: typed "дом" is sent as "ДОМ".
    /// </summary>
    private static readonly Func<string, string> Upper = text => text.ToUpperInvariant();

    /// <summary>
    /// Every VM opens the same gallery.db, so a later NewVm sees what an earlier one stored.
    /// </summary>
    private NorleVexWindowViewModel NewVm(Func<string, string>? translate = null)
    {
        var vm = new NorleVexWindowViewModel(_projectId, new NorleVexWindowViewModel.NorleVexWindowViewModelDependencies(
            new DatabaseService(Path.Combine(_temp, "gallery.db")), _config, new LocalNorleVexService(_config),
            new RemoteNorleVexService(_config), new RouterAiNorleVexService(_config),
            new TranslationService(new FakeTranslator(translate ?? Upper)), new FakeRecorder()));
        vm.SaveApiKey("key-1");
        return vm;
    }

    /// <summary>
    /// Fails with the VM's error text if one is shown, else returns the VM's selected item, which
    /// is the new result.
    /// </summary>
    private static async Task<ImageItem> RenderAsync(NorleVexWindowViewModel vm, string prompt = "дом")
    {
        vm.PromptText = prompt;
        await vm.RenderCommand.ExecuteAsync(null);
        Assert.False(vm.IsErrorVisible, vm.ErrorText);
        return vm.SelectedImage;
    }

    [Fact]
    public async Task RenderFromPromptSendsOptionsAndKeepsTheRecord()
    {
        var vm = NewVm();
        // Environment, time and weather stay at their defaults, index 1 in each list as the
        // expected prompt shows; image aspect ratio index 2 is 4:3.
        vm.SelectedSeason = vm.SeasonOptions[3];
        vm.SelectedImageModel = vm.ImageModelOptions[1];
        vm.ImageAspectRatios[2].IsSelected = true;

        var item = await RenderAsync(vm);

        var request = _api.LastQueued(Render);
        Assert.Equal("ДОМ, " + string.Join(", ", vm.EnvironmentOptions[1].Value, vm.SeasonOptions[3].Value,
            vm.TimeOfDayOptions[1].Value, vm.WeatherOptions[1].Value), request.Prompt);
        Assert.Equal((MediaImage, "nano-banana-2.1", "4:3", (FilePart?)null), (request.MediaType, request.Model, request.AspectRatio, request.InputFile));
        Assert.All(_api.Requests, r => Assert.Equal("Bearer key-1", r.Auth));
        // Two polls: one pending status, then done, following the pending + 1 rule of the status
        // theory.
        Assert.Equal(2, _api.Polls);
        Assert.Equal(FakeNorleVexApi.Png, File.ReadAllBytes(item.Path));
        Assert.Equal(ProjectStoragePaths.GetProjectDirectory(_projectId, "output"), Path.GetDirectoryName(item.Path));
        Assert.True(vm.IsResultReviewActive && item.IsSelected);

        // A second VM finds one stored image, and it keeps the typed prompt, not the translated
        // one.
        var stored = Assert.Single(NewVm().Images);
        Assert.Equal((item.PromptId, item.Path, "дом", "env.forest", "season.autumn", "nano-banana-2.1"),
            (stored.PromptId, stored.Path, stored.Prompt, stored.EnvironmentId, stored.SeasonId, stored.ModelId));
    }

    [Fact]
    public async Task RenderWithInputImageSendsTheStagedCopy()
    {
        var vm = NewVm();
        var picked = Path.Combine(_temp, "picked.png");
        // One extra byte makes this file differ from the fake's PNG, so matching bytes prove the
        // picked file was sent.
        File.WriteAllBytes(picked, [.. FakeNorleVexApi.Png, 7]);
        vm.UpdateSelectedInputImage(picked);

        var item = await RenderAsync(vm, "");

        var request = _api.LastQueued(Render);
        Assert.Equal(File.ReadAllBytes(picked), request.InputFile!.Data);
        // The copy staged in the project's input folder is sent under the new prompt id, and the
        // VM then points at that copy.
        Assert.Equal(item.PromptId + ".png", request.InputFile.Name);
        Assert.Equal(ProjectStoragePaths.GetProjectDirectory(_projectId, "input"), Path.GetDirectoryName(item.InputImagePath));
        Assert.Equal(item.InputImagePath, vm.SelectedInputImage.Path);
    }

    [Fact]
    public async Task VideoFromImageResultStartsNeutralAndSendsVideoOptions()
    {
        var vm = NewVm();
        var image = await RenderAsync(vm);

        // The image result becomes the input, the prompt is cleared and the environment is set to
        // none.
        vm.CreateVideoFromImageCommand.Execute(null);
        Assert.True(vm.IsVideoMode);
        Assert.Equal((image.Path, "", "none"), (vm.SelectedInputImage.Path, vm.PromptText, vm.SelectedEnvironment.Id));
        vm.SelectedVideoDuration = vm.VideoDurations.Single(d => d.Seconds == 7);
        vm.SelectedVideoResolution = "1080p";
        vm.VideoAspectRatios[1].IsSelected = true;
        vm.SelectedVideoModel = vm.VideoModelOptions[3];
        var video = await RenderAsync(vm, "");

        var request = _api.LastQueued(Render);
        Assert.Equal((MediaVideo, "", 7, "1080p", "9:16", "wan-3.0"),
            (request.MediaType, request.Prompt, request.DurationSeconds, request.Resolution, request.AspectRatio, request.Model));
        Assert.Equal(File.ReadAllBytes(image.Path), request.InputFile!.Data);
        Assert.True(video.IsVideo && video.Path.EndsWith(".mp4") && File.Exists(video.Path));
    }

    /// <summary>
    /// Renders a root, enters edit mode, adds one rectangle mask per instruction (X = 0, 0.1, …),
    /// lets the caller change the VM, then renders the edit and returns its request.
    /// </summary>
    private async Task<(NorleVexWindowViewModel Vm, ImageItem Root, QueueRequest Request)> EditAsync(
        Func<string, string> translate, string prompt, string[] instructions, Action<NorleVexWindowViewModel>? change = null)
    {
        var vm = NewVm(translate);
        var root = await RenderAsync(vm);
        vm.ToggleEditModeCommand.Execute(null);
        vm.PromptText = prompt;
        for (var i = 0; i < instructions.Length; i++)
            vm.EditMasks.Add(new EditMask { ShapeName = "Rectangle", X = 0.1 * i, Y = 0.2, Width = 0.25, Height = 0.5, Instruction = instructions[i] });
        change?.Invoke(vm);
        await vm.RenderCommand.ExecuteAsync(null);
        Assert.False(vm.IsErrorVisible, vm.ErrorText);
        return (vm, root, _api.LastQueued(Edit));
    }

    [Fact]
    public async Task EditByCorrectionSendsBuiltPromptWithSourceAndRoot()
    {
        var (vm, root, request) = await EditAsync(Upper, "ярче", ["окно", "дверь"], vm => vm.SelectedWeather = vm.WeatherOptions[2]);

        // Masks are numbered from 1, with coordinates as set (0.1 × 0 prints as 0) and translated
        // instructions; moving weather from the default Clear to Rain adds the environment
        // section.
        Assert.Equal("ЯРЧЕ\n\nEdit these marked areas:\n" +
                     "1. Rectangle area at x=0, y=0.2, width=0.25, height=0.5: ОКНО\n" +
                     "2. Rectangle area at x=0.1, y=0.2, width=0.25, height=0.5: ДВЕРЬ\n\n" +
                     "Adjust the environment of the image:\n- Change the weather from Clear to Rain.", request.Prompt);
        // The edit names the root's prompt id and sends the root's file; its result becomes the
        // root's only child and is selected.
        Assert.Equal((root.PromptId, "flux-3-image-klein", MediaImage), (request.RootPromptId, request.Model, request.MediaType));
        Assert.Equal(File.ReadAllBytes(root.Path), request.InputFile!.Data);
        var child = Assert.Single(root.Children);
        Assert.Same(child, vm.SelectedImage);
        Assert.Equal(root.PromptId, child.ParentId);
        Assert.False(vm.IsEditMode);
    }

    [Fact]
    public async Task StylizationSendsTheStylePrompt()
    {
        (string Prompt, string Title) style = default;
        // The style is read inside the callback, once it is selected; the typed prompt is not
        // sent, and the child is titled with the style.
        var (vm, root, request) = await EditAsync(Upper, "игнорируется", [], vm =>
        {
            vm.IsStylizationMode = true;
            vm.StyleOptions[2].IsSelected = true;
            style = (vm.StyleOptions[2].Prompt, vm.StyleOptions[2].Title);
        });

        Assert.Equal(style.Prompt, request.Prompt);
        Assert.Equal(style.Title, Assert.Single(root.Children).Prompt);
    }

    [Fact]
    public async Task TranscriptionIsAppendedToThePrompt()
    {
        var vm = NewVm();
        vm.PromptText = "дом ";

        // The prompt ends as "дом у озера", the typed text followed by the transcription.
        await vm.BeginVoiceCaptureAsync();
        await vm.EndVoiceCaptureAsync();

        var request = System.Text.Json.JsonSerializer.Deserialize<TranscribeRequest>(_api.Requests.Single(r => r.Path == "/app/transcribePrompt").Body)!;
        Assert.Equal([1, 2, 3, 4], request.Audio);
        Assert.Equal(("wav", "ru"), (request.Format, request.Language));
        Assert.Equal("дом у озера", vm.PromptText);
    }

    [Theory]
    [InlineData(2, StatusDone, null, null)]
    [InlineData(1, StatusFailed, null, "ERR-1008")]
    [InlineData(0, StatusFailed, ReasonNoRendersLeft, "ERR-1013")]
    [InlineData(0, StatusFailed, ReasonBalanceTooLow, "ERR-1014")]
    public async Task StatusIsPolledUntilDoneOrFailed(int pending, string final, string? reason, string? code)
    {
        (_api.PendingPolls, _api.FinalStatus, _api.FailReason) = (pending, final, reason);
        // Rows set the pending statuses before the final one, so the service polls pending + 1
        // times; done yields one file equal to the fake PNG, and failure a RenderException coded
        // ERR-1008 with no reason, ERR-1013 for no renders left and ERR-1014 for a low balance.
        var service = new RouterAiNorleVexService(_config);
        var task = service.GetPromptResultAsync("p", null, Path.Combine(_temp, "out"), MediaType.Image);

        if (code is null)
            Assert.Equal(FakeNorleVexApi.Png, File.ReadAllBytes(Assert.Single(await task)));
        else
            Assert.Equal(code, (await Assert.ThrowsAsync<RenderException>(() => task)).ErrorCode);
        Assert.Equal(pending + 1, _api.Polls);
    }

    [Theory]
    [InlineData(401, null, "Неверный API-ключ. Проверьте ключ (🔑) и повторите попытку.", true)]
    [InlineData(403, null, "Неверный API-ключ. Проверьте ключ (🔑) и повторите попытку.", true)]
    [InlineData(402, null, "Недостаточно рендеров в пакете.", true)]
    [InlineData(402, ReasonBalanceTooLow, "Недостаточно средств на балансе RouterAI. Пополните баланс и повторите попытку.", false)]
    [InlineData(500, null, "Ошибка: ERR-1003", false)]
    [InlineData(0, null, "Ошибка: ERR-1003", false)]
    public async Task RefusalsShowTheirMessage(int status, string? reason, string message, bool keyButton)
    {
        // 401 and 403 ask to check the key and show its button, 402 alone reports no renders left
        // in the package, 402 with the balance reason points to the RouterAI balance, and 500 or
        // an unreachable API (status 0 disposes the fake) give ERR-1003; nothing reaches the
        // gallery.
        var vm = NewVm();
        (_api.RefuseStatus, _api.RefuseReason) = (status, reason);
        if (status == 0)
            _api.Dispose();
        vm.PromptText = "дом";

        await vm.RenderCommand.ExecuteAsync(null);

        Assert.Equal((message, true, keyButton), (vm.ErrorText, vm.IsErrorVisible, vm.IsApiKeyActionNeeded));
        Assert.Empty(vm.Images);
    }

    [Theory]
    [InlineData("", "EN", "")]
    [InlineData("  ", "EN", "  ")]
    [InlineData("дом", "EN", "EN дом")]
    [InlineData("дом", "blank", "дом")]
    [InlineData("дом", "throw", "дом")]
    public async Task TranslationFallsBackToTheText(string text, string behaviour, string expected)
    {
        // Blank text comes back unchanged without a translator call; a blank reply or a
        // TranslatorException falls back to the text after exactly one call.
        var translator = new FakeTranslator(t => behaviour switch
        {
            "blank" => " ",
            "throw" => throw new GTranslate.TranslatorException("offline"),
            _ => "EN " + t,
        });

        Assert.Equal(expected, await new TranslationService(translator).TranslateToEnglishAsync(text));
        Assert.Equal(string.IsNullOrWhiteSpace(text) ? 0 : 1, translator.Seen.Count);
    }

    [Theory]
    [InlineData("upper", new[] { "окно" }, new[] { "ОКНО" })]
    [InlineData("upper", new[] { "окно", "дверь" }, new[] { "ОКНО", "ДВЕРЬ" })]
    [InlineData("mangle", new[] { "окно", "дверь" }, new[] { "окно", "дверь" })]
    [InlineData("upper", new[] { "окно @@NORLEVEX_REGION@@", "дверь" }, new[] { "окно @@NORLEVEX_REGION@@", "дверь" })]
    public async Task RegionsAreTranslatedAsOneSplitBatchOrSentAsTyped(string translator, string[] instructions, string[] sent)
    {
        // "mangle" turns the separator \n@@NORLEVEX_REGION@@\n into " / ", so the reply can't be
        // split back per region; then, as when an instruction holds the marker itself, every
        // instruction is sent as typed.
        Func<string, string> translate = translator == "upper" ? Upper : t => Upper(t.Replace("\n@@NORLEVEX_REGION@@\n", " / "));

        var (_, _, request) = await EditAsync(translate, "", instructions);

        // Keeps the text after each mask line's first ": ", e.g. "1. Rectangle area at x=0, …:
        // ОКНО" gives "ОКНО".
        var lines = request.Prompt.Split('\n').Skip(1).Select(l => l[(l.IndexOf(": ") + 2)..]);
        Assert.Equal(sent, lines);
    }

    [Theory]
    [InlineData("A red car.", 0, 0, 0, 0, "A red car.")]
    [InlineData("A red car. ", 1, 0, 1, 0, "A red car, in a deep forest with tall pine trees, sunlight filtering through the foliage, moss-covered ground, at dawn with the first pale rays of sunrise")]
    [InlineData("House", 3, 2, 5, 5, "House, on a scenic sea shore with gentle waves rolling onto golden sand, in summer with lush greenery and warm sunny weather, at dusk with deep blue twilight, thick fog softening the outlines of distant objects")]
    public async Task EnvironmentControlsAreAppendedInOrder(string prompt, int environment, int season, int timeOfDay, int weather, string sent)
    {
        // With an identity translator, index 0 adds no clause, and a trailing ". " is dropped
        // before clauses are added: "A red car. " becomes "A red car, in a deep forest …".
        var vm = NewVm(t => t);
        (vm.SelectedEnvironment, vm.SelectedSeason, vm.SelectedTimeOfDay, vm.SelectedWeather) =
            (vm.EnvironmentOptions[environment], vm.SeasonOptions[season], vm.TimeOfDayOptions[timeOfDay], vm.WeatherOptions[weather]);

        await RenderAsync(vm, prompt);

        Assert.Equal(sent, _api.LastQueued(Render).Prompt);
    }

    [Theory]
    [InlineData(0, 0, 0, 0, "")]
    [InlineData(1, 1, 1, 1, "")]
    [InlineData(7, 7, 2, 4, "\n- Change the environment from Forest to City.\n- Change the time of day from Dawn to Night." +
                            "\n- Change the weather from Clear to Rain.\n- Change the season from Spring to Winter.")]
    public async Task EditSendsOnlyChangedEnvironment(int environment, int timeOfDay, int weather, int season, string changes)
    {
        // The third row shows the root's defaults are Forest, Dawn, Clear and Spring; only changed
        // options are listed, in environment, time, weather, season order, and index 0 adds
        // nothing.
        var (_, _, request) = await EditAsync(Upper, "x", [], vm =>
            (vm.SelectedEnvironment, vm.SelectedTimeOfDay, vm.SelectedWeather, vm.SelectedSeason) =
            (vm.EnvironmentOptions[environment], vm.TimeOfDayOptions[timeOfDay], vm.WeatherOptions[weather], vm.SeasonOptions[season]));

        Assert.Equal(changes == "" ? "X" : "X\n\nAdjust the environment of the image:" + changes, request.Prompt);
    }
}
