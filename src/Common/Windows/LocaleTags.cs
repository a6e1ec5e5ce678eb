/*
 * Maps a raw locale tag to a supported UI language code, or null when unsupported; underscores
 * become hyphens and case is lowered first, so "zh_TW" becomes "zh-tw" and yields "zh-Hant".
 */
namespace SyriVio.Common.Windows;

internal static class LocaleTags
{
    internal static string? Normalize(string? raw)
    {
        if (raw is null)
        {
            return null;
        }
        var tag = raw.Replace('_', '-').ToLowerInvariant();
        if (Matches(tag, "zh-hant") || Matches(tag, "zh-tw") || Matches(tag, "zh-hk") || Matches(tag, "zh-mo"))
        {
            return "zh-Hant";
        }
        if (tag == "zh" || Matches(tag, "zh-hans") || Matches(tag, "zh-cn") || Matches(tag, "zh-sg"))
        {
            return "zh-Hans";
        }
        // Only the primary subtag is kept, so "pt-BR" gives "pt"; "no" folds into "nb", and an
        // unlisted Chinese variant such as "zh-xx" yields null.
        var language = tag.Split('-', 2)[0];
        return language switch
        {
            "en" => "en",
            "es" => "es",
            "de" => "de",
            "fr" => "fr",
            "it" => "it",
            "pt" => "pt",
            "nl" => "nl",
            "nb" => "nb",
            "sv" => "sv",
            "da" => "da",
            "fi" => "fi",
            "cs" => "cs",
            "tr" => "tr",
            "ru" => "ru",
            "ja" => "ja",
            "ko" => "ko",
            "no" => "nb",
            _ => null
        };
    }

    /// <summary>
    /// Requiring a hyphen after the prefix keeps "zh-hantx" from matching "zh-hant".
    /// </summary>
    private static bool Matches(string tag, string prefix) =>
        tag == prefix || tag.StartsWith(prefix + "-", StringComparison.Ordinal);
}
