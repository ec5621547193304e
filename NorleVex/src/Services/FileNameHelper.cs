/*
 * Turns arbitrary text into a single file name with no folder part, and returns the given fallback
 * whenever nothing usable remains.
 */
using System.IO;
using System.Linq;

namespace NorleVex.Services
{
    internal static class FileNameHelper
    {
        private const int MaxLength = 120;

        public static string Sanitize(string? value, string fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
                return fallback;

            // Keeps only the last path segment, so "exports/cat.png" becomes "cat.png". "." and
            // ".." are rejected just below.
            string name = Path.GetFileName(value.Trim());

            if (string.IsNullOrEmpty(name) || name == "." || name == "..")
                return fallback;

            char[] invalid = Path.GetInvalidFileNameChars();

            string result = new(name.Select(character =>
                invalid.Contains(character) || character == Path.DirectorySeparatorChar || character == Path.AltDirectorySeparatorChar
                    ? '_'
                    : character).ToArray());

            // Surrounding spaces and trailing dots are removed before the 120-character cut. A
            // result that ends up blank falls back.
            result = result.Trim().TrimEnd('.');

            if (result.Length > MaxLength)
                result = result[..MaxLength];

            return string.IsNullOrWhiteSpace(result) ? fallback : result;
        }
    }
}
