/*
 * Drives NorleVexWindowViewModel over a gallery database in a temporary folder, with a fresh
 * project id for each test. It checks how edits nest under roots, the six-month cleanup run at
 * construction, the state restored on selection, downloads, and two headless Avalonia views. Store
 * uses the platform's gallery store once AppPlatform is up (as in the Avalonia tests) and
 * otherwise a DesktopGalleryStore over the same database, so inserted records land where the view
 * model reads. Record ids carry the project id as a prefix, and Dispose deletes the folder with
 * every file in it.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using NorleVex.Controls;
using NorleVex.Models;
using NorleVex.Services;
using NorleVex.ViewModels;
using NorleVex.Views;
using Xunit;

namespace NorleVex.Tests.Gallery;

// The window model over a gallery database in a temporary folder, one project per test.
public sealed class GalleryViewModelTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("norlevex-gallery-").FullName;
    private readonly string _project = Guid.NewGuid().ToString();
    private readonly DatabaseService _db;

    public GalleryViewModelTests() => _db = new DatabaseService(Path.Combine(_dir, "gallery.db"));

    // The window takes the platform's store once the platform is up; the records go where it reads.
    private IGalleryStore Store => AppPlatform.IsInitialized ? AppPlatform.Services.GalleryStore : new DesktopGalleryStore(_db);

    /// <summary>
    /// Recursive delete removes the database and every file the test created.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// A new AppConfig and new services each time; as Start_removes_records shows, building the
    /// model already loads the gallery and runs the cleanup.
    /// </summary>
    private NorleVexWindowViewModel CreateViewModel()
    {
        var config = new AppConfig();
        return new NorleVexWindowViewModel(_project, new NorleVexWindowViewModel.NorleVexWindowViewModelDependencies(
            _db, config, new LocalNorleVexService(config), new RemoteNorleVexService(config),
            new RouterAiNorleVexService(config), new TranslationService()));
    }

    private string MakeFile(string name)
    {
        var path = Path.Combine(_dir, name);
        // One byte is enough for the existence and content checks.
        File.WriteAllBytes(path, [1]);
        return path;
    }

    // Ids are unique per test, prompts name the records.
    private void Insert(string name, int minute, string? parent = null, string? prompt = null, string ext = ".png",
        string? env = null, string? model = null, string? project = null, DateTime? created = null) =>
        Store.InsertPrompt(_project + name, project ?? _project, prompt ?? name, "", Path.Combine(_dir, name + ext),
            created ?? DateTime.UtcNow.AddMinutes(minute - 60), env, env == null ? null : "tod.night",
            env == null ? null : "weather.fog", env == null ? null : "season.winter", model,
            parent == null ? null : _project + parent);

    [Fact]
    public void Gallery_hangs_every_edit_under_its_root_whatever_the_record_order()
    {
        // Edits are inserted before their root, alongside a record from another project and an
        // orphan whose parent does not exist. Each minute value sets the creation time to that
        // many minutes past an hour ago.
        Insert("edit2", 3, parent: "edit1");
        Insert("edit1", 2, parent: "root");
        Insert("other", 1, project: Guid.NewGuid().ToString());
        Insert("orphan", 4, parent: "missing");
        Insert("root", 0);

        var vm = CreateViewModel();

        // The other project's record is excluded and the orphan becomes a top-level item. edit2
        // hangs under root even though its parent is edit1, and the order follows the creation
        // times.
        Assert.Equal(["root", "orphan"], vm.Images.Select(i => i.Prompt));
        Assert.Equal(["edit1", "edit2"], vm.Images[0].Children.Select(i => i.Prompt));
        Assert.Empty(vm.Images[1].Children);
    }

    [Fact]
    public void Start_removes_records_older_than_six_months_with_their_files()
    {
        var oldInput = MakeFile("old-in.png");
        var oldOutput = MakeFile("old-out.png");
        var newOutput = MakeFile("new-out.png");
        // One day past the six-month mark versus one day short of it, around the cleanup boundary.
        Store.InsertPrompt(_project + "old", _project, "old", oldInput, oldOutput, DateTime.UtcNow.AddMonths(-6).AddDays(-1));
        Store.InsertPrompt(_project + "new", _project, "new", "", newOutput, DateTime.UtcNow.AddMonths(-6).AddDays(1));

        var vm = CreateViewModel();

        Assert.False(File.Exists(oldInput));
        Assert.False(File.Exists(oldOutput));
        Assert.True(File.Exists(newOutput));
        Assert.Equal(["new"], vm.Images.Select(i => i.Prompt));
        Assert.DoesNotContain(Store.GetAllPrompts(), r => r.PromtId == _project + "old");
    }

    [Theory]
    [InlineData("a house", "env.lake", "qwen-image-2.1-pro", false, true)]
    [InlineData("make it red", null, "nano-banana-2.1", false, false)]
    [InlineData("a car", "env.city", "wan-3.0", true, true)]
    public void Selecting_an_item_restores_its_prompt_and_options(string prompt, string? env, string model, bool video, bool review)
    {
        Insert("root", 0, prompt: "a house", env: "env.lake", model: "qwen-image-2.1-pro");
        // The stored edit prompt has a marked-area block appended; the test expects PromptText to
        // restore only "make it red".
        Insert("edit", 1, parent: "root", prompt: "make it red\n\nEdit these marked areas:\n1. Rectangle area at x=0.1: red",
            model: "nano-banana-2.1");
        Insert("car", 2, prompt: "a car", ext: ".mp4", env: "env.city", model: "wan-3.0");
        var vm = CreateViewModel();

        // Searches roots and their children, matching by prompt prefix so the edit's longer stored
        // prompt is found.
        vm.SelectedImage = vm.Images.Concat(vm.Images.SelectMany(i => i.Children)).Single(i => i.Prompt.StartsWith(prompt));

        Assert.Equal(prompt, vm.PromptText);
        Assert.Equal(env, vm.SelectedEnvironment?.Id);
        // Insert stores "season.winter" only when an environment is given, so the season follows
        // env.
        Assert.Equal(env == null ? null : "season.winter", vm.SelectedSeason?.Id);
        Assert.Equal(model, video ? vm.SelectedVideoModel.Id : vm.SelectedImageModel.Id);
        Assert.Equal(video, vm.IsVideoMode);
        Assert.Equal(review, vm.IsResultReviewActive);
    }

    [Fact]
    public void Leaving_a_review_enables_the_environment_options_again_and_says_so()
    {
        Insert("root", 0, env: "env.lake");
        var vm = CreateViewModel();
        vm.SelectedImage = vm.Images[0];
        // A selected record with an environment puts the model into review, which disables the
        // environment options.
        Assert.False(vm.AreEnvironmentOptionsEnabled);
        var changed = new List<string?>();
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        vm.StartNewRequestFromScratch();

        Assert.True(vm.AreEnvironmentOptionsEnabled);
        Assert.Contains(nameof(vm.AreEnvironmentOptionsEnabled), changed);
    }

    [Fact]
    public void A_selected_edit_hides_the_environment_options_and_goes_with_its_root()
    {
        Insert("root", 0, env: "env.lake");
        Insert("edit", 1, parent: "root");
        var vm = CreateViewModel();
        var changed = new List<string?>();
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // Selecting a child edit must hide the environment options and raise PropertyChanged for
        // that property.
        vm.SelectedImage = vm.Images[0].Children[0];

        Assert.False(vm.IsEnvironmentOptionsVisible);
        Assert.Contains(nameof(vm.IsEnvironmentOptionsVisible), changed);

        // Deleting the root also removes its edit and clears the selection that pointed at it.
        vm.DeleteImageItem(vm.Images[0]);

        Assert.Null(vm.SelectedImage);
        Assert.Empty(vm.Images);
    }

    [Fact]
    public void Downloading_an_item_copies_its_file_and_keeps_it()
    {
        var output = MakeFile("out.png");
        Store.InsertPrompt(_project + "root", _project, "root", "", output, DateTime.UtcNow);
        var vm = CreateViewModel();
        var copy = Path.Combine(_dir, "copy.png");

        // Copies to the given path; the original output must stay in place.
        vm.DownloadImageItem(vm.Images[0], copy);

        Assert.True(File.Exists(output));
        Assert.Equal(File.ReadAllBytes(output), File.ReadAllBytes(copy));
    }

    [AvaloniaFact]
    public void An_expanded_video_edit_card_shows_its_extracted_frame()
    {
        Insert("root", 0, ext: ".mp4");
        Insert("edit", 1, parent: "root", ext: ".mp4");
        // The extracted frame sits in the temporary folder, named after the edit's record id plus
        // "_thumb.png".
        var frame = MakeFile(_project + "edit_thumb.png");
        var vm = CreateViewModel();
        var window = new Window { Content = new NorleVexWindowContent { DataContext = vm } };
        window.Show();

        // Expanding the root and running layout creates the child cards, so their
        // AsyncThumbnailImage controls can be found.
        vm.Images[0].IsExpanded = true;
        window.UpdateLayout();

        Assert.Contains(frame, window.GetVisualDescendants().OfType<AsyncThumbnailImage>().Select(image => image.Path));
        window.Close();
    }

    [AvaloniaFact]
    public void Api_key_dialog_keeps_only_ascii_letters_and_digits()
    {
        var vm = CreateViewModel();
        var view = new NorleVexWindowContent { DataContext = vm };
        var window = new Window { Content = view };
        window.Show();

        view.FindControl<Button>("ApiKeyButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var dialog = Assert.Single(window.OwnedWindows);
        // Input with spaces, a dash, an underscore, a non-ASCII letter and a newline; only the
        // ASCII letters and digits survive, giving "ab12c".
        dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = " ab-12_\u0416c\n";
        // Clicks the dialog's first button; the test expects this to save the key both in the view
        // model and in the store.
        dialog.GetLogicalDescendants().OfType<Button>().First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.Equal("ab12c", vm.ApiKey);
        Assert.Equal("ab12c", Store.GetApiKey());
        window.Close();
    }
}
