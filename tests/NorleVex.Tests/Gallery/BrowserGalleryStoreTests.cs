/*
 * Tests BrowserGalleryStore over MemoryInterop, an in-memory IBrowserInterop. Records persist as
 * JSON under "norlevex:gallery_records" and settings under "norlevex:"-prefixed keys. A new store
 * built on the same interop counts as a page reload. Dispose clears BrowserSessionAuth, whose
 * session key is static and would otherwise carry into later tests.
 */
using NorleVex.Services;
using Xunit;

namespace NorleVex.Tests.Gallery;

public sealed class BrowserGalleryStoreTests : IDisposable
{
    private sealed class MemoryInterop : IBrowserInterop
    {
        public readonly Dictionary<string, string> Items = new();
        /// <summary>
        /// When set, every read throws while writes still succeed, to model storage that cannot be
        /// read.
        /// </summary>
        public bool Broken;

        public string? LocalStorageGet(string key) =>
            Broken ? throw new InvalidOperationException("storage") : Items.GetValueOrDefault(key);

        public void LocalStorageSet(string key, string value) => Items[key] = value;
    }

    private readonly MemoryInterop _interop = new();

    public void Dispose() => BrowserSessionAuth.Clear();

    [Fact]
    public void Records_survive_a_reload_and_only_finished_ones_are_listed()
    {
        var store = new BrowserGalleryStore(_interop);
        store.InsertPrompt("done", "p", "a house", "in.png", "out.png", new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc), modelId: "m", parentId: "r");
        // Saved with no output, so it is kept but never listed.
        store.InsertPrompt("pending", "p", "a car", "in.png");

        var reloaded = new BrowserGalleryStore(_interop);

        var listed = Assert.Single(reloaded.GetAllPrompts());
        Assert.Equal(("done", "out.png", "m", "r"), (listed.PromtId, listed.OutputImageUri, listed.ModelId, listed.ParentId));
        // Changing the listed record must not reach the store: the next GetAllPrompts still shows
        // the original prompt.
        listed.Promt = "changed";
        Assert.Equal("a house", reloaded.GetAllPrompts().Single().Promt);
        Assert.Equal(["done"], reloaded.GetPromptsOlderThan(new DateTime(2025, 6, 1)).Select(r => r.PromtId));
    }

    [Fact]
    public void Old_records_are_deleted_with_or_without_output_and_undated_ones_stay()
    {
        // Stored directly as JSON with an empty CreatedAt, so this record has no date and the age
        // cleanup must keep it.
        _interop.Items["norlevex:gallery_records"] = """[{"PromtId":"undated","OutputImageUri":"u.png","CreatedAt":""}]""";
        var store = new BrowserGalleryStore(_interop);
        store.InsertPrompt("old", "p", "x", "", "o.png", DateTime.UtcNow.AddMonths(-7));
        // Seven months old with no output; it is deleted just like the old record that has one.
        store.InsertPrompt("oldPending", "p", "x", "", null, DateTime.UtcNow.AddMonths(-7));
        store.InsertPrompt("new", "p", "x", "", "n.png");

        store.DeletePromptsOlderThan(DateTime.UtcNow.AddMonths(-6));

        Assert.Equal(["undated", "new"], new BrowserGalleryStore(_interop).GetAllPrompts().Select(r => r.PromtId));
        Assert.Empty(store.GetPromptsOlderThan(DateTime.UtcNow.AddMonths(-6)));
    }

    [Fact]
    public void Only_the_latest_500_records_are_persisted()
    {
        var store = new BrowserGalleryStore(_interop);
        // 501 inserts: all 501 remain in memory, but only the latest 500 are saved, so id0 is
        // dropped and a reload starts at id1.
        for (var i = 0; i < 501; i++)
            store.InsertPrompt("id" + i, "p", "x", "", "o.png");

        Assert.Equal(501, store.GetAllPrompts().Count());
        var reloaded = new BrowserGalleryStore(_interop).GetAllPrompts().ToList();
        Assert.Equal(500, reloaded.Count);
        Assert.Equal("id1", reloaded[0].PromtId);
    }

    [Fact]
    public void Unreadable_storage_gives_an_empty_store_and_null_settings()
    {
        // Unparseable JSON yields an empty store rather than an exception.
        _interop.Items["norlevex:gallery_records"] = "{not json";
        Assert.Empty(new BrowserGalleryStore(_interop).GetAllPrompts());

        // Reads that throw also yield an empty store, and settings read as null.
        _interop.Broken = true;
        var store = new BrowserGalleryStore(_interop);
        Assert.Empty(store.GetAllPrompts());
        Assert.Null(store.GetSetting("last_project_id"));
    }

    [Fact]
    public void Settings_are_prefixed_and_a_locked_session_keeps_its_own_key()
    {
        var store = new BrowserGalleryStore(_interop);
        store.SaveApiKey("stored");
        // Saving null reads back as "".
        store.SaveSetting("empty", null!);
        Assert.Equal("stored", _interop.Items["norlevex:api_key"]);
        Assert.Equal("", store.GetSetting("empty"));

        // An embedded session key is trimmed, and it takes over GetApiKey. SaveApiKey then leaves
        // the stored key untouched.
        BrowserSessionAuth.Initialize(" session ", isEmbedded: true);
        store.SaveApiKey("other");

        Assert.Equal("session", store.GetApiKey());
        Assert.Equal("stored", _interop.Items["norlevex:api_key"]);
    }
}
