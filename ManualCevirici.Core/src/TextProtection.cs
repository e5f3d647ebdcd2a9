/*
 * Protects numbers, units, part codes and glossary terms during machine translation, then checks
 * them afterwards. ToHtml wraps each protected match in a notranslate span, with glossary terms
 * already replaced by their targets. FromHtml turns the result back into plain text. Validate
 * compares the tokens of the source and the translation.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ManualCevirici.Core;

public static class TextProtection
{
    private static readonly Regex Measurements = new(@"(?<![\p{L}\p{N}])(?<value>[+−-]?\d+(?:[.,]\d+)*)\s*(?<unit>cm³/h|mm³|cm³|m³|mm²|cm²|m²|MΩ|kΩ|Ω|N[·.]?m|MPa|kPa|bar|mm|cm|kg|kN|rpm|°C|°F|psi|L/min|mV|kV|V|mA|A|kW|W|kHz|Hz)(?![\p{L}\p{N}])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private const string UnitPattern = @"cm³/h|mm³|cm³|m³|mm²|cm²|m²|MΩ|kΩ|Ω|N[·.]?m|MPa|kPa|bar|mm|cm|kg|kN|rpm|°C|°F|psi|L/min|mV|kV|V|mA|A|kW|W|kHz|Hz";

    /// <summary>
    /// Turns 12mm into 12 mm, so Tokens sees the number and the unit as two separate tokens.
    /// </summary>
    private static string SeparateMeasurements(string text) =>
        Measurements.Replace(text, m => $"{m.Groups["value"].Value} {m.Groups["unit"].Value}");

    private static readonly Regex Tokens = new(@"(?<![\p{L}\p{N}])(?:cm³/h|mm³|cm³|m³|mm²|cm²|m²|MΩ|kΩ|Ω|[A-Za-z]{1,12}[-/]?\d[\p{L}\p{N}./-]*|\d+(?:st|nd|rd|th)|[+−-]?\d+(?:[.,]\d+)*(?:[-/]\d+(?:[.,]\d+)*)?(?:\s*[±]\s*\d+(?:[.,]\d+)*)?|N[·.]?m|MPa|kPa|mm|cm|kg|kN|rpm|°C|°F|psi|L/min)(?![\p{L}\p{N}])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// True when the text has at least one token and only punctuation and spacing remain once
    /// tokens and measurements are removed. For example, 12mm becomes 12 mm and leaves a single
    /// space, so it counts as value-only.
    /// </summary>
    public static bool IsValueOnly(string source)
    {
        source = SeparateMeasurements(source);
        string remainder = Measurements.Replace(Tokens.Replace(source, ""), "");
        return Tokens.IsMatch(source) && Regex.IsMatch(remainder, @"^[\s()\[\]*,.:±x×+−%/\-]*$");
    }

    /// <summary>
    /// Makes equivalent forms compare equal: code-like tokens lose trailing dots, 2nd becomes 2,
    /// and 3,5 becomes 3.5. Only one or two fractional digits are converted, so 1,250 stays
    /// unchanged.
    /// </summary>
    private static string ComparableToken(string value)
    {
        if (Regex.IsMatch(value, @"^[A-Za-z]{1,12}[-/]?\d"))
        {
            value = value.TrimEnd('.');
        }
        if (Regex.IsMatch(value, @"^\d+(?:st|nd|rd|th)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return Regex.Replace(value, "(?:st|nd|rd|th)$", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        if (Regex.IsMatch(value, @"^[+−-]?\d+[.,]\d{1,2}$"))
        {
            return value.Replace(',', '.');
        }
        return value;
    }

    public static string ToHtml(string text, IReadOnlyList<GlossaryEntry> glossary, bool allowOriginalFallback = false)
    {
        // Blank entries are dropped and longer sources go first, so a longer term beats a shorter
        // term it contains.
        var sorted = glossary
            .Where(g => !string.IsNullOrWhiteSpace(g.Source) && !string.IsNullOrWhiteSpace(g.Target))
            .OrderByDescending(g => g.Source.Length)
            .ToList();
        // (?!) never matches, so an empty glossary leaves only measurements and tokens.
        string glossaryPattern = sorted.Count == 0
            ? "(?!)"
            : @"(?<!\p{L})(?:" + string.Join("|", sorted.Select(g => Regex.Escape(g.Source.Trim()))) + @")(?!\p{L})";
        // Glossary terms lead the alternation, so at the same position they win over a token. The
        // embedded Measurements pattern becomes case-insensitive here.
        var protectedText = new Regex(glossaryPattern + "|" + Measurements + "|" + Tokens,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var html = new StringBuilder(allowOriginalFallback
            ? "<div data-manual-original=\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "\">"
            : "<div>");
        int cursor = 0;
        foreach (Match match in protectedText.Matches(text))
        {
            html.Append(WebUtility.HtmlEncode(text[cursor..match.Index]));
            // Tokens and measurements have no glossary entry, so their own text is protected
            // unchanged.
            var item = sorted.FirstOrDefault(g => string.Equals(g.Source.Trim(), match.Value, StringComparison.OrdinalIgnoreCase));
            html.Append("<span class=\"notranslate\">").Append(WebUtility.HtmlEncode(item?.Target ?? match.Value)).Append("</span>");
            cursor = match.Index + match.Length;
        }
        html.Append(WebUtility.HtmlEncode(text[cursor..])).Append("</div>");
        return html.ToString();
    }

    public static string FromHtml(string html)
    {
        // Every tag is removed, including notranslate spans, so protected text stays in place.
        string text = Regex.Replace(html, "<[^>]+>", "");
        return WebUtility.HtmlDecode(text).Trim();
    }

    /// <summary>
    /// Sorting makes reordered tokens acceptable, but a missing, added or changed number, unit or
    /// code is not. The second comparison pairs each value with its unit on the unseparated text.
    /// </summary>
    public static List<string> Validate(string source, string translation)
    {
        var sourceTokens = Tokens.Matches(SeparateMeasurements(source)).Select(m => ComparableToken(m.Value)).Order(StringComparer.Ordinal).ToArray();
        var translationTokens = Tokens.Matches(SeparateMeasurements(translation)).Select(m => ComparableToken(m.Value)).Order(StringComparer.Ordinal).ToArray();
        var sourceSemantic = Measurements.Matches(source).Select(m => ComparableToken(m.Groups["value"].Value) + "|" + m.Groups["unit"].Value).Order(StringComparer.Ordinal);
        var translationSemantic = Measurements.Matches(translation).Select(m => ComparableToken(m.Groups["value"].Value) + "|" + m.Groups["unit"].Value).Order(StringComparer.Ordinal);
        var warnings = new List<string>();
        if (!sourceTokens.SequenceEqual(translationTokens, StringComparer.Ordinal)
            || !sourceSemantic.SequenceEqual(translationSemantic, StringComparer.Ordinal))
            warnings.Add("Sayı, birim veya parça kodu farklı. Orijinalle karşılaştırın.");
        if (string.IsNullOrWhiteSpace(translation) && !string.IsNullOrWhiteSpace(source))
            warnings.Add("Çeviri boş.");
        return warnings;
    }
}
