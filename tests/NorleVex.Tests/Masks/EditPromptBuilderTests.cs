/*
 * Checks how EditPromptBuilder turns a free prompt, marked regions with their instructions, and
 * environment changes into one prompt text. It also checks how that text is taken apart again, by
 * splitting translated instructions on a marker line and by finding where the generated blocks
 * start. Short option names are turned into words for the environment sentences.
 */
using NorleVex.Models;
using Xunit;
using NorleVex.Services;

namespace NorleVex.Tests.Masks;

public class EditPromptBuilderTests
{
    /// <summary>
    /// The regions are sliced with [..n], so a count of 0 or 2 picks none or both of them. The
    /// values 0.12345 and 0.3333 show the three-decimal rounding in Areas, while 1 and 0 print
    /// without decimals.
    /// </summary>
    private static readonly EditMask[] Regions =
    [
        new() { ShapeName = "rectangle", X = 0.12345, Y = 0.5, Width = 1, Height = 0.25 },
        new() { ShapeName = "freehand", X = 0, Y = 0.1, Width = 0.3333, Height = 0.2 },
    ];

    private const string Areas = "Edit these marked areas:\n"
        + "1. rectangle area at x=0.123, y=0.5, width=1, height=0.25: add a door\n"
        + "2. freehand area at x=0, y=0.1, width=0.333, height=0.2: remove the tree";

    private const string Environment = "Adjust the environment of the image:\n- Set the weather to Snow.";

    /// <summary>
    /// Prompt and environment are trimmed, and only the non-empty parts are joined with blank lines
    /// in the order prompt, areas, environment. The second case leaves the areas alone and the last
    /// yields an empty string.
    /// </summary>
    [Theory]
    [InlineData("  Make it brighter ", 2, " " + Environment + "\n", "Make it brighter\n\n" + Areas + "\n\n" + Environment)]
    [InlineData(" ", 2, "", Areas)]
    [InlineData("Make it brighter", 0, Environment, "Make it brighter\n\n" + Environment)]
    [InlineData("", 0, "  ", "")]
    public void Build_JoinsPromptAreasAndEnvironmentInOrder(string prompt, int regionCount, string environment, string expected)
    {
        string[] instructions = ["add a door", "remove the tree"];
        Assert.Equal(expected, EditPromptBuilder.Build(prompt, Regions[..regionCount], instructions[..regionCount], environment));
    }

    /// <summary>
    /// A count mismatch throws even when there are no regions at all, and it does so in both Build
    /// and BuildProseBlock.
    /// </summary>
    [Theory]
    [InlineData(2, 1)]
    [InlineData(0, 1)]
    public void Build_RejectsAnInstructionCountUnlikeTheRegionCount(int regionCount, int instructionCount)
    {
        var instructions = Enumerable.Repeat("x", instructionCount).ToList();
        Assert.Throws<ArgumentException>(() => EditPromptBuilder.Build("p", Regions[..regionCount], instructions));
        Assert.Throws<ArgumentException>(() => EditPromptBuilder.BuildProseBlock(Regions[..regionCount], instructions));
    }

    /// <summary>
    /// Text splits on lines holding only the marker, and each part is trimmed. A wrong part count
    /// returns false with no parts. The right count with a blank part returns false but still hands
    /// back the trimmed parts, as in the last case.
    /// </summary>
    [Theory]
    [InlineData("a\n@@NORLEVEX_REGION@@\n b ", 2, true, "a|b")]
    [InlineData("anything", 0, true, "")]
    [InlineData("a b", 2, false, "")]
    [InlineData("a\n@@NORLEVEX_REGION@@\n@@NORLEVEX_REGION@@\nc", 2, false, "")]
    [InlineData("a\n@@NORLEVEX_REGION@@\n  ", 2, false, "a|")]
    public void TrySplitInstructions_SplitsOnTheMarkerOrFails(string translated, int count, bool ok, string expected)
    {
        Assert.Equal(ok, EditPromptBuilder.TrySplitInstructions(translated, count, out var parts));
        Assert.Equal(expected, string.Join("|", parts));
    }

    [Fact]
    public void JoinInstructions_SplitsBackToTheSameInstructions()
    {
        string[] instructions = ["add a door", "remove the tree", "paint it red"];
        Assert.True(EditPromptBuilder.TrySplitInstructions(EditPromptBuilder.JoinInstructions(instructions), 3, out var parts));
        Assert.Equal(instructions, parts);
    }

    /// <summary>
    /// A header counts only at the very start or after a blank line; 10 is the length of "Brighter"
    /// plus two newlines. FindGeneratedBlock also accepts the environment header and returns the
    /// first header found. A header after a single newline or inside a sentence gives -1.
    /// </summary>
    [Theory]
    [InlineData("Edit these marked areas:\n1. x", 0, 0)]
    [InlineData("Brighter\n\nEdit these marked areas:\n1. x", 10, 10)]
    [InlineData("Brighter\n\nAdjust the environment of the image:\n- x", -1, 10)]
    [InlineData("Brighter\n\nEdit these marked areas:\n1. x\n\nAdjust the environment of the image:\n- x", 10, 10)]
    [InlineData("Please Edit these marked areas: the roof", -1, -1)]
    [InlineData("Brighter\nEdit these marked areas:\n1. x", -1, -1)]
    public void FindGeneratedBlock_FindsAHeaderOnlyAtABlockStart(string prompt, int marked, int generated)
    {
        Assert.Equal(marked, EditPromptBuilder.FindMarkedAreasBlock(prompt));
        Assert.Equal(generated, EditPromptBuilder.FindGeneratedBlock(prompt));
    }

    /// <summary>
    /// The part after the last dot becomes words, with underscores turned into spaces and a capital
    /// first letter; none, whitespace or a trailing dot give an empty name.
    /// </summary>
    [Theory]
    [InlineData("env.rainy_day", "Rainy day")]
    [InlineData("snow", "Snow")]
    [InlineData("none", "")]
    [InlineData(" ", "")]
    [InlineData("weather.", "")]
    public void ShortOptionName_KeepsTheLastPartAsWords(string id, string expected) =>
        Assert.Equal(expected, EditPromptBuilder.ShortOptionName(id));

    /// <summary>
    /// Short names decide the wording: from none gives "Set", to none gives null, and a.Snow and
    /// b.snow both shorten to Snow, so they count as no change.
    /// </summary>
    [Theory]
    [InlineData("weather.sunny", "weather.snow", "Change the weather from Sunny to Snow.")]
    [InlineData("none", "weather.snow", "Set the weather to Snow.")]
    [InlineData("weather.snow", "none", null)]
    [InlineData("a.Snow", "b.snow", null)]
    public void BuildEnvironmentChange_NamesOnlyRealChanges(string original, string selected, string? expected) =>
        Assert.Equal(expected, EditPromptBuilder.BuildEnvironmentChange("weather", original, selected));

    [Fact]
    public void BuildEnvironmentChanges_ListsChangesUnderTheHeaderOrNothing()
    {
        Assert.Equal("", EditPromptBuilder.BuildEnvironmentChanges([]));
        Assert.Equal(Environment + "\n- Set the season to Winter.",
            EditPromptBuilder.BuildEnvironmentChanges(["Set the weather to Snow.", "Set the season to Winter."]));
    }
}
