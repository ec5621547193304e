using System;
using System.Threading.Tasks;
using GTranslate.Translators;

namespace NorleVex.Services;

/// <summary>
/// Translates prompts to English before they are sent; never fails: a blank text or a failed
/// translation goes out as it came in.
/// </summary>
public class TranslationService
{
    private readonly ITranslator _translator;

    public TranslationService() : this(new AggregateTranslator())
    {
    }

    internal TranslationService(ITranslator translator)
    {
        _translator = translator;
    }

    public async Task<string> TranslateToEnglishAsync(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text;

        try
        {
            var result = await _translator.TranslateAsync(text, "en");
            return string.IsNullOrWhiteSpace(result?.Translation) ? text : result.Translation;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Translation failed; sending the text untranslated: " + ex.Message);
            return text;
        }
    }
}
