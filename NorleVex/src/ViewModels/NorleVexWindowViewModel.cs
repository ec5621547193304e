/*
 * Drives the main render window for one project: the gallery tree of generated images and videos,
 * the prompt and option selections, edit-mode masks and styles, voice input and the error banner.
 * On construction it resolves stores and services, picks a project id, deletes records older than
 * six months and loads the project's records into Images, with edits nested under their top-level
 * ancestor. RenderAsync, or EditAsync in edit mode, stages the input, translates the prompt,
 * configures the router service, calls it, saves a record and adds the new item to the gallery.
 * Selecting an item runs OnSelectedImageChanged, which reloads that item's prompt and settings,
 * while the generated On…Changed hooks raise the computed visibility and enable flags that depend
 * on each field.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using NorleVex.Models;
using NorleVex.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorleVex.ViewModels
{
    public partial class NorleVexWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Holds top-level items only; edit results live in their root's Children collection, both
        /// when records are loaded and when EditAsync adds a new child.
        /// </summary>
        public ObservableCollection<ImageItem> Images { get; } = [];
        /// <summary>
        /// The item whose prompt, input preview and options the controls show; assigning it runs
        /// OnSelectedImageChanged, which moves the IsSelected highlight from the previous item and
        /// reloads that item's settings.
        /// </summary>
        [ObservableProperty] private ImageItem _selectedImage;
        /// <summary>
        /// The top-level item whose branch is active; assigning a non-null value also makes it
        /// SelectedImage, unless SelectEditThumbnail has raised _suppressRootSelection for the
        /// assignment.
        /// </summary>
        [ObservableProperty] private ImageItem _selectedRoot;
        /// <summary>
        /// The image or video sent as input with a render; in edit mode it holds the edit source
        /// preview instead, and CentralPreviewItem falls back to it.
        /// </summary>
        [ObservableProperty] private ImageItem _selectedInputImage;
        [ObservableProperty] private string _promptText = string.Empty;

        // Mask editing
        public ObservableCollection<EditMask> EditMasks { get; } = [];
        /// <summary>
        /// Set and cleared together with IsGenerating around a render or edit; the finally blocks
        /// reset both even when the request throws.
        /// </summary>
        [ObservableProperty] private bool _isProgressVisible;
        /// <summary>
        /// While true, RenderAsync and EditAsync return at once, and the options, inputs and edit
        /// toggle are disabled through the derived flags that OnIsGeneratingChanged raises.
        /// </summary>
        [ObservableProperty] private bool _isGenerating;
        /// <summary>
        /// True while a finished result or a selected top-level item is under review: result
        /// actions show and the prompt, options and right panel are locked until the user repeats,
        /// edits or starts from scratch.
        /// </summary>
        [ObservableProperty] private bool _isResultReviewActive;
        /// <summary>
        /// True after RepeatResult or CreateVideoFromImage: the selected result becomes a source,
        /// which unlocks a selected child and moves the central preview to the input image.
        /// </summary>
        [ObservableProperty] private bool _isShowingResultSource;
        /// <summary>
        /// Switches the primary action from render to edit; OnIsEditModeChanged clears masks and
        /// resets the edit kind whenever it turns false.
        /// </summary>
        [ObservableProperty] private bool _isEditMode;
        [ObservableProperty] private EditMaskTool _activeMaskTool = EditMaskTool.None;

        /// <summary>
        /// Turns on for about one second when a render or edit is started with nothing to send,
        /// after which a delayed continuation posts it back to false.
        /// </summary>
        [ObservableProperty] private bool _isPromptError;
        [ObservableProperty] private string _errorText = string.Empty;
        /// <summary>
        /// ShowError sets it and starts a five-second timer that clears it, unless a newer error
        /// has replaced the message in the meantime.
        /// </summary>
        [ObservableProperty] private bool _isErrorVisible;
        /// <summary>
        /// Set only after the recorder has started; its change hook seeds VoiceLevels, and
        /// SampleVoiceLevel does nothing while it is false.
        /// </summary>
        [ObservableProperty] private bool _isRecordingVoice;

        /// <summary>Normalised microphone levels; one entry per level bar. Only advances while recording.</summary>
        public ObservableCollection<double> VoiceLevels { get; } = [];

        /// <summary>
        /// True while a finished recording is being transcribed; it blocks a new capture through
        /// CanUseVoiceInput.
        /// </summary>
        [ObservableProperty] private bool _isTranscribingVoice;

        /// <summary>The fixed number of bars in the record-button level meter.</summary>
        private const int VoiceLevelBarCount = 10;

        // Shorter than the icon's outer size: bars never overlap the record button.
        private const double VoiceLevelMinHeight = 3;
        /// <summary>
        /// Bar heights run from 3 to 18; a microphone level of 0.5 gives 3 + 0.5 × 15 = 10.5.
        /// </summary>
        private const double VoiceLevelMaxHeight = 18;
        /// <summary>
        /// Language code passed with each recording to TranscribeAudioAsync.
        /// </summary>
        private const string VoiceLanguage = "ru";
        [ObservableProperty] private string _apiKey = string.Empty;
        /// <summary>
        /// ShowErrorAsync sets it for the two key-related codes, and every ShowError call clears
        /// it, so ShowErrorAsync must set it after calling ShowError or the flag would be lost.
        /// </summary>
        [ObservableProperty] private bool _isApiKeyErrorVisible;
        public bool IsVoiceInputAvailable => _voiceRecorder.IsSupported;
        /// <summary>
        /// Voice input needs a supported recorder, unlocked inputs and no transcription in
        /// progress; an active recording does not disable it, so the same control can end the
        /// capture.
        /// </summary>
        public bool CanUseVoiceInput => IsVoiceInputAvailable && AreUserInputsEnabled && !IsTranscribingVoice;
        /// <summary>
        /// A key made of whitespace counts as missing; SaveApiKey stores trimmed text, so such a
        /// key is saved as an empty string.
        /// </summary>
        public bool IsApiKeyMissing => string.IsNullOrWhiteSpace(ApiKey);
        /// <summary>
        /// True when there is no key at all, or when the visible error is one of the key-related
        /// failures that ShowErrorAsync flags.
        /// </summary>
        public bool IsApiKeyActionNeeded => IsApiKeyMissing || (IsErrorVisible && IsApiKeyErrorVisible);

        /// <summary>
        /// A selected item with a ParentId is an edit result; such children are read-only unless
        /// turned into a source.
        /// </summary>
        public bool IsChildSelected => SelectedImage is not null && !string.IsNullOrEmpty(SelectedImage.ParentId);
        /// <summary>
        /// A child locks the inputs until RepeatResult or CreateVideoFromImage turns on
        /// IsShowingResultSource.
        /// </summary>
        private bool IsChildLocked => IsChildSelected && !IsShowingResultSource;
        /// <summary>
        /// Model, ratio and duration controls are usable only when nothing is generating or under
        /// review, edit mode is off and no locked child is selected.
        /// </summary>
        public bool AreRenderOptionsEnabled => !IsGenerating && !IsEditMode && !IsChildLocked && !IsResultReviewActive;
        /// <summary>
        /// Prompt and input controls stay usable in edit mode even for a selected child, because
        /// the child is then the edit source.
        /// </summary>
        public bool AreUserInputsEnabled => !IsGenerating && !IsResultReviewActive && (IsEditMode || !IsChildLocked);
        /// <summary>
        /// The render/edit button hides during review and for a locked child, and shows again in
        /// edit mode.
        /// </summary>
        public bool IsPrimaryActionVisible => !IsResultReviewActive && (IsEditMode || !IsChildLocked);
        /// <summary>
        /// Result actions apply to a reviewed result or a selected child, but not once that item
        /// has become a source.
        /// </summary>
        public bool IsResultActionsVisible => !IsShowingResultSource && (IsResultReviewActive || IsChildSelected);
        public bool IsRightPanelEnabled => !IsGenerating && !IsResultReviewActive;

        /// <summary>
        /// When the result is reused as a source the input image comes first; otherwise the
        /// selected result comes first, and the input image shows when nothing is selected.
        /// </summary>
        public ImageItem CentralPreviewItem => IsShowingResultSource ? SelectedInputImage ?? SelectedImage : SelectedImage ?? SelectedInputImage;
        /// <summary>
        /// Drives whether the central area plays a video or shows an image; with no preview item it
        /// counts as an image.
        /// </summary>
        public bool IsCentralVideoSelected => CentralPreviewItem?.IsVideo == true;
        public bool IsCentralImageVisible => !IsCentralVideoSelected;

        /// <summary>
        /// Editing needs a selection that is not being reused as a source and no request in flight.
        /// </summary>
        public bool IsEditButtonVisible => SelectedImage is not null && !IsShowingResultSource && !IsGenerating;
        /// <summary>
        /// Constant true; no state in this view model changes it.
        /// </summary>
        public bool IsUpdateCheckVisible => true;
        /// <summary>
        /// The four text properties switch on IsEditMode and are raised again by
        /// OnIsEditModeChanged.
        /// </summary>
        public string PrimaryActionText => IsEditMode ? "Отредактировать" : "Отрисовать";
        public string PromptTitle => IsEditMode ? "Инструкция по редактированию" : "Текстовое описание";
        public string PromptWatermark => IsEditMode ? "Опишите, что нужно изменить: заменить, добавить или убрать..." : "Задайте текстовое описание...";
        public string EditButtonText => IsEditMode ? "Выйти из редактирования" : "Редактировать";
        /// <summary>
        /// Render options are hidden in edit mode and for a locked child, where they would not be
        /// applied.
        /// </summary>
        public bool IsRenderOptionsVisible => !IsEditMode && !IsChildLocked;
        /// <summary>
        /// Environment controls also show during correction edits, where any change from the
        /// source's baseline becomes an instruction in BuildEnvironmentChangesBlock.
        /// </summary>
        public bool IsEnvironmentOptionsVisible => IsRenderOptionsVisible || (IsEditMode && IsCorrectionMode);
        /// <summary>
        /// During correction edits they stay enabled even though the render options are disabled,
        /// unless a request is in flight.
        /// </summary>
        public bool AreEnvironmentOptionsEnabled => !IsGenerating && (AreRenderOptionsEnabled || (IsEditMode && IsCorrectionMode));
        /// <summary>
        /// Input media selection is a render-only control and is also hidden during result review.
        /// </summary>
        public bool IsMediaSelectionVisible => IsRenderOptionsVisible && !IsResultReviewActive;

        /// <summary>
        /// Shared as the first entry of all four option lists; ApplyEnvironmentControls adds
        /// nothing for it, and RestoreEnvironmentSelections falls back to index 0 for an unknown
        /// id.
        /// </summary>
        private static readonly PromptOption NoneOption = new PromptOption("none", "—", "");

        // Environment settings applied to render prompts
        public PromptOption[] EnvironmentOptions { get; } = [
            NoneOption,
            new PromptOption("env.forest", "Лес", "in a deep forest with tall pine trees, sunlight filtering through the foliage, moss-covered ground"),
            new PromptOption("env.mountains", "Горы", "against majestic snow-capped mountains with dramatic rocky peaks in the background"),
            new PromptOption("env.sea_shore", "Морской берег", "on a scenic sea shore with gentle waves rolling onto golden sand"),
            new PromptOption("env.lake", "Озеро", "by a calm mountain lake with mirror-like water reflecting the sky"),
            new PromptOption("env.meadow", "Луг", "in a blooming green meadow with wildflowers swaying in the breeze"),
            new PromptOption("env.desert", "Пустыня", "in a vast golden desert with rolling sand dunes stretching to the horizon"),
            new PromptOption("env.city", "Город", "in a modern city environment with glass skyscrapers and busy urban streets"),
            new PromptOption("env.jungle", "Джунгли", "in a lush tropical jungle with dense exotic vegetation and hanging vines"),
            new PromptOption("env.tundra", "Тундра", "in a vast arctic tundra with low vegetation and a cold permafrost landscape"),
            new PromptOption("env.winter_forest", "Зимний лес", "in a snow-covered winter forest with frosty branches and soft snowfall"),
        ];

        /// <summary>
        /// Ids are matched against the WeatherId stored on records; index 1 is the default picked
        /// by ApplyDefaultRequestOptions and by OnSelectedImageChanged when the selection is
        /// cleared.
        /// </summary>
        public PromptOption[] WeatherOptions { get; } = [
            NoneOption,
            new PromptOption("weather.clear", "Ясно", "clear cloudless sky with bright sunshine"),
            new PromptOption("weather.rain", "Дождь", "light rain with wet reflective surfaces"),
            new PromptOption("weather.heavy_rain", "Ливень", "heavy pouring rain with raindrops and splashes"),
            new PromptOption("weather.snow", "Снег", "gentle snowfall with snowflakes drifting through the air"),
            new PromptOption("weather.fog", "Туман", "thick fog softening the outlines of distant objects"),
            new PromptOption("weather.thunderstorm", "Гроза", "dramatic thunderstorm with dark clouds and lightning"),
            new PromptOption("weather.windy", "Ветрено", "strong wind bending the trees and carrying dust"),
            new PromptOption("weather.cloudy", "Облачно", "overcast cloudy sky with soft diffused light"),
        ];

        /// <summary>
        /// Ids are matched against the stored TimeOfDayId; index 1 is the default time of day.
        /// </summary>
        public PromptOption[] TimeOfDayOptions { get; } = [
            NoneOption,
            new PromptOption("tod.dawn", "Рассвет", "at dawn with the first pale rays of sunrise"),
            new PromptOption("tod.morning", "Утро", "in the morning with fresh golden light and long shadows"),
            new PromptOption("tod.day", "День", "in the middle of the day under bright daylight"),
            new PromptOption("tod.sunset", "Закат", "at sunset with warm orange and pink sky"),
            new PromptOption("tod.dusk", "Сумерки", "at dusk with deep blue twilight"),
            new PromptOption("tod.evening", "Вечер", "in the evening with warm artificial lights glowing"),
            new PromptOption("tod.night", "Ночь", "at night illuminated by the moon and stars"),
        ];

        /// <summary>
        /// Ids are matched against the stored SeasonId; index 1 is the default season.
        /// </summary>
        public PromptOption[] SeasonOptions { get; } = [
            NoneOption,
            new PromptOption("season.spring", "Весна", "in spring with fresh green leaves and blossoming trees"),
            new PromptOption("season.summer", "Лето", "in summer with lush greenery and warm sunny weather"),
            new PromptOption("season.autumn", "Осень", "in autumn with golden and red foliage falling from the trees"),
            new PromptOption("season.winter", "Зима", "in winter with deep snow cover and icy sparkle"),
        ];

        /// <summary>
        /// The four selections may be null or NoneOption and both add no phrase;
        /// ClearEnvironmentSelections uses null for children, whose records store no environment
        /// ids.
        /// </summary>
        [ObservableProperty] private PromptOption _selectedEnvironment;
        [ObservableProperty] private PromptOption _selectedWeather;
        [ObservableProperty] private PromptOption _selectedTimeOfDay;
        [ObservableProperty] private PromptOption _selectedSeason;

        /// <summary>
        /// Enumerable.Range(3, 13) yields 13 options, 3 through 15 seconds inclusive; the default
        /// is the 5-second entry.
        /// </summary>
        public DurationOption[] VideoDurations { get; } = Enumerable.Range(3, 13).Select(s => new DurationOption(s)).ToArray();
        [ObservableProperty] private DurationOption _selectedVideoDuration;

        public string[] VideoResolutions { get; } = ["360p", "480p", "720p", "1080p", "4K"];
        /// <summary>
        /// Passed unchanged to SetVideoOptions; the default 720p is restored when the selection is
        /// cleared.
        /// </summary>
        [ObservableProperty] private string _selectedVideoResolution = "720p";

        /// <summary>
        /// Ids are matched against the ModelId stored on records; RestoreImageModel and
        /// ApplyCommonRequestOptions pick a default entry by id and fall back to index 0.
        /// </summary>
        public ImageModelOption[] ImageModelOptions { get; } = [
            new ImageModelOption("qwen-image-2.1-pro", "Qwen Image 2.1 Pro"),
            new ImageModelOption("nano-banana-2.1", "Nano Banana 2.1"),
            new ImageModelOption("gpt-image-2.6-sunburst", "GPT Image 2.6 Sunburst"),
            new ImageModelOption("flux-3-image-klein", "Flux 3 Image Klein"),
        ];

        /// <summary>
        /// Ids are matched against stored ModelIds in RestoreVideoModel, with the same
        /// default-by-id and index-0 fallback as the image list.
        /// </summary>
        public VideoModelOption[] VideoModelOptions { get; } = [
            new VideoModelOption("gemini-omni-1.2-flash", "Gemini Omni 1.2 Flash"),
            new VideoModelOption("runway-aleph-2", "Runway Aleph 2"),
            new VideoModelOption("seedance-2.5", "Seedance 2.5"),
            new VideoModelOption("wan-3.0", "Wan 3.0"),
            new VideoModelOption("flux-3-video", "FLUX 3 Video"),
        ];

        /// <summary>
        /// Chooses the media type of a render, which model list and ratio group show, and which
        /// model id is sent and stored; OnSelectedImageChanged sets it from the selected item.
        /// </summary>
        [ObservableProperty] private bool _isVideoMode;

        /// <summary>
        /// Visibility of the image model picker versus the video options, raised by
        /// OnIsVideoModeChanged and OnSelectedImageChanged.
        /// </summary>
        public bool IsImageModelVisible => !IsVideoMode;
        public bool IsVideoOptionsVisible => IsVideoMode;

        [ObservableProperty] private ImageModelOption _selectedImageModel;
        [ObservableProperty] private VideoModelOption _selectedVideoModel;

        // Aspect ratio options: the image pipeline accepts five ratios, the video
        // pipeline only landscape and portrait ones.
        public AspectRatioOption[] ImageAspectRatios { get; } = [
            new AspectRatioOption("16:9", "16:9"),
            new AspectRatioOption("1:1", "1:1"),
            new AspectRatioOption("4:3", "4:3"),
            new AspectRatioOption("3:4", "3:4"),
            new AspectRatioOption("9:16", "9:16"),
        ];

        /// <summary>
        /// The video group offers only the landscape and portrait ratios.
        /// </summary>
        public AspectRatioOption[] VideoAspectRatios { get; } = [
            new AspectRatioOption("16:9", "16:9"),
            new AspectRatioOption("9:16", "9:16"),
        ];

        /// <summary>
        /// Only the ratio group that matches the current media mode is shown; OnIsVideoModeChanged
        /// raises both flags.
        /// </summary>
        public bool IsImageAspectRatioVisible => !IsVideoMode;
        public bool IsVideoAspectRatioVisible => IsVideoMode;

        /// <summary>
        /// Ratio of the first option marked selected, or null when the group has none;
        /// OnAspectRatioOptionChanged raises a change for it.
        /// </summary>
        public string SelectedImageAspectRatio =>
            ImageAspectRatios.FirstOrDefault(option => option.IsSelected)?.Ratio;

        public string SelectedVideoAspectRatio =>
            VideoAspectRatios.FirstOrDefault(option => option.IsSelected)?.Ratio;

        /// <summary>
        /// Selects the default ratio of each group - the configured value,
        /// with the first option standing in when the group doesn't offer it.
        /// </summary>
        private void InitializeAspectRatios()
        {
            // Defaults are selected before the handlers are attached, so these first selections do
            // not run OnAspectRatioOptionChanged.
            SelectAspectRatio(ImageAspectRatios, _config.RouterAiNorleVex.ImageAspectRatio);
            SelectAspectRatio(VideoAspectRatios, _config.RouterAiNorleVex.VideoAspectRatio);

            // Each handler captures its own option and group, so the handler knows which option
            // changed and which selected-ratio property to raise.
            foreach (var option in ImageAspectRatios)
                option.PropertyChanged += (_, _) => OnAspectRatioOptionChanged(option, ImageAspectRatios, nameof(SelectedImageAspectRatio));
            foreach (var option in VideoAspectRatios)
                option.PropertyChanged += (_, _) => OnAspectRatioOptionChanged(option, VideoAspectRatios, nameof(SelectedVideoAspectRatio));
        }

        /// <summary>
        /// Expects a non-empty group; case-insensitive match, with options[0] as the fallback.
        /// Example: a configured video ratio of 1:1 is not offered and selects 16:9.
        /// </summary>
        private static void SelectAspectRatio(AspectRatioOption[] options, string ratio)
        {
            var match = options.FirstOrDefault(option => string.Equals(option.Ratio, ratio, StringComparison.OrdinalIgnoreCase))
                        ?? options[0];
            // Only sets the match; once the handlers are attached, setting it runs
            // OnAspectRatioOptionChanged, which deselects the other options.
            match.IsSelected = true;
        }

        /// <summary>
        /// Keeps each group at exactly one selected ratio, mirroring the style list.
        /// </summary>
        private void OnAspectRatioOptionChanged(AspectRatioOption changed, AspectRatioOption[] group, string selectedProperty)
        {
            // Exclusivity is enforced only when an option becomes selected; deselecting the last
            // selected option leaves the group empty and its selected-ratio property returns null.
            if (changed.IsSelected)
            {
                foreach (var option in group)
                {
                    // Clearing another option re-enters this handler with IsSelected false, which
                    // skips the loop, so the cascade ends after one level.
                    if (!ReferenceEquals(option, changed) && option.IsSelected)
                        option.IsSelected = false;
                }
            }

            // Raised on both selection and deselection, so bindings read the new ratio or null.
            OnPropertyChanged(selectedProperty);
        }

        /// <summary>
        /// Correction is the default, and ResetEditModeKind restores it whenever the source changes
        /// or edit mode ends.
        /// </summary>
        [ObservableProperty] private EditKind _editModeKind = EditKind.Correction;
        [ObservableProperty] private StyleOption _selectedStyle;

        public StyleOption[] StyleOptions { get; } = StyleCatalog.Create();

        /// <summary>
        /// Radio-button view of EditModeKind; the setter ignores false so unchecking one button
        /// cannot change the kind, and only the checked side writes.
        /// </summary>
        public bool IsCorrectionMode
        {
            get => EditModeKind == EditKind.Correction;
            set { if (value) EditModeKind = EditKind.Correction; }
        }

        public bool IsStylizationMode
        {
            get => EditModeKind == EditKind.Stylization;
            set { if (value) EditModeKind = EditKind.Stylization; }
        }

        /// <summary>
        /// The style picker and the mask editor are mutually exclusive through EditModeKind, and
        /// both are hidden for video sources.
        /// </summary>
        public bool IsStylePickerVisible => IsEditMode && !IsVideoSelected && IsStylizationMode;

        public bool IsMaskEditorVisible => IsEditMode && !IsVideoSelected && IsCorrectionMode;
        public string ProjectIdForStaging => _projectId;
        /// <summary>
        /// Drawing is active only while the mask editor is visible and a tool is chosen.
        /// </summary>
        public bool IsMaskDrawingActive => IsMaskEditorVisible && ActiveMaskTool != EditMaskTool.None;
        public bool IsRectangleMaskToolActive => ActiveMaskTool == EditMaskTool.Rectangle;
        public bool IsEllipseMaskToolActive => ActiveMaskTool == EditMaskTool.Ellipse;
        public bool IsPenMaskToolActive => ActiveMaskTool == EditMaskTool.Pen;
        /// <summary>
        /// Leaving edit mode needs no selection, entering it does; re-evaluated through
        /// NotifyCanExecuteChanged when the selection, IsGenerating or IsEditMode changes.
        /// </summary>
        private bool CanToggleEditMode => !IsGenerating && (IsEditMode || SelectedImage is not null);
        /// <summary>
        /// An id that is null or not found maps to index 0, the NoneOption, so passing four nulls
        /// resets all four controls to their empty choice.
        /// </summary>
        private void RestoreEnvironmentSelections(string environmentId, string timeOfDayId, string weatherId, string seasonId)
        {
            SelectedEnvironment = EnvironmentOptions.FirstOrDefault(o => o.Id == environmentId) ?? EnvironmentOptions[0];
            SelectedTimeOfDay = TimeOfDayOptions.FirstOrDefault(o => o.Id == timeOfDayId) ?? TimeOfDayOptions[0];
            SelectedWeather = WeatherOptions.FirstOrDefault(o => o.Id == weatherId) ?? WeatherOptions[0];
            SelectedSeason = SeasonOptions.FirstOrDefault(o => o.Id == seasonId) ?? SeasonOptions[0];
        }
        /// <summary>
        /// Sets null rather than NoneOption; used when a child is selected.
        /// </summary>
        private void ClearEnvironmentSelections()
        {
            SelectedEnvironment = null;
            SelectedTimeOfDay = null;
            SelectedWeather = null;
            SelectedSeason = null;
        }
        /// <summary>
        /// Fallback chain: the stored id, then the default model id, then the first entry; a null
        /// id gives the default.
        /// </summary>
        private void RestoreImageModel(string modelId)
        {
            var model = ImageModelOptions.FirstOrDefault(m => m.Id == modelId)
                        ?? ImageModelOptions.FirstOrDefault(m => m.Id == "flux-3-image-klein")
                        ?? ImageModelOptions[0];
            SelectedImageModel = model;
        }
        private void RestoreVideoModel(string modelId)
        {
            var model = VideoModelOptions.FirstOrDefault(m => m.Id == modelId)
                        ?? VideoModelOptions.FirstOrDefault(m => m.Id == "gemini-omni-1.2-flash")
                        ?? VideoModelOptions[0];
            SelectedVideoModel = model;
        }
        /// <summary>
        /// A category contributes only when its selection is non-null and its Value is non-blank,
        /// so both null and NoneOption are skipped.
        /// </summary>
        private string ApplyEnvironmentControls(string prompt)
        {
            var env = SelectedEnvironment;
            var descriptions = new List<string>();
            if (env is not null && !string.IsNullOrWhiteSpace(env.Value))
                descriptions.Add(env.Value);

            var season = SelectedSeason;
            if (season is not null && !string.IsNullOrWhiteSpace(season.Value))
                descriptions.Add(season.Value);

            var tod = SelectedTimeOfDay;
            if (tod is not null && !string.IsNullOrWhiteSpace(tod.Value))
                descriptions.Add(tod.Value);

            var weather = SelectedWeather;
            if (weather is not null && !string.IsNullOrWhiteSpace(weather.Value))
                descriptions.Add(weather.Value);

            // With no phrases the prompt is returned untouched, trailing dots included.
            if (descriptions.Count == 0)
                return prompt;

            // Order is environment, season, time of day, weather. For example, "A red car." with
            // Forest and Dawn gives "A red car, in a deep forest …, at dawn with the first pale
            // rays of sunrise". Trailing dots and spaces are stripped before the comma; an empty
            // prompt gives the descriptions alone.
            var subject = prompt.TrimEnd('.', ' ');
            return (subject.Length > 0 ? subject + ", " : "") + string.Join(", ", descriptions);
        }

        // One service per settings source. `_remoteNorleVexService` is always
        // the fal.ai-direct service; `_routerAiNorleVexService` is always the
        // RouterAI service. The active one is chosen per call from
        // `_config.RouterAiNorleVex.Enabled`, so flipping that flag in
        // Settings takes effect on the next render instead of being read once
        // during ViewModel initialization.
        private NorleVex.Services.INorleVexService RemoteService =>
            _config.RouterAiNorleVex.Enabled ? _routerAiNorleVexService : _remoteNorleVexService;
        /// <summary>
        /// Records and settings go through this store: the API key, the last project id, help flags
        /// and every prompt record.
        /// </summary>
        private readonly NorleVex.Services.IGalleryStore _galleryStore;
        /// <summary>
        /// File operations go through it: staging inputs, output directories, thumbnails, sizes and
        /// deletions.
        /// </summary>
        private readonly NorleVex.Services.IFileStore _fileStore;
        // The VM reaches the gallery through `_galleryStore`, so this field is no longer read.
        private readonly NorleVex.Services.DatabaseService _databaseService;
        private readonly LocalNorleVexService _localNorleVexService;
        /// <summary>
        /// Both remote services get the API key in Initialize and SaveApiKey, so either can serve a
        /// request after the routing flag changes.
        /// </summary>
        private readonly RemoteNorleVexService _remoteNorleVexService;
        /// <summary>
        /// Render options and edits are sent to this service directly, whichever service
        /// RemoteService picks for the request itself.
        /// </summary>
        private readonly RouterAiNorleVexService _routerAiNorleVexService;
        private readonly TranslationService _translationService;
        private readonly IVoiceRecorder _voiceRecorder;
        private readonly AppConfig _config;
        /// <summary>
        /// Filters the records loaded into the gallery and scopes the staging and output
        /// directories.
        /// </summary>
        private readonly string _projectId;
        /// <summary>
        /// One source per shown error; cancelling it stops the pending auto-hide of the message it
        /// belongs to.
        /// </summary>
        private CancellationTokenSource _errorMessageCts;

        /// <summary>
        /// The item whose highlight OnSelectedImageChanged clears on the next change;
        /// DeselectSelectedThumbnail nulls it so that item is not touched again.
        /// </summary>
        private ImageItem _previousSelectedImage;
        /// <summary>
        /// Raised only inside SelectEditThumbnail, so assigning SelectedRoot there does not also
        /// select the root.
        /// </summary>
        private bool _suppressRootSelection;

        // Baseline used to rebuild the edit instruction: "in edit mode a selection
        // means a change" relative to the source's render settings.
        private string _editBaselineEnvironmentId;
        /// <summary>
        /// The four baselines are captured on entering edit mode and cleared on leaving it; a null
        /// baseline means the source had no setting in that category.
        /// </summary>
        private string _editBaselineTimeOfDayId;
        private string _editBaselineWeatherId;
        private string _editBaselineSeasonId;

        /// <summary>Settings key prefix for presistently dismissed help panels.</summary>
        private const string HelpSuppressedPrefix = "help.dismissed.";

        /// <summary>
        /// Bundles the constructor inputs so a caller can supply its own services; a null
        /// VoiceRecorder is resolved in the constructor.
        /// </summary>
        internal sealed record NorleVexWindowViewModelDependencies(
            DatabaseService DatabaseService,
            AppConfig Config,
            LocalNorleVexService LocalService,
            RemoteNorleVexService RemoteService,
            RouterAiNorleVexService RouterAiService,
            TranslationService TranslationService,
            IVoiceRecorder VoiceRecorder = null);

        /// <summary>
        /// The public constructor loads configuration and builds the default services through
        /// CreateDefaultDependencies.
        /// </summary>
        public NorleVexWindowViewModel(string projectId = null)
            : this(projectId, CreateDefaultDependencies())
        {
        }

        // There is no longer a "Local" mode; this window always renders
        // through the remote NorleVex service. RouterAI vs. fal.ai-direct is
        // chosen per call from `_config.RouterAiNorleVex.Enabled` (see
        // `RemoteService`) so the setting can be flipped without reopening the
        // window.
        internal NorleVexWindowViewModel(string projectId, NorleVexWindowViewModelDependencies dependencies)
        {
            // Dependencies are assigned before Initialize runs, because Initialize reads the
            // stores, _config and both remote services.
            _databaseService = dependencies.DatabaseService;
            // Seam first: tests may construct this VM headlessly, with or without the
            // platform bootstrap; make sure some store/file store is wired before Initialize()
            // touches GetApiKey/SaveApiKey and the file ops.
            _galleryStore = NorleVex.Services.AppPlatform.IsInitialized
                ? NorleVex.Services.AppPlatform.Services.GalleryStore
                : new NorleVex.Services.DesktopGalleryStore(dependencies.DatabaseService);
            // Uses the platform file store when the platform is initialized, otherwise a desktop
            // store.
            _fileStore = NorleVex.Services.AppPlatform.IsInitialized
                ? NorleVex.Services.AppPlatform.Services.FileStore
                : new NorleVex.Services.DesktopFileStore();
            _config = dependencies.Config;
            _localNorleVexService = dependencies.LocalService;
            _remoteNorleVexService = dependencies.RemoteService;
            _routerAiNorleVexService = dependencies.RouterAiService;
            _translationService = dependencies.TranslationService;
            // Seam: tests may build this VM without the platform bootstrap; fall
            // back to the host-wired recorder.
            _voiceRecorder = dependencies.VoiceRecorder
                             ?? (NorleVex.Services.AppPlatform.IsInitialized
                                 ? NorleVex.Services.AppPlatform.Services.VoiceRecorder
                                 : new NorleVex.Services.DesktopVoiceRecorder());

            // Project id: the explicit argument, then the last saved project, then a new GUID;
            // saving it back lets the next parameterless open reopen the same project.
            _projectId = projectId ?? _galleryStore.GetSetting("last_project_id") ?? Guid.NewGuid().ToString();
            _galleryStore.SaveSetting("last_project_id", _projectId);

            // Must run last, after every field above is assigned.
            Initialize();
        }

        /// <summary>
        /// Loads configuration once and hands the same config object to each service; no voice
        /// recorder is passed, so the constructor resolves one.
        /// </summary>
        private static NorleVexWindowViewModelDependencies CreateDefaultDependencies()
        {
            var configurationService = new ConfigurationService();
            var config = configurationService.Load();
            return new NorleVexWindowViewModelDependencies(
                new DatabaseService(),
                config,
                new LocalNorleVexService(config),
                new RemoteNorleVexService(config),
                new RouterAiNorleVexService(config),
                new TranslationService());
        }

        private void Initialize()
        {
            // Handlers are attached here first, so the SelectAspectRatio calls inside
            // ApplyDefaultRequestOptions then also deselect the other ratios.
            InitializeAspectRatios();
            ApplyDefaultRequestOptions();
            InitializeStyles();

            // A missing key becomes an empty string, which makes IsApiKeyMissing true and raises
            // the key-related flags.
            ApiKey = _galleryStore.GetApiKey() ?? string.Empty;
            _remoteNorleVexService.SetApiKey(ApiKey);
            _routerAiNorleVexService.SetApiKey(ApiKey);

            // Delete database records and their files older than 6 months
            var cutoffDate = DateTime.UtcNow.AddMonths(-6);
            // Cleanup runs before loading, so expired records and their files never appear in the
            // gallery.
            CleanupOldRecordsAndFiles(cutoffDate);

            LoadDatabaseRecords();

            // A brand-new project has no API key yet; make that visible right away instead
            // of letting the user find out through a failed render.
            if (IsApiKeyMissing)
            {
                // Logged and shown at startup; RenderAsync and EditAsync also refuse to run while
                // the key is missing.
                AppLogger.Warn("No API key configured: rendering is disabled until one is entered.");
                ShowError("API-ключ не задан. Нажмите кнопку с ключом в правом нижнем углу, чтобы ввести ключ.");
            }
        }

        /// <summary>
        /// Common defaults plus index 1 of each environment list, as the trailing comments name.
        /// </summary>
        private void ApplyDefaultRequestOptions()
        {
            ApplyCommonRequestOptions();
            SelectedEnvironment = EnvironmentOptions[1]; // Forest
            SelectedTimeOfDay = TimeOfDayOptions[1];     // Dawn
            SelectedWeather = WeatherOptions[1];         // Clear
            SelectedSeason = SeasonOptions[1];           // Spring
        }

        /// <summary>
        /// Same as the defaults but with every environment category on NoneOption, so a new video
        /// prompt carries no environment phrases unless the user chooses some.
        /// </summary>
        private void ApplyNeutralRequestOptions()
        {
            ApplyCommonRequestOptions();
            RestoreEnvironmentSelections(null, null, null, null);
        }

        /// <summary>
        /// Resets the duration to 5 seconds, both ratio groups to the configured values and both
        /// models to their defaults; the video resolution is left as it is.
        /// </summary>
        private void ApplyCommonRequestOptions()
        {
            SelectedVideoDuration = VideoDurations.FirstOrDefault(d => d.Seconds == 5) ?? VideoDurations[0];
            SelectAspectRatio(ImageAspectRatios, _config.RouterAiNorleVex.ImageAspectRatio);
            SelectAspectRatio(VideoAspectRatios, _config.RouterAiNorleVex.VideoAspectRatio);
            SelectedImageModel = ImageModelOptions.FirstOrDefault(m => m.Id == "flux-3-image-klein") ?? ImageModelOptions[0];
            SelectedVideoModel = VideoModelOptions.FirstOrDefault(m => m.Id == "gemini-omni-1.2-flash") ?? VideoModelOptions[0];
        }

        /// <summary>
        /// A no-op unless a result is under review or a child is selected.
        /// </summary>
        public void StartNewRequestFromScratch()
        {
            if (!IsResultReviewActive && !IsChildSelected)
                return;

            IsResultReviewActive = false;
            IsShowingResultSource = false;
            // Clearing SelectedImage runs OnSelectedImageChanged with null, which resets the
            // prompt, modes and options; the lines after it clear what that handler leaves and
            // re-apply the defaults.
            SelectedImage = null;
            DeselectSelectedThumbnail();
            PromptText = string.Empty;
            SelectedInputImage = null;
            EditMasks.Clear();
            ActiveMaskTool = EditMaskTool.None;
            ResetEditModeKind();
            IsVideoMode = false;
            ApplyDefaultRequestOptions();
        }

        /// <summary>
        /// Null becomes an empty string and surrounding whitespace is trimmed; the stored key and
        /// both services get the same normalized value.
        /// </summary>
        public void SaveApiKey(string apiKey)
        {
            var normalized = apiKey?.Trim() ?? string.Empty;
            ApiKey = normalized;
            _galleryStore.SaveApiKey(normalized);
            _remoteNorleVexService.SetApiKey(normalized);
            _routerAiNorleVexService.SetApiKey(normalized);
        }

        /// <summary>
        /// Whether the help panel for <paramref name="helpKey"/> was persistently
        /// dismissed with "Больше не показывать".
        /// </summary>
        public bool IsHelpSuppressed(string helpKey) =>
            _galleryStore.GetSetting(HelpSuppressedPrefix + helpKey) == "1";

        /// <summary>
        /// Persists the "Больше не показывать" choice for the help panel
        /// <paramref name="helpKey"/>. The key is forward-only: once set, it is never cleared.
        /// </summary>
        public void SuppressHelp(string helpKey) =>
            _galleryStore.SaveSetting(HelpSuppressedPrefix + helpKey, "1");

        /// <summary>
        /// Two passes: the first builds an item for each record of this project with an output, the
        /// second sorts them by creation date and attaches each one either to Images or to its
        /// top-level ancestor.
        /// </summary>
        private void LoadDatabaseRecords()
        {
            var prompts = _galleryStore.GetAllPrompts();

            // Children may appear before their parents; the UI tree lives on the original parent.
            var videoThumbnailsToCreate = new List<(ImageItem Item, string VideoPath, string ThumbnailPath)>();
            var itemsWithParents = new List<ImageItem>();
            foreach (var prompt in prompts)
            {
                // Records from other projects, without a project id or without an output are
                // skipped.
                if (string.IsNullOrEmpty(prompt.ProjectId) || prompt.ProjectId != _projectId || string.IsNullOrEmpty(prompt.OutputImageUri))
                    continue;

                // A missing or unparsable CreatedAt falls back to the current time, which sorts
                // that record last in the second pass.
                var date = DateTime.UtcNow;
                if (!string.IsNullOrEmpty(prompt.CreatedAt) &&
                    DateTime.TryParse(prompt.CreatedAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedDate))
                {
                    date = parsedDate;
                }

                // Loaded items show Unknown dimensions and size; only new renders and edits
                // measure them.
                var item = new ImageItem
                {
                    PromptId = prompt.PromtId,
                    Name = _fileStore.GetFileName(prompt.OutputImageUri),
                    Path = prompt.OutputImageUri,
                    Dimensions = "Unknown",
                    Size = "Unknown",
                    Prompt = prompt.Promt,
                    InputImagePath = prompt.InputImageUri,
                    CreationDate = date,
                    IsVideo = _fileStore.IsVideoFile(prompt.OutputImageUri),
                    EnvironmentId = prompt.EnvironmentId,
                    TimeOfDayId = prompt.TimeOfDayId,
                    WeatherId = prompt.WeatherId,
                    SeasonId = prompt.SeasonId,
                    ModelId = prompt.ModelId,
                    ParentId = prompt.ParentId,
                };
                // For a video, an existing thumbnail is used; a missing thumbnail is queued for
                // extraction when the video file still exists, and otherwise the item stays
                // without one.
                if (item.IsVideo)
                {
                    var expectedThumbnail = _fileStore.GetVideoThumbnailPath(prompt.OutputImageUri, prompt.PromtId);
                    if (_fileStore.Exists(expectedThumbnail))
                        item.ThumbnailPath = expectedThumbnail;
                    else if (_fileStore.Exists(prompt.OutputImageUri))
                        videoThumbnailsToCreate.Add((item, prompt.OutputImageUri, expectedThumbnail));
                }
                else
                {
                    item.ThumbnailPath = prompt.OutputImageUri;
                }
                itemsWithParents.Add(item);
            }

            // Items without a PromptId cannot act as parents; for a duplicated PromptId the first
            // item wins.
            var itemsById = itemsWithParents
                .Where(item => !string.IsNullOrEmpty(item.PromptId))
                .GroupBy(item => item.PromptId)
                .ToDictionary(group => group.Key, group => group.First());

            // Sorting by date keeps Images and each root's Children in creation order.
            foreach (var item in itemsWithParents.OrderBy(item => item.CreationDate))
            {
                // A child whose parent is not among this project's loaded items becomes a
                // top-level item, and so does an item naming itself as parent.
                if (!string.IsNullOrEmpty(item.ParentId) &&
                    itemsById.TryGetValue(item.ParentId, out var ancestor) &&
                    !ReferenceEquals(ancestor, item))
                {
                    // Walk up to the top-level ancestor, stopping on a self-referencing parent id.
                    while (!string.IsNullOrEmpty(ancestor.ParentId) &&
                           itemsById.TryGetValue(ancestor.ParentId, out var parentAncestor) &&
                           !ReferenceEquals(parentAncestor, ancestor))
                    {
                        ancestor = parentAncestor;
                    }

                    // Example: C has parent B and B has parent A, so C is added to A.Children and
                    // the tree stays two levels deep.
                    ancestor.Children.Add(item);
                }
                else
                {
                    Images.Add(item);
                }
            }

            // Missing video thumbnails are backfilled off the UI thread, after a short delay
            // that avoids thumbnail work competing with gallery population.
            if (videoThumbnailsToCreate.Count > 0)
                _ = GenerateMissingThumbnailsAsync(videoThumbnailsToCreate);
        }

        /// <summary>
        /// Extracts thumbnails for recorded videos that don't have one yet, then surfaces them
        /// in the gallery. Runs detached from the UI thread; a small delay lets gallery population
        /// settle first.
        /// </summary>
        private async Task GenerateMissingThumbnailsAsync(List<(ImageItem Item, string VideoPath, string ThumbnailPath)> pending)
        {
            // ConfigureAwait(false) lets the loop continue off the UI thread; each finished
            // thumbnail is posted back to the UI thread before it is assigned.
            await Task.Delay(1500).ConfigureAwait(false);
            // Thumbnails are extracted one at a time, each with a 5000 ms limit; a failed
            // extraction leaves that item's ThumbnailPath unset.
            foreach (var entry in pending)
            {
                if (await _fileStore.ExtractVideoThumbnailAsync(entry.VideoPath, entry.ThumbnailPath, timeoutMs: 5000))
                    Dispatcher.UIThread.Post(() => entry.Item.ThumbnailPath = entry.ThumbnailPath);
            }
        }

        /// <summary>
        /// For each record older than the cutoff, the input and output files are deleted first and
        /// then the record.
        /// </summary>
        private void CleanupOldRecordsAndFiles(DateTime cutoffDate)
        {
            // ToList materializes the query before any record is deleted.
            var oldPrompts = _galleryStore.GetPromptsOlderThan(cutoffDate).ToList();
            foreach (var prompt in oldPrompts)
            {
                _fileStore.Delete(prompt.InputImageUri);
                _fileStore.Delete(prompt.OutputImageUri);
                _galleryStore.DeletePrompt(prompt.PromtId);
            }
        }

        public bool IsVideoSelected => SelectedImage?.IsVideo == true;

        /// <summary>
        /// Selecting a style card sets SelectedStyle, whose change hook clears the other cards;
        /// deselecting a card leaves SelectedStyle as it is.
        /// </summary>
        private void InitializeStyles()
        {
            foreach (var style in StyleOptions)
            {
                style.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(StyleOption.IsSelected) && style.IsSelected)
                        SelectedStyle = style;
                };
            }
        }

        /// <summary>
        /// Loads the bundled previews for the style cards the first time stylization
        /// mode opens, so no decoding happens at startup.
        /// </summary>
        private void EnsureStylePreviews()
        {
            // Previews that are already loaded are kept; only null previews are loaded.
            foreach (var style in StyleOptions)
                style.Preview ??= StylePreviewAssets.TryLoad(style);
        }

        /// <summary>
        /// Switching sources or leaving edit mode always returns to local correction.
        /// </summary>
        private void ResetEditModeKind()
        {
            // Setting SelectedStyle to null makes OnSelectedStyleChanged clear every selected
            // card, and the loop clears the rest; clearing a card does not write SelectedStyle
            // back.
            EditModeKind = EditKind.Correction;
            SelectedStyle = null;
            foreach (var style in StyleOptions)
                style.IsSelected = false;
        }

        /// <summary>
        /// Returns early when voice input is unavailable or already recording; IsRecordingVoice
        /// turns true only after StartAsync succeeds, so a failed start leaves the meter idle and
        /// shows an error.
        /// </summary>
        public async Task BeginVoiceCaptureAsync()
        {
            if (!CanUseVoiceInput || IsRecordingVoice)
                return;

            if (IsApiKeyMissing)
            {
                ShowError("API-ключ не задан. Нажмите кнопку с ключом в правом нижнем углу, чтобы ввести ключ.");
                return;
            }

            try
            {
                // ConfigureAwait(true) resumes on the calling context, so the property changes
                // that follow are raised on the UI thread.
                await _voiceRecorder.StartAsync().ConfigureAwait(true);
                IsRecordingVoice = true;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Failed to start voice capture: " + ex.Message);
                ShowError("Не удалось получить доступ к микрофону.");
            }
        }

        /// <summary>
        /// Does nothing unless recording; the flag is cleared before StopAsync, so SampleVoiceLevel
        /// stops and a second call returns early.
        /// </summary>
        public async Task EndVoiceCaptureAsync()
        {
            if (!IsRecordingVoice)
                return;

            IsRecordingVoice = false;

            VoiceRecording recording;
            try
            {
                recording = await _voiceRecorder.StopAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Failed to stop voice capture: " + ex.Message);
                ShowError("Не удалось завершить запись.");
                return;
            }

            // A null or empty recording is dropped without an error message.
            if (recording == null || recording.Data.Length == 0)
                return;

            IsTranscribingVoice = true;
            // Any visible error is hidden while the transcription runs.
            IsErrorVisible = false;
            try
            {
                var text = await RemoteService
                    .TranscribeAudioAsync(recording.Data, recording.Format, VoiceLanguage)
                    .ConfigureAwait(true);
                AppendTranscription(text);
            }
            catch (Exception ex)
            {
                // Uses the code of the innermost RenderException, or ERR-0000 when the chain has
                // none.
                var errorCode = RenderException.FindRootRenderException(ex)?.ErrorCode ?? "ERR-0000";
                AppLogger.Error(errorCode, "Voice transcription failed: " + ex.Message, ex);
                ShowError("Не удалось распознать речь. Попробуйте ещё раз.");
            }
            finally
            {
                IsTranscribingVoice = false;
            }
        }

        /// <summary>
        /// Appends with a single space after trimming; for example "red car  " plus " on a road"
        /// gives "red car on a road". Blank text leaves the prompt unchanged.
        /// </summary>
        private void AppendTranscription(string text)
        {
            var transcription = (text ?? string.Empty).Trim();
            if (transcription.Length == 0)
                return;

            PromptText = string.IsNullOrWhiteSpace(PromptText)
                ? transcription
                : PromptText.TrimEnd() + " " + transcription;
        }

        /// <summary>
        /// Timer tick driven by the window: while recording, pushes the recorder's latest microphone
        /// level in as the newest entry of <see cref="VoiceLevels"/>, which is what makes the bars scroll.
        /// </summary>
        internal void SampleVoiceLevel()
        {
            // Outside recording the bars stay frozen at their last heights.
            if (!IsRecordingVoice)
                return;

            // NaN and negative levels become 0 and levels above 1 become 1, so bar heights stay
            // between the minimum and maximum.
            var level = _voiceRecorder.CurrentLevel;
            if (double.IsNaN(level) || level < 0)
                level = 0;
            else if (level > 1)
                level = 1;

            // Linear map from the clamped level onto the bar height range.
            var barHeight = VoiceLevelMinHeight + level * (VoiceLevelMaxHeight - VoiceLevelMinHeight);

            // The collection holds exactly VoiceLevelBarCount entries (see OnIsRecordingVoiceChanged);
            // the oldest falls off the front so every bar moves one slot leftwards.
            if (VoiceLevels.Count >= VoiceLevelBarCount)
                VoiceLevels.RemoveAt(0);
            VoiceLevels.Add(barHeight);
        }

        /// <summary>
        /// Exiting edit mode restores the selection's prompt and input; entering it needs a
        /// selection and the router service, and it prepares an empty instruction over the source
        /// preview.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanToggleEditMode))]
        private void ToggleEditMode()
        {
            if (IsEditMode)
            {
                IsEditMode = false;
                // Baselines are cleared so a later render compares nothing against stale ids.
                _editBaselineEnvironmentId = null;
                _editBaselineTimeOfDayId = null;
                _editBaselineWeatherId = null;
                _editBaselineSeasonId = null;
                if (SelectedImage is not null)
                {
                    // Restores the selection's prompt without any generated edit block, and
                    // restores its original input.
                    PromptText = GetDisplayPrompt(SelectedImage);
                    UpdateSelectedInputImage(SelectedImage.InputImagePath);
                }
                // OnIsEditModeChanged has just cleared result review, so a top-level selection is
                // put back into review here.
                if (SelectedImage is not null && !IsChildSelected)
                {
                    SelectedImage.IsSelected = true;
                    SelectedRoot = SelectedImage;
                    IsResultReviewActive = true;
                }
                return;
            }

            if (SelectedImage is null)
            {
                ShowError("Выберите изображение или видео для редактирования.");
                return;
            }
            // Edits are sent only through the router service, so entry is refused while it is
            // disabled.
            if (!_config.RouterAiNorleVex.Enabled)
            {
                ShowError("Редактирование доступно только в режиме RouterAI.");
                return;
            }

            EditMasks.Clear();
            ActiveMaskTool = EditMaskTool.None;
            // The source preview becomes the input image shown on the mask canvas.
            UpdateSelectedInputImage(GetEditSourcePreviewPath(SelectedImage));
            // The prompt starts empty so the current settings show as placeholders instead of a
            // pre-filled instruction; only explicitly changed settings become edit instructions.
            PromptText = string.Empty;
            ResetEditModeKind();

            // Baseline = the source's current settings; selecting a different value in edit mode
            // rebuilds them into the instruction. The displayed selections themselves are reset
            // so they show as placeholders rather than as chosen values.
            _editBaselineEnvironmentId = SelectedEnvironment?.Id;
            _editBaselineTimeOfDayId = SelectedTimeOfDay?.Id;
            _editBaselineWeatherId = SelectedWeather?.Id;
            _editBaselineSeasonId = SelectedSeason?.Id;
            // After this reset all four controls show NoneOption; BuildEnvironmentChangesBlock
            // later compares each new choice with the baseline captured above.
            RestoreEnvironmentSelections(null, null, null, null);

            // Set last; its change hook clears result review and the source flag after the edit
            // state is prepared.
            IsEditMode = true;
        }

        /// <summary>
        /// Turns the reviewed or selected result into a source, unlocking the inputs with its
        /// prompt and input kept.
        /// </summary>
        [RelayCommand]
        private void RepeatResult()
        {
            if (!IsResultReviewActive && !IsChildSelected)
                return;

            IsResultReviewActive = false;
            IsShowingResultSource = true;
            DeselectSelectedThumbnail();
            // The result branch is a source: show its original settings as placeholders,
            // not as selected values (which matters when the source is another result).
            if (IsChildSelected)
                RestoreEnvironmentSelections(null, null, null, null);
        }

        /// <summary>
        /// Starts a video request from the image in the central preview; videos and an empty
        /// preview are ignored.
        /// </summary>
        [RelayCommand]
        private void CreateVideoFromImage()
        {
            var image = CentralPreviewItem;
            if (image is null || image.IsVideo)
                return;

            IsResultReviewActive = false;
            IsShowingResultSource = true;
            DeselectSelectedThumbnail();
            PromptText = string.Empty;
            EditMasks.Clear();
            ActiveMaskTool = EditMaskTool.None;
            ResetEditModeKind();
            ApplyNeutralRequestOptions();
            IsVideoMode = true;
            // The image becomes the input; SelectedImage is kept, while IsShowingResultSource
            // unlocks the inputs and moves the preview to that input.
            UpdateSelectedInputImage(image.Path);
        }

        /// <summary>
        /// Removes the highlight without changing SelectedImage, so the prompt and settings stay;
        /// setting SelectedRoot to null does not trigger a selection, because its hook ignores
        /// null.
        /// </summary>
        private void DeselectSelectedThumbnail()
        {
            if (SelectedImage is not null)
                SelectedImage.IsSelected = false;

            _previousSelectedImage = null;
            SelectedRoot = null;
        }

        /// <summary>
        /// Ignored unless the mask editor is visible; an unknown name maps to None, and picking the
        /// active tool again turns it off, so Pen followed by Pen gives None.
        /// </summary>
        [RelayCommand]
        private void SetMaskTool(string tool)
        {
            if (!IsMaskEditorVisible)
                return;

            var selectedTool = tool switch
            {
                "Rectangle" => EditMaskTool.Rectangle,
                "Ellipse" => EditMaskTool.Ellipse,
                "Pen" => EditMaskTool.Pen,
                _ => EditMaskTool.None
            };

            ActiveMaskTool = ActiveMaskTool == selectedTool ? EditMaskTool.None : selectedTool;
        }

        [RelayCommand]
        private void ClearMasks()
        {
            EditMasks.Clear();
            ActiveMaskTool = EditMaskTool.None;
        }

        /// <summary>
        /// Masks with a blank instruction are dropped; the rest keep their EditMasks order.
        /// </summary>
        private List<EditMask> CollectEditRegions() =>
            EditMasks.Where(m => !string.IsNullOrWhiteSpace(m.Instruction)).ToList();

        /// <summary>
        /// Untranslated version, used to validate the edit and as the stored prompt; stylization
        /// sends the style's own prompt instead.
        /// </summary>
        private string BuildEditPrompt()
        {
            if (IsStylizationMode)
                return SelectedStyle?.Prompt ?? string.Empty;

            var regions = CollectEditRegions();
            return EditPromptBuilder.Build(
                PromptText.Trim(),
                regions,
                regions.Select(m => m.Instruction.Trim()).ToList(),
                BuildEnvironmentChangesBlock());
        }

        /// <summary>
        /// Only the environment settings the user actually changed from the source's own are sent
        /// with an edit, per category.
        /// </summary>
        private string BuildEnvironmentChangesBlock()
        {
            var changes = new List<string>();
            // Each category contributes a line only when the builder reports a change from the
            // source's baseline.
            AddEnvironmentChange(changes, "environment", _editBaselineEnvironmentId, SelectedEnvironment);
            AddEnvironmentChange(changes, "time of day", _editBaselineTimeOfDayId, SelectedTimeOfDay);
            AddEnvironmentChange(changes, "weather", _editBaselineWeatherId, SelectedWeather);
            AddEnvironmentChange(changes, "season", _editBaselineSeasonId, SelectedSeason);
            return EditPromptBuilder.BuildEnvironmentChanges(changes);
        }

        private static void AddEnvironmentChange(List<string> changes, string category, string originalId, PromptOption selected)
        {
            // The builder returns null when there is no change to report, and such categories are
            // skipped.
            var change = EditPromptBuilder.BuildEnvironmentChange(category, originalId, selected?.Id);
            if (change != null)
                changes.Add(change);
        }

        /// <summary>
        /// Translates the correction prompt to English and the user's region
        /// instructions, rebuilding the assembled prompt from those translations.
        /// Regions are translated as ONE batch separated by unique markers, so the
        /// instructions can still be split back apart in creation order; if the
        /// split fails, every instruction is sent untranslated.
        /// </summary>
        private async Task<string> BuildTranslatedEditPromptAsync()
        {
            // The style prompt is sent without translation.
            if (IsStylizationMode)
                return SelectedStyle?.Prompt ?? string.Empty;

            var regions = CollectEditRegions();
            // ConfigureAwait(true) keeps the work on the UI thread, where the selection properties
            // are read afterwards.
            var promptText = await _translationService.TranslateToEnglishAsync(PromptText.Trim()).ConfigureAwait(true);
            var regionInstructions = await TranslateRegionInstructionsAsync(regions).ConfigureAwait(true);
            return EditPromptBuilder.Build(promptText, regions, regionInstructions, BuildEnvironmentChangesBlock());
        }

        /// <summary>
        /// Zero regions give an empty list, one region gives one translation call, and several
        /// regions are joined into one call and split back apart.
        /// </summary>
        private async Task<List<string>> TranslateRegionInstructionsAsync(IReadOnlyList<EditMask> regions)
        {
            if (regions.Count == 0)
                return new List<string>();

            var originals = regions.Select(m => m.Instruction.Trim()).ToList();
            if (originals.Count == 1)
            {
                var single = await _translationService.TranslateToEnglishAsync(originals[0]).ConfigureAwait(true);
                return new List<string> { single.Trim() };
            }

            // A user instruction carrying the batch marker itself would corrupt the split.
            if (originals.Any(instruction => instruction.Contains(EditPromptBuilder.InstructionMarker, StringComparison.Ordinal)))
            {
                AppLogger.Warn("A region instruction contains the batch marker; sending the instructions untranslated.");
                return originals;
            }

            var joined = EditPromptBuilder.JoinInstructions(originals);
            var translated = await _translationService.TranslateToEnglishAsync(joined).ConfigureAwait(true);
            // The expected part count is passed so a translation that merged or dropped markers
            // fails the split.
            if (EditPromptBuilder.TrySplitInstructions(translated, originals.Count, out var parts))
                return parts;

            AppLogger.Warn("Region instructions could not be split after translation; sending them untranslated.");
            return originals;
        }

        /// <summary>
        /// Edit results carry UserPrompt; loaded items do not, so their stored prompt is cut at the
        /// generated block and trailing whitespace is trimmed.
        /// </summary>
        internal static string GetDisplayPrompt(ImageItem item)
        {
            if (!string.IsNullOrEmpty(item.UserPrompt))
                return item.UserPrompt;

            // Strip any generated block from the stored prompt; the user's own text stays.
            var fullPrompt = item.Prompt ?? string.Empty;
            var blockStart = EditPromptBuilder.FindGeneratedBlock(fullPrompt);
            return blockStart < 0
                ? fullPrompt
                : fullPrompt.Substring(0, blockStart).TrimEnd();
        }

        /// <summary>
        /// The image used as an edit source preview: the thumbnail when there is one,
        /// otherwise the original file.
        /// </summary>
        private static string GetEditSourcePreviewPath(ImageItem item)
        {
            // When a thumbnail exists, the preview uses it rather than the original file.
            if (!string.IsNullOrWhiteSpace(item.ThumbnailPath))
                return item.ThumbnailPath;

            return item.Path;
        }

        /// <summary>
        /// Selects an edit directly from a result-branch thumbnail while keeping that branch expanded.
        /// Selecting the original root collapses its branch through the normal root-selection path.
        /// </summary>
        public void SelectEditThumbnail(ImageItem root, ImageItem child)
        {
            // The flag is raised only around the root assignment; SelectedImage is then set to the
            // child directly.
            _suppressRootSelection = true;
            SelectedRoot = root;
            _suppressRootSelection = false;
            SelectedImage = child;
        }

        /// <summary>
        /// Selects an edit while ensuring its source branch remains expanded afterwards.
        /// </summary>
        public void SelectEditThumbnail(ImageItem child) =>
            SelectEditThumbnail(FindRoot(child), child);

        /// <summary>
        /// Assigning SelectedRoot already selects the item; setting review explicitly also covers
        /// reselecting an item that is already selected, where the change hook does not run.
        /// </summary>
        public void SelectRootThumbnail(ImageItem item)
        {
            SelectedRoot = item;
            SelectedImage = item;
            item.IsSelected = true;
            if (!IsEditMode && !IsChildSelected)
            {
                IsShowingResultSource = false;
                IsResultReviewActive = true;
            }
        }

        /// <summary>
        /// Checks the top-level list first; for an item whose parent is itself a child it walks up
        /// through Images and their Children, with the visited set ending any loop on repeated ids.
        /// </summary>
        private ImageItem FindRoot(ImageItem item)
        {
            if (string.IsNullOrEmpty(item.ParentId))
                return item;

            // Example: an edit whose ParentId is the PromptId of a top-level item returns that
            // item at once.
            var root = Images.FirstOrDefault(i => i.PromptId == item.ParentId);
            if (root is not null)
                return root;

            // The direct parent may itself be an expanded child when an image is edited multiple
            // times. Walk back to the top-level root without looping on unexpected stale data.
            var current = item;
            var visited = new HashSet<string>();
            while (!string.IsNullOrEmpty(current.ParentId) && visited.Add(current.PromptId))
            {
                var parent = Images.FirstOrDefault(i => i.PromptId == current.ParentId)
                             ?? Images.SelectMany(r => r.Children).FirstOrDefault(c => c.PromptId == current.ParentId);
                if (parent is null)
                    break;
                current = parent;
            }

            return current;
        }

        private bool IsVideoFile(string path) => _fileStore.IsVideoFile(path);

        /// <summary>
        /// Guarded against re-entry by IsGenerating; in edit mode the work goes to EditAsync.
        /// </summary>
        [RelayCommand]
        private async Task RenderAsync()
        {
            if (IsGenerating)
                return;

            if (IsEditMode)
            {
                await EditAsync();
                return;
            }

            // Block rendering up front when there is no API key, so the request never fails
            // later with a cryptic 401 from the RouterAI/fal.ai endpoint.
            if (IsApiKeyMissing)
            {
                AppLogger.Warn("Render blocked: no API key has been configured.");
                ShowError("API-ключ не задан. Нажмите кнопку с ключом в правом нижнем углу, чтобы ввести ключ.");
                return;
            }

            // A render needs either prompt text or an input image.
            if (string.IsNullOrWhiteSpace(PromptText) && SelectedInputImage == null)
            {
                // The flag flashes and is cleared about one second later.
                IsPromptError = true;

                // Reset the error visibility after 1 second
                Task.Delay(1000).ContinueWith(_ => Dispatcher.UIThread.Post(() => IsPromptError = false), TaskScheduler.FromCurrentSynchronizationContext());

                return;
            }

            // Clears the current error and cancels its hide timer before the request starts.
            IsErrorVisible = false;
            _errorMessageCts?.Cancel();

            IsResultReviewActive = false;
            IsProgressVisible = true;
            IsGenerating = true;
            AppLogger.Debug("[Render] started");
            try
            {
                // The id is created first so the staged input and the record share it.
                var promptId = Guid.NewGuid().ToString();
                string inputImageLocalPath = null;

                // The input is copied into the project's staging area under this prompt id.
                if (SelectedInputImage?.Path is { } sourcePath)
                    inputImageLocalPath = _fileStore.StageInputImage(sourcePath, _projectId, promptId);

                var outputDir = _fileStore.GetOutputDirectory(_projectId);
                AppLogger.Debug($"[Render] staged input='{inputImageLocalPath}', outputDir='{outputDir}'");

                // PromptText is translated for the request but saved untranslated in the record
                // and on the item.
                var requestPrompt = await _translationService.TranslateToEnglishAsync(PromptText);
                requestPrompt = ApplyEnvironmentControls(requestPrompt);
                AppLogger.Debug($"[Render] prompt prepared, length={requestPrompt.Length}");
                var mediaType = IsVideoMode ? MediaType.Video : MediaType.Image;
                // The options are set on the router service even when RemoteService picks the
                // other service.
                if (IsVideoMode)
                {
                    _routerAiNorleVexService.SetVideoOptions(
                        SelectedVideoDuration?.Seconds ?? 0,
                        SelectedVideoResolution);
                    _routerAiNorleVexService.SetVideoAspectRatio(SelectedVideoAspectRatio);
                    _routerAiNorleVexService.SetVideoModel(SelectedVideoModel?.Id);
                }
                else
                {
                    _routerAiNorleVexService.SetImageModel(SelectedImageModel?.Id);
                    _routerAiNorleVexService.SetImageAspectRatio(SelectedImageAspectRatio);
                }
                AppLogger.Debug("[Render] requesting result from the render service");
                // RemoteService reads the routing flag now, so a Settings change applies to this
                // request.
                var outputPaths = await RemoteService.GetPromptResultAsync(
                    requestPrompt,
                    inputImageLocalPath,
                    outputDir,
                    mediaType);
                AppLogger.Debug($"[Render] render service returned {outputPaths?.Count ?? 0} file(s)");

                // An empty result is reported as ERR-1008.
                if (outputPaths == null || outputPaths.Count == 0)
                {
                    throw new RenderException("ERR-1008", "Render failed: Empty result from AI service");
                }

                // Only the first returned path is used.
                var outputImagePath = outputPaths.First();
                var creationDate = DateTime.UtcNow;
                // Converts the staged input path into the form stored in the record.
                var persistedInputImagePath = _fileStore.GetPersistableUri(inputImageLocalPath);

                // A failed insert is wrapped as ERR-1010, and the item is not added to the
                // gallery.
                try
                {
                    _galleryStore.InsertPrompt(
                        promptId,
                        _projectId,
                        PromptText,
                        persistedInputImagePath,
                        outputImagePath,
                        creationDate,
                        SelectedEnvironment?.Id,
                        SelectedTimeOfDay?.Id,
                        SelectedWeather?.Id,
                        SelectedSeason?.Id,
                        mediaType == MediaType.Image ? SelectedImageModel?.Id : SelectedVideoModel?.Id);
                }
                catch (Exception ex)
                {
                    throw new RenderException("ERR-1010", "Failed to save the render record.", ex);
                }

                try
                {
                    // A missing size becomes an empty string.
                    var fileSize = _fileStore.GetSize(outputImagePath);
                    bool isVideo = mediaType == MediaType.Video;
                var newOutputImageItem = new ImageItem
                    {
                        PromptId = promptId,
                        Name = Path.GetFileName(outputImagePath),
                        Path = outputImagePath,
                        Dimensions = "Unknown",
                        Size = fileSize ?? "",
                        Prompt = PromptText,
                        InputImagePath = persistedInputImagePath,
                        CreationDate = creationDate,
                        IsVideo = isVideo,
                        EnvironmentId = SelectedEnvironment?.Id,
                        TimeOfDayId = SelectedTimeOfDay?.Id,
                        WeatherId = SelectedWeather?.Id,
                        SeasonId = SelectedSeason?.Id,
                        ModelId = isVideo ? SelectedVideoModel?.Id : SelectedImageModel?.Id,
                    };
                    // Images are measured through the file store; videos keep Unknown.
                    if (!isVideo)
                    {
                        var imageDimensions = _fileStore.GetImageDimensions(outputImagePath);
                        if (!string.IsNullOrEmpty(imageDimensions))
                            newOutputImageItem.Dimensions = imageDimensions;
                    }

                    // The video item is added before its thumbnail exists; the thumbnail path is
                    // posted to the UI thread once extraction succeeds within 5000 ms.
                    if (isVideo)
                    {
                        // The video thumbnail is extracted off the UI thread and shown once it exists.
                        var videoSourcePath = outputImagePath;
                        var videoThumbnailPath = _fileStore.GetVideoThumbnailPath(outputImagePath, promptId);
                        _ = Task.Run(async () =>
                        {
                            if (await _fileStore.ExtractVideoThumbnailAsync(videoSourcePath, videoThumbnailPath, timeoutMs: 5000))
                                Dispatcher.UIThread.Post(() => newOutputImageItem.ThumbnailPath = videoThumbnailPath);
                        });
                    }
                    else
                    {
                        newOutputImageItem.ThumbnailPath = outputImagePath;
                    }

                    // The new render becomes a top-level item, and selecting it reloads the prompt
                    // and settings from it before review starts.
                    Images.Add(newOutputImageItem);
                    SelectedImage = newOutputImageItem;
                    SelectedRoot = newOutputImageItem;
                    IsResultReviewActive = true;
                }
                catch (Exception ex)
                {
                    // Failures while building the item are wrapped as ERR-1011.
                    throw new RenderException("ERR-1011", "Failed to process the rendered result.", ex);
                }
            }
            catch (OperationCanceledException)
            {
                // A cancellation is logged and shows no error.
                AppLogger.Info("Render request was cancelled.");
            }
            catch (Exception ex)
            {
                // Other failures are logged with their code and mapped to a message by
                // ShowErrorAsync.
                var errorCode = GetErrorCode(ex);
                AppLogger.Error(errorCode, "Render request failed: " + ex.Message, ex);
                await ShowErrorAsync(errorCode);
            }
            finally
            {
                // Runs on every path, so the controls unlock after success, failure or
                // cancellation.
                IsProgressVisible = false;
                IsGenerating = false;
            }
        }

        /// <summary>
        /// Edits the selected image/video by creating a child item from the source.
        /// The edit prompt sent to the model combines every explicit region instruction
        /// with the global instruction, then is performed by the edit endpoint for
        /// the selected image model or video model.
        /// </summary>
        private async Task EditAsync()
        {
            // Repeats the guards of ToggleEditMode, since the selection or routing flag may have
            // changed after edit mode was entered.
            if (IsGenerating)
                return;

            if (IsApiKeyMissing)
            {
                AppLogger.Warn("Edit blocked: no API key has been configured.");
                ShowError("API-ключ не задан. Нажмите 🔑 в правом нижнем углу, чтобы ввести ключ.");
                return;
            }

            if (SelectedImage is null)
            {
                ShowError("Выберите изображение или видео для редактирования.");
                return;
            }
            if (!_config.RouterAiNorleVex.Enabled)
            {
                ShowError("Редактирование доступно только в режиме RouterAI.");
                return;
            }

            var sourceItem = SelectedImage;
            var isVideo = sourceItem.IsVideo;
            var mediaType = isVideo ? MediaType.Video : MediaType.Image;
            // The model id comes from the selection in the list that matches the source's media
            // type.
            var modelId = isVideo ? SelectedVideoModel?.Id : SelectedImageModel?.Id;
            if (IsStylizationMode && SelectedStyle is null)
            {
                ShowError("Выберите стиль изображения.");
                return;
            }

            // The untranslated prompt is built first so an empty instruction is rejected before
            // any network call.
            var editPrompt = BuildEditPrompt();

            if (string.IsNullOrWhiteSpace(editPrompt))
            {
                IsPromptError = true;
                Task.Delay(1000).ContinueWith(_ => Dispatcher.UIThread.Post(() => IsPromptError = false), TaskScheduler.FromCurrentSynchronizationContext());
                return;
            }

            IsErrorVisible = false;
            _errorMessageCts?.Cancel();

            IsProgressVisible = true;
            IsGenerating = true;
            try
            {
                // Edits always attach to the top-level root, so the gallery tree stays two levels
                // deep.
                var root = FindRoot(sourceItem);
                var promptId = Guid.NewGuid().ToString();
                var outputDir = _fileStore.GetOutputDirectory(_projectId);
                // The output directory is created here before the request runs.
                Directory.CreateDirectory(outputDir);

                // Translate the correction prompt and every region instruction to English
                // before sending. The assembled prompt is rebuilt from those translations.
                var requestPrompt = await BuildTranslatedEditPromptAsync();
                // The source file is checked after translation and fails as ERR-1009 when it is
                // gone.
                var sourcePath = sourceItem.Path;
                if (string.IsNullOrWhiteSpace(sourcePath) || !_fileStore.Exists(sourcePath))
                    throw new RenderException("ERR-1009", "The selected source file no longer exists.");
                if (isVideo)
                    _routerAiNorleVexService.SetVideoModel(modelId);
                else
                    _routerAiNorleVexService.SetImageModel(modelId);

                // The source clip's measured length is sent to the edit endpoint so the model
                // preserves it; image sources carry no duration. A best-effort read: zero when
                // missing or unreadable.
                int sourceDuration = 0;
                // Reads the source clip's length; a missing or failed reading becomes 0.
                if (isVideo)
                    sourceDuration = (await VideoDurationProbe.GetDurationSecondsAsync(sourcePath, timeoutMs: 5000)).GetValueOrDefault();

                // The root's PromptId is passed with the edit request.
                var outputPaths = await _routerAiNorleVexService.GetEditPromptResultAsync(
                    requestPrompt,
                    sourcePath,
                    outputDir,
                    mediaType,
                    modelId,
                    root.PromptId,
                    sourceDuration);

                if (outputPaths == null || outputPaths.Count == 0)
                {
                    throw new RenderException("ERR-1008", "Edit failed: Empty result from AI service");
                }

                var outputImagePath = outputPaths.First();
                var creationDate = DateTime.UtcNow;
                // Stylization stores the style title; correction stores the untranslated assembled
                // prompt.
                var storedPrompt = IsStylizationMode && SelectedStyle is not null ? SelectedStyle.Title : editPrompt;

                try
                {
                    // Stored with no environment ids and with the root as parent, so a reload
                    // nests the edit under the same root.
                    _galleryStore.InsertPrompt(
                        promptId,
                        _projectId,
                        storedPrompt,
                        sourcePath,
                        outputImagePath,
                        creationDate,
                        null,
                        null,
                        null,
                        null,
                        modelId,
                        root.PromptId);
                }
                catch (Exception ex)
                {
                    throw new RenderException("ERR-1010", "Failed to save the edit record.", ex);
                }

                // ParentId is the root, not the direct source, matching the saved record.
                var newItem = new ImageItem
                {
                    PromptId = promptId,
                    Name = Path.GetFileName(outputImagePath),
                    Path = outputImagePath,
                    Dimensions = "Unknown",
                    Size = _fileStore.GetSize(outputImagePath),
                    Prompt = storedPrompt,
                    UserPrompt = IsStylizationMode ? SelectedStyle?.Title ?? string.Empty : PromptText.Trim(),
                    InputImagePath = sourcePath,
                    CreationDate = creationDate,
                    IsVideo = isVideo,
                    ModelId = modelId,
                    ParentId = root.PromptId,
                };
                // Reads the image header through SKCodec; when the codec cannot be created or
                // reading fails, the dimensions stay Unknown and a warning is logged.
                if (!isVideo)
                {
                    try
                    {
                        using (var stream = File.OpenRead(outputImagePath))
                        using (var codec = SKCodec.Create(stream))
                        {
                            if (codec is not null)
                            {
                                // Dimensions are formatted as width x height, for example 1024 x
                                // 768.
                                newItem.Dimensions = $"{codec.Info.Width} x {codec.Info.Height}";
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warn("Failed to read edit image dimensions for " + outputImagePath + ": " + ex.Message);
                    }

                    newItem.ThumbnailPath = outputImagePath;
                }
                else
                {
                    var videoSourcePath = outputImagePath;
                    var videoThumbnailPath = _fileStore.GetVideoThumbnailPath(outputImagePath, promptId);
                    _ = Task.Run(async () =>
                    {
                        if (await _fileStore.ExtractVideoThumbnailAsync(videoSourcePath, videoThumbnailPath, timeoutMs: 5000))
                            Dispatcher.UIThread.Post(() => newItem.ThumbnailPath = videoThumbnailPath);
                    });
                }

                // Edit state is cleared before edit mode ends, so OnIsEditModeChanged finds
                // nothing left to clear.
                EditMasks.Clear();
                ActiveMaskTool = EditMaskTool.None;
                IsEditMode = false;

                // The child is added and the branch expanded, then SelectEditThumbnail selects it
                // without collapsing the branch through root selection.
                root.Children.Add(newItem);
                root.IsExpanded = true;
                SelectEditThumbnail(root, newItem);
            }
            catch (OperationCanceledException)
            {
                AppLogger.Info("Edit request was cancelled.");
            }
            catch (Exception ex)
            {
                var errorCode = GetErrorCode(ex);
                AppLogger.Error(errorCode, "Edit request failed: " + ex.Message, ex);
                await ShowErrorAsync(errorCode);
            }
            finally
            {
                IsProgressVisible = false;
                IsGenerating = false;
            }
        }

        /// <summary>
        /// Uses the code of the innermost RenderException, or ERR-0000 when the chain has none.
        /// </summary>
        private string GetErrorCode(Exception ex)
        {
            return RenderException.FindRootRenderException(ex)?.ErrorCode ?? "ERR-0000";
        }

        /// <summary>
        /// Each call replaces the message and cancels the previous hide timer, so only the newest
        /// error's timer can hide the banner.
        /// </summary>
        public void ShowError(string message)
        {
            IsApiKeyErrorVisible = false;
            ErrorText = message;
            IsErrorVisible = true;

            // A new token source per message, so cancelling it affects only this message's timer.
            _errorMessageCts?.Cancel();
            var currentCts = new CancellationTokenSource();
            _errorMessageCts = currentCts;
            _ = HideErrorAfterDelayAsync(currentCts);
        }

        private async Task HideErrorAfterDelayAsync(CancellationTokenSource currentCts)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(5), currentCts.Token);

                // Covers the case where cancellation arrives just as the delay completes.
                if (!currentCts.IsCancellationRequested)
                {
                    IsErrorVisible = false;
                }
            }
            catch (TaskCanceledException)
            {
                // Intentionally ignored when superseded by a more recent error
            }
        }

        /// <summary>
        /// Three codes get their own message; any other code is shown as a generic error with the
        /// code appended.
        /// </summary>
        private Task ShowErrorAsync(string errorCode)
        {
            var message = errorCode switch
            {
                "ERR-1015" => "Неверный API-ключ. Проверьте ключ (🔑) и повторите попытку.",
                "ERR-1013" => "Недостаточно рендеров в пакете.",
                "ERR-1014" => "Недостаточно средств на балансе RouterAI. Пополните баланс и повторите попытку.",
                _ => "Ошибка: " + errorCode,
            };
            ShowError(message);
            // Set after ShowError, which clears the flag.
            IsApiKeyErrorVisible = errorCode is "ERR-1015" or "ERR-1013";

            return Task.CompletedTask;
        }

        [RelayCommand(CanExecute = nameof(CanClearSelectedInputImage))]
        private void ClearSelectedInputImage() => SelectedInputImage = null;
        /// <summary>
        /// Also drives the command's CanExecute, which OnSelectedInputImageChanged re-evaluates.
        /// </summary>
        private bool CanClearSelectedInputImage => SelectedInputImage != null;

        /// <summary>
        /// Items without a PromptId are ignored; deleting a root also deletes its children's
        /// records and files.
        /// </summary>
        public void DeleteImageItem(ImageItem imageItem)
        {
            if (imageItem is null)
                return;

            if (string.IsNullOrEmpty(imageItem.PromptId))
                return;

            // Taken before the children are removed: deleting a root also takes a selected edit.
            var deletesSelection = SelectedImage == imageItem || imageItem.Children.Contains(SelectedImage);

            if (string.IsNullOrEmpty(imageItem.ParentId))
            {
                // Iterates a copy, since the collection is cleared right after.
                foreach (var child in imageItem.Children.ToList())
                    DeleteImageItemCore(child);
                imageItem.Children.Clear();
                Images.Remove(imageItem);
            }
            else
            {
                // A child is removed from the root in Images whose PromptId equals its ParentId.
                var root = Images.FirstOrDefault(r => r.PromptId == imageItem.ParentId);
                root?.Children.Remove(imageItem);
            }

            DeleteImageItemCore(imageItem);

            // Clearing the selection runs OnSelectedImageChanged with null, which resets the
            // prompt and options.
            if (deletesSelection)
            {
                SelectedImage = null;
                SelectedRoot = null;
            }
        }

        /// <summary>
        /// Removes the record and the output file; a video's extracted thumbnail is deleted too.
        /// </summary>
        private void DeleteImageItemCore(ImageItem imageItem)
        {
            if (string.IsNullOrEmpty(imageItem.PromptId))
                return;

            _galleryStore.DeletePrompt(imageItem.PromptId);

            _fileStore.Delete(imageItem.Path);
            if (imageItem.IsVideo)
                _fileStore.Delete(imageItem.ThumbnailPath);
        }

        /// <summary>
        /// Items without a PromptId are ignored; the copy runs synchronously and errors surface to
        /// the caller.
        /// </summary>
        public void DownloadImageItem(ImageItem imageItem, string destinationPath)
        {
            if (imageItem is null)
                return;

            if (string.IsNullOrEmpty(imageItem.PromptId))
                return;

            // Any existing file at the destination is overwritten.
            File.Copy(imageItem.Path, destinationPath, overwrite: true);
        }

        /// <summary>
        /// A blank path clears the input; otherwise a new item without a PromptId is built, and the
        /// video flag is taken from the file path.
        /// </summary>
        public void UpdateSelectedInputImage(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                SelectedInputImage = null;
                return;
            }

            SelectedInputImage = new ImageItem
            {
                Name = _fileStore.GetFileName(filePath),
                Path = filePath,
                Dimensions = "Unknown",
                Size = "Unknown",
                Prompt = string.Empty,
                IsVideo = IsVideoFile(filePath),
            };
        }

        /// <summary>
        /// Moves the highlight from the previous item, raises every flag that depends on the
        /// selection, then reloads state from the new item or resets everything when it is null.
        /// </summary>
        partial void OnSelectedImageChanged(ImageItem value)
        {
            if (_previousSelectedImage is not null && !ReferenceEquals(_previousSelectedImage, value))
                _previousSelectedImage.IsSelected = false;
            if (value is not null)
                value.IsSelected = true;
            _previousSelectedImage = value;

            // Both flags are cleared first, and review is turned back on at the end when the new
            // selection is a top-level item outside edit mode.
            IsResultReviewActive = false;
            IsShowingResultSource = false;
            OnPropertyChanged(nameof(CentralPreviewItem));
            OnPropertyChanged(nameof(IsCentralVideoSelected));
            OnPropertyChanged(nameof(IsCentralImageVisible));
            OnPropertyChanged(nameof(IsVideoSelected));
            OnPropertyChanged(nameof(IsMaskEditorVisible));
            OnPropertyChanged(nameof(IsMaskDrawingActive));
            OnPropertyChanged(nameof(IsChildSelected));
            OnPropertyChanged(nameof(IsRenderOptionsVisible));
            OnPropertyChanged(nameof(IsEnvironmentOptionsVisible));
            OnPropertyChanged(nameof(IsMediaSelectionVisible));
            OnPropertyChanged(nameof(IsImageModelVisible));
            OnPropertyChanged(nameof(IsVideoOptionsVisible));
            OnPropertyChanged(nameof(AreRenderOptionsEnabled));
            OnPropertyChanged(nameof(AreEnvironmentOptionsEnabled));
            OnPropertyChanged(nameof(AreUserInputsEnabled));
            OnPropertyChanged(nameof(CanUseVoiceInput));
            OnPropertyChanged(nameof(IsPrimaryActionVisible));
            OnPropertyChanged(nameof(IsResultActionsVisible));
            OnPropertyChanged(nameof(IsEditButtonVisible));
            OnPropertyChanged(nameof(CanToggleEditMode));
            ToggleEditModeCommand.NotifyCanExecuteChanged();

            // A null selection resets the prompt, input, modes, video options, environment
            // defaults and both models to their defaults.
            if (value is null)
            {
                PromptText = string.Empty;
                SelectedInputImage = null;
                IsVideoMode = false;
                IsEditMode = false;
                // SelectedRoot is also cleared here, and its change hook ignores null.
                SelectedRoot = null;
                SelectedVideoDuration = VideoDurations.FirstOrDefault(d => d.Seconds == 5) ?? VideoDurations[0];
                SelectedVideoResolution = "720p";
                SelectedEnvironment = EnvironmentOptions[1];
                SelectedTimeOfDay = TimeOfDayOptions[1];
                SelectedWeather = WeatherOptions[1];
                SelectedSeason = SeasonOptions[1];
                RestoreImageModel(null);
                RestoreVideoModel(null);
                return;
            }

            // In edit mode a new selection becomes the edit source: masks are cleared and its
            // preview becomes the input; the prompt is kept.
            if (IsEditMode)
            {
                EditMasks.Clear();
                ActiveMaskTool = EditMaskTool.None;
                UpdateSelectedInputImage(GetEditSourcePreviewPath(value));
            }
            else
            {
                PromptText = GetDisplayPrompt(value);
                UpdateSelectedInputImage(value.InputImagePath);
            }

            IsVideoMode = value.IsVideo;
            // Children show empty environment controls, because their records store no environment
            // ids.
            if (IsChildSelected)
                ClearEnvironmentSelections();
            else
                RestoreEnvironmentSelections(value.EnvironmentId, value.TimeOfDayId, value.WeatherId, value.SeasonId);

            // Only the model list that matches the media type is restored; the other keeps its
            // selection.
            if (value.IsVideo)
                RestoreVideoModel(value.ModelId);
            else
                RestoreImageModel(value.ModelId);

            if (!IsEditMode && !IsChildSelected)
                IsResultReviewActive = true;
        }

        /// <summary>
        /// Skipped while SelectEditThumbnail suppresses it; a null root never changes the
        /// selection.
        /// </summary>
        partial void OnSelectedRootChanged(ImageItem value)
        {
            if (_suppressRootSelection)
                return;

            if (value is not null)
                SelectedImage = value;
        }

        /// <summary>
        /// Refreshes the clear command and the central preview, which falls back to the input
        /// image.
        /// </summary>
        partial void OnSelectedInputImageChanged(ImageItem value)
        {
            ClearSelectedInputImageCommand?.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(CentralPreviewItem));
            OnPropertyChanged(nameof(IsCentralVideoSelected));
            OnPropertyChanged(nameof(IsCentralImageVisible));
        }

        /// <summary>
        /// IsGenerating feeds every enable flag and the edit toggle's CanExecute.
        /// </summary>
        partial void OnIsGeneratingChanged(bool value)
        {
            OnPropertyChanged(nameof(AreRenderOptionsEnabled));
            OnPropertyChanged(nameof(AreUserInputsEnabled));
            OnPropertyChanged(nameof(IsRightPanelEnabled));
            OnPropertyChanged(nameof(IsEditButtonVisible));
            OnPropertyChanged(nameof(AreEnvironmentOptionsEnabled));
            OnPropertyChanged(nameof(CanUseVoiceInput));
            OnPropertyChanged(nameof(CanToggleEditMode));
            ToggleEditModeCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Review changes which inputs are enabled and which actions are visible.
        /// </summary>
        partial void OnIsResultReviewActiveChanged(bool value)
        {
            OnPropertyChanged(nameof(AreRenderOptionsEnabled));
            OnPropertyChanged(nameof(AreEnvironmentOptionsEnabled));
            OnPropertyChanged(nameof(AreUserInputsEnabled));
            OnPropertyChanged(nameof(CanUseVoiceInput));
            OnPropertyChanged(nameof(IsPrimaryActionVisible));
            OnPropertyChanged(nameof(IsResultActionsVisible));
            OnPropertyChanged(nameof(IsRightPanelEnabled));
            OnPropertyChanged(nameof(IsMediaSelectionVisible));
        }

        /// <summary>
        /// Turning a result into a source changes the preview, the locks and which options are
        /// visible.
        /// </summary>
        partial void OnIsShowingResultSourceChanged(bool value)
        {
            OnPropertyChanged(nameof(CentralPreviewItem));
            OnPropertyChanged(nameof(IsCentralVideoSelected));
            OnPropertyChanged(nameof(IsCentralImageVisible));
            OnPropertyChanged(nameof(IsEditButtonVisible));
            OnPropertyChanged(nameof(IsResultActionsVisible));
            OnPropertyChanged(nameof(AreRenderOptionsEnabled));
            OnPropertyChanged(nameof(AreEnvironmentOptionsEnabled));
            OnPropertyChanged(nameof(AreUserInputsEnabled));
            OnPropertyChanged(nameof(CanUseVoiceInput));
            OnPropertyChanged(nameof(IsPrimaryActionVisible));
            OnPropertyChanged(nameof(IsRenderOptionsVisible));
            OnPropertyChanged(nameof(IsEnvironmentOptionsVisible));
            OnPropertyChanged(nameof(IsMediaSelectionVisible));
        }

        /// <summary>
        /// Raises the flags and texts that depend on edit mode, then clears review and the source
        /// flag on both entering and leaving.
        /// </summary>
        partial void OnIsEditModeChanged(bool value)
        {
            OnPropertyChanged(nameof(AreRenderOptionsEnabled));
            OnPropertyChanged(nameof(AreUserInputsEnabled));
            OnPropertyChanged(nameof(CanUseVoiceInput));
            OnPropertyChanged(nameof(IsPrimaryActionVisible));
            OnPropertyChanged(nameof(IsRenderOptionsVisible));
            OnPropertyChanged(nameof(IsMediaSelectionVisible));
            OnPropertyChanged(nameof(IsEnvironmentOptionsVisible));
            OnPropertyChanged(nameof(AreEnvironmentOptionsEnabled));
            OnPropertyChanged(nameof(IsMaskEditorVisible));
            OnPropertyChanged(nameof(IsMaskDrawingActive));
            OnPropertyChanged(nameof(IsStylePickerVisible));
            OnPropertyChanged(nameof(PrimaryActionText));
            OnPropertyChanged(nameof(PromptTitle));
            OnPropertyChanged(nameof(PromptWatermark));
            OnPropertyChanged(nameof(EditButtonText));
            OnPropertyChanged(nameof(CanToggleEditMode));
            ToggleEditModeCommand.NotifyCanExecuteChanged();
            IsResultReviewActive = false;
            IsShowingResultSource = false;
            // Leaving edit mode drops the tool, the masks and the style choice.
            if (!value)
            {
                ActiveMaskTool = EditMaskTool.None;
                EditMasks.Clear();
                ResetEditModeKind();
            }
        }

        /// <summary>
        /// Keeps the tool buttons and the drawing flag in step with the active tool.
        /// </summary>
        partial void OnActiveMaskToolChanged(EditMaskTool value)
        {
            OnPropertyChanged(nameof(IsMaskDrawingActive));
            OnPropertyChanged(nameof(IsRectangleMaskToolActive));
            OnPropertyChanged(nameof(IsEllipseMaskToolActive));
            OnPropertyChanged(nameof(IsPenMaskToolActive));
        }

        partial void OnIsErrorVisibleChanged(bool value)
        {
            OnPropertyChanged(nameof(IsApiKeyActionNeeded));
        }

        /// <summary>
        /// Fills the meter with minimum-height bars the first time recording starts; later
        /// recordings keep the previous bars.
        /// </summary>
        partial void OnIsRecordingVoiceChanged(bool value)
        {
            if (value && VoiceLevels.Count == 0)
            {
                for (var i = 0; i < VoiceLevelBarCount; i++)
                    VoiceLevels.Add(VoiceLevelMinHeight);
            }
        }

        partial void OnIsTranscribingVoiceChanged(bool value)
        {
            OnPropertyChanged(nameof(CanUseVoiceInput));
        }

        partial void OnIsApiKeyErrorVisibleChanged(bool value)
        {
            OnPropertyChanged(nameof(IsApiKeyActionNeeded));
        }

        /// <summary>
        /// The key flags are computed from ApiKey, so both are raised on every change.
        /// </summary>
        partial void OnApiKeyChanged(string value)
        {
            OnPropertyChanged(nameof(IsApiKeyMissing));
            OnPropertyChanged(nameof(IsApiKeyActionNeeded));
        }

        /// <summary>
        /// Raises the radio and visibility flags; switching to stylization drops the masks and the
        /// tool and loads the style previews on first use.
        /// </summary>
        partial void OnEditModeKindChanged(EditKind value)
        {
            OnPropertyChanged(nameof(IsCorrectionMode));
            OnPropertyChanged(nameof(IsStylizationMode));
            OnPropertyChanged(nameof(IsStylePickerVisible));
            OnPropertyChanged(nameof(IsEnvironmentOptionsVisible));
            OnPropertyChanged(nameof(AreEnvironmentOptionsEnabled));
            OnPropertyChanged(nameof(IsMaskEditorVisible));
            OnPropertyChanged(nameof(IsMaskDrawingActive));
            OnPropertyChanged(nameof(PromptTitle));
            OnPropertyChanged(nameof(PromptWatermark));
            if (value == EditKind.Stylization)
            {
                ActiveMaskTool = EditMaskTool.None;
                EditMasks.Clear();
                EnsureStylePreviews();
            }
        }

        /// <summary>
        /// Clears every other selected card; a null value clears them all.
        /// </summary>
        partial void OnSelectedStyleChanged(StyleOption value)
        {
            foreach (var style in StyleOptions)
            {
                if (!ReferenceEquals(style, value) && style.IsSelected)
                    style.IsSelected = false;
            }
        }

        /// <summary>
        /// Media mode switches the model picker and the ratio group shown.
        /// </summary>
        partial void OnIsVideoModeChanged(bool value)
        {
            OnPropertyChanged(nameof(IsImageModelVisible));
            OnPropertyChanged(nameof(IsVideoOptionsVisible));
            OnPropertyChanged(nameof(IsImageAspectRatioVisible));
            OnPropertyChanged(nameof(IsVideoAspectRatioVisible));
        }
    }
}
