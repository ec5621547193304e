// Stand-in for the GTranslate package (an online translator; not served here, and no translation
// service can be reached from this machine). Only the members TranslationService uses. Offline it can
// only pass on text that needs no translation: text asked for in English with no letters outside
// ASCII comes back as it is; any other text is refused with TranslatorException.
using GTranslate.Results;

namespace GTranslate
{
    public class TranslatorException(string message) : Exception(message);
}

namespace GTranslate.Results
{
    public interface ITranslationResult
    {
        string Translation { get; }
    }

    public sealed record AggregateTranslationResult(string Translation) : ITranslationResult;
}

namespace GTranslate.Translators
{
    public interface ITranslator
    {
        Task<ITranslationResult> TranslateAsync(string text, string toLanguage, string? fromLanguage = null);
    }

    public sealed class AggregateTranslator : ITranslator
    {
        public Task<ITranslationResult> TranslateAsync(string text, string toLanguage, string? fromLanguage = null)
        {
            if (toLanguage == "en" && text.All(c => c < 128 || !char.IsLetter(c)))
                return Task.FromResult<ITranslationResult>(new AggregateTranslationResult(text));
            throw new TranslatorException($"No online translator is reachable to translate into '{toLanguage}'.");
        }
    }
}
