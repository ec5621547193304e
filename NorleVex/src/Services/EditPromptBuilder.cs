/*
 * Assembles the text of an image-edit request from three parts: the user's prompt, numbered marked
 * regions with their instructions, and environment changes. Parts that are present are joined with
 * blank lines. Region instructions can pass through a translation step as one block:
 * JoinInstructions puts a marker line between them, and TrySplitInstructions cuts the translated
 * text back into the same number of pieces. The Find methods return the offset of a generated
 * block header at the very start or right after a blank line, matching how Build places those
 * blocks. EnsureMatchingCounts makes the builders pair each region with exactly one instruction by
 * index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NorleVex.Models;

namespace NorleVex.Services
{
    internal static class EditPromptBuilder
    {
        /// <summary>
        /// Each prefix plus a colon forms a header that the builders write and that
        /// FindGeneratedBlock searches for.
        /// </summary>
        internal const string MarkedAreasPrefix = "Edit these marked areas";
        internal const string EnvironmentChangesPrefix = "Adjust the environment of the image";

        /// <summary>
        /// Translator-preserved delimiter that keeps each marked area's
        /// instruction attributed to its region when the English instruction
        /// block is translated into a non-English target language.
        /// </summary>
        internal const string InstructionMarker = "@@NORLEVEX_REGION@@";

        /// <summary>
        /// Combines per-region instructions into the single block that is handed
        /// to the translation service, separated by the marker line.
        /// </summary>
        internal static string JoinInstructions(IReadOnlyList<string> instructions)
        {
            // ["Blur it", "Remove it"] becomes "Blur it\n", the marker, then "\nRemove it". An
            // empty list gives an empty string.
            return string.Join($"\n{InstructionMarker}\n", instructions);
        }

        /// <summary>
        /// Splits a translated instruction block back into per-region segments.
        /// Returns <c>false</c> when the translator did not preserve the markers
        /// as expected, in which case the caller should fall back to the original
        /// English instructions rather than misattributing them.
        /// </summary>
        internal static bool TrySplitInstructions(string translated, int expectedCount, out List<string> instructions)
        {
            // The out list is always set. It is empty when counts differ, and it holds the trimmed
            // pieces when counts match, even if false is then returned for a blank piece.
            instructions = new List<string>(expectedCount);

            // With no regions, the translated text is ignored and the empty list counts as
            // success.
            if (expectedCount == 0)
                return true;

            // Trimming below removes the newlines that JoinInstructions placed around each marker.
            string[] parts = translated.Split(InstructionMarker, StringSplitOptions.None);

            if (parts.Length != expectedCount)
                return false;

            instructions = parts.Select(part => part.Trim()).ToList();

            // A blank segment, such as two markers back to back, also counts as failure.
            return instructions.All(instruction => instruction.Length > 0);
        }

        internal static string Build(
            string promptText,
            IReadOnlyList<EditMask> regions,
            IReadOnlyList<string> instructions,
            string environmentChanges = "")
        {
            EnsureMatchingCounts(regions, instructions);

            var blocks = new List<string>();

            // For example, prompt "Make it brighter" with one region and no environment text
            // yields that sentence, a blank line, then the numbered region block. Empty parts add
            // no extra blank lines.
            if (!string.IsNullOrWhiteSpace(promptText))
                blocks.Add(promptText.Trim());

            if (regions.Count > 0)
            {
                blocks.Add(BuildProseBlock(regions, instructions));
            }

            if (!string.IsNullOrWhiteSpace(environmentChanges))
                blocks.Add(environmentChanges.Trim());

            return string.Join("\n\n", blocks);
        }

        internal static string BuildProseBlock(IReadOnlyList<EditMask> regions, IReadOnlyList<string> instructions)
        {
            EnsureMatchingCounts(regions, instructions);

            // Regions are numbered from 1 in list order and paired with the instruction at the
            // same index. Invariant culture keeps '.' as the decimal separator. "0.###" rounds to
            // three places and drops trailing zeros, so 0.12345 prints as 0.123 and 0.5 as 0.5.
            var parts = regions.Select((mask, index) =>
                string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}. {1} area at x={2:0.###}, y={3:0.###}, width={4:0.###}, height={5:0.###}: {6}",
                    index + 1, mask.ShapeName, mask.X, mask.Y, mask.Width, mask.Height, instructions[index]));

            // This header text equals MarkedAreasPrefix plus a colon, which FindMarkedAreasBlock
            // relies on.
            return "Edit these marked areas:\n" + string.Join("\n", parts);
        }

        internal static int FindMarkedAreasBlock(string prompt)
        {
            return FindGeneratedBlockStart(prompt, MarkedAreasPrefix + ":");
        }

        internal static int FindGeneratedBlock(string prompt)
        {
            // Returns the earlier of the two offsets, the only one found, or -1 when neither
            // header occurs.
            int markedStart = FindGeneratedBlockStart(prompt, MarkedAreasPrefix + ":");
            int environmentStart = FindGeneratedBlockStart(prompt, EnvironmentChangesPrefix + ":");

            if (markedStart < 0)
                return environmentStart;

            if (environmentStart < 0)
                return markedStart;

            return Math.Min(markedStart, environmentStart);
        }

        /// <summary>
        /// "weather.light_rain" keeps the text after the last dot, swaps underscores for spaces and
        /// capitalises the first letter, giving "Light rain". Blank input, "none" or an id ending
        /// in a dot gives an empty string.
        /// </summary>
        internal static string ShortOptionName(string id)
        {
            if (string.IsNullOrWhiteSpace(id) || id == "none")
                return string.Empty;

            int separator = id.LastIndexOf('.');
            string assetName = separator < 0 ? id : id[(separator + 1)..];
            string words = assetName.Replace('_', ' ');

            return words.Length == 0
                ? string.Empty
                : char.ToUpperInvariant(words[0]) + words[1..];
        }

        /// <summary>
        /// Returns null when the new option is empty or "none", or when old and new names match
        /// ignoring case. For category "weather", going from "weather.sunny" to
        /// "weather.light_rain" gives "Change the weather from Sunny to Light rain." An empty
        /// original gives "Set the weather to Light rain." instead.
        /// </summary>
        internal static string? BuildEnvironmentChange(string category, string originalId, string newId)
        {
            string newName = ShortOptionName(newId);

            if (newName.Length == 0)
                return null;

            string oldName = ShortOptionName(originalId);

            if (string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase))
                return null;

            return oldName.Length == 0
                ? $"Set the {category} to {newName}."
                : $"Change the {category} from {oldName} to {newName}.";
        }

        internal static string BuildEnvironmentChanges(IReadOnlyList<string> changes)
        {
            if (changes.Count == 0)
                return string.Empty;

            // Each change becomes a "- " bullet under the header. An empty list gives an empty
            // string, which Build skips as whitespace.
            return EnvironmentChangesPrefix + ":\n" + string.Join("\n", changes.Select(change => "- " + change));
        }

        /// <summary>
        /// Matches the header only at offset 0 or directly after a blank line, using ordinal,
        /// case-sensitive comparison. The same text in the middle of a line is not found.
        /// </summary>
        private static int FindGeneratedBlockStart(string prompt, string header)
        {
            if (prompt.StartsWith(header, StringComparison.Ordinal))
                return 0;

            int start = prompt.IndexOf("\n\n" + header, StringComparison.Ordinal);
            // Adding 2 skips the "\n\n" so the offset points at the header itself.
            return start < 0 ? -1 : start + 2;
        }

        private static void EnsureMatchingCounts(IReadOnlyList<EditMask> regions, IReadOnlyList<string> instructions)
        {
            if (regions.Count != instructions.Count)
                throw new ArgumentException("Every marked region needs exactly one instruction.", nameof(instructions));
        }
    }
}
