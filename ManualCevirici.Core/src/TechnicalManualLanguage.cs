/*
 * Translates English shop-manual lines into Turkish by rule where it can, post-edits model
 * translations, and checks translations for lost meaning. A built-in glossary read from an
 * embedded JSON resource serves as the reference: AddMissingTerms merges it into a user glossary,
 * and several methods compare their glossary argument against it to tell user-specific entries
 * apart. TryTranslate declines any line using such an entry, then runs fixed patterns and a small
 * grammar in which NounPhrase maps terms and codes, and ObjectPhrase and Action add case suffixes
 * through Harmony, Soften, Accusative and Genitive. RefineModelTranslation reuses those suffix
 * helpers on model output, and Validate returns Turkish notes for anything it cannot confirm.
 */
using System.Text.RegularExpressions;

namespace ManualCevirici.Core;

public static class TechnicalManualLanguage
{
    public const int Version = 1;
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    /// <summary>
    /// Built-in glossary, read from the embedded ShopManualTerms.json resource once, on the first
    /// access to Terms.Value; Lazy's default mode makes that single load thread-safe, and every
    /// later caller shares the same list instance.
    /// </summary>
    private static readonly Lazy<List<GlossaryEntry>> Terms = new(() =>
    {
        using var stream = typeof(TechnicalManualLanguage).Assembly.GetManifestResourceStream("ManualCevirici.Core.Resources.ShopManualTerms.json")!;
        return System.Text.Json.JsonSerializer.Deserialize<List<GlossaryEntry>>(stream)!;
    });
    public static IReadOnlyList<GlossaryEntry> DefaultTerms => Terms.Value;
    /// <summary>
    /// Merges the built-in terms into a user glossary in place, letting user overrides win. An
    /// override is a user entry whose trimmed source equals a built-in source, ignoring case, but
    /// whose trimmed target differs. Built-in phrases that contain an overridden word are removed
    /// if present and are not added back, so a longer built-in phrase cannot bypass the override.
    /// Example: with connector overridden, a built-in connector pin entry is dropped and not
    /// re-added.
    /// </summary>
    public static void AddMissingTerms(ICollection<GlossaryEntry> glossary)
    {
        // Computed before any removal or addition, so it reflects only the glossary as passed in.
        var custom = glossary.Where(g => Terms.Value.Any(t =>
            t.Source.Equals(g.Source.Trim(), StringComparison.OrdinalIgnoreCase) && t.Target != g.Target.Trim())).ToList();
        // Only entries that are exact, case-sensitive copies of a built-in entry are removed, so a
        // user-edited entry with the same source survives. ToList gathers the matches first, so
        // removal does not happen while the glossary is still being enumerated.
        foreach (var term in glossary.Where(g =>
            Terms.Value.Any(t => t.Source == g.Source && t.Target == g.Target && custom.Any(c =>
                !t.Source.Equals(c.Source.Trim(), StringComparison.OrdinalIgnoreCase) &&
                Regex.IsMatch(t.Source, @"(?<!\p{L})" + Regex.Escape(c.Source.Trim()) + @"(?!\p{L})", Options)))).ToList())
            glossary.Remove(term);
        // Holds trimmed sources already present, compared ignoring case. A built-in term is added
        // only when its source is missing here, so existing user entries keep precedence and no
        // duplicate source is introduced.
        var seen = glossary.Select(g => g.Source.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Preserve user glossary precedence, then add every technical
        // source/target pair that is still missing.
        foreach (var term in Terms.Value)
        {
            // Skips any built-in term whose source contains an overridden source as a whole word
            // (letter boundaries, ignoring case), including the overridden term itself.
            if (custom.Any(g => Regex.IsMatch(term.Source, @"(?<!\p{L})" + Regex.Escape(g.Source.Trim()) + @"(?!\p{L})", Options))) continue;
            if (seen.Add(term.Source)) glossary.Add(new() { Source = term.Source, Target = term.Target });
        }
    }
    /// <summary>
    /// True when word equals one of the lowercase ASCII letter runs in any built-in source. The
    /// comparison is exact, so a word with capitals or non-ASCII letters never matches. Example: a
    /// source of Fuel Pressure yields the runs fuel and pressure.
    /// </summary>
    public static bool IsKnownWord(string word) => Terms.Value.Any(t => Regex.Matches(t.Source.ToLowerInvariant(), "[a-z]+").Any(m => m.Value == word));
    /// <summary>
    /// Trims and collapses inner whitespace before the case-insensitive lookup, so "Action  level"
    /// with two spaces still matches.
    /// </summary>
    public static bool IsKnownTableLabel(string text) =>
        TableLabels.ContainsKey(Regex.Replace(text.Trim(), @"\s+", " "));
    /// <summary>
    /// Inserts a space between one of the listed lowercase words and a digit stuck to it, so
    /// pressure10 becomes pressure 10. The pattern is case-sensitive, so Pressure10 is left
    /// unchanged.
    /// </summary>
    public static string SeparateAttachedValue(string text) =>
        Regex.Replace(text, @"\b(temperature|pressure|voltage|speed|clearance|stroke|range|to)(?=\d)", "$1 ");
    private static Match Match(string text, string pattern) => Regex.Match(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// True when the text contains, as a whole word ignoring case, a glossary entry that is not a
    /// copy of a built-in entry (same trimmed source ignoring case, same trimmed target).
    /// CanUseOriginalContext below is its negation.
    /// </summary>
    private static bool CustomTermsUsed(string text, IReadOnlyList<GlossaryEntry> glossary) =>
        glossary.Any(g => !Terms.Value.Any(t => string.Equals(t.Source, g.Source.Trim(), StringComparison.OrdinalIgnoreCase) && t.Target == g.Target.Trim()) &&
        Regex.IsMatch(text, @"(?<!\p{L})" + Regex.Escape(g.Source.Trim()) + @"(?!\p{L})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
    public static bool CanUseOriginalContext(string text, IReadOnlyList<GlossaryEntry> glossary) =>
        !glossary.Any(g => !Terms.Value.Any(t => t.Source.Equals(g.Source.Trim(), StringComparison.OrdinalIgnoreCase) && t.Target == g.Target.Trim()) &&
        Regex.IsMatch(text, @"(?<!\p{L})" + Regex.Escape(g.Source.Trim()) + @"(?!\p{L})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
    /// <summary>
    /// Detects English prose carried into the translation. It slides a four-word window over the
    /// source's ASCII words and returns true when a window with at least two listed function words
    /// and at least one lowercase letter appears in the translation, separated by whitespace and
    /// ignoring case. Example: in Check that the lamp is off, the window that the lamp is qualifies
    /// through the and is. A source with fewer than four words always returns false.
    /// </summary>
    public static bool HasUntranslatedProse(string source, string translated)
    {
        // Quoted spans, in straight or curly quotes, are blanked first, so English inside quotes
        // is not counted.
        source = Regex.Replace(source, @"[“""][^”""]*[”""]", " ");
        var words = Regex.Matches(source, "[A-Za-z]+").Select(m => m.Value).ToArray();
        var common = new HashSet<string>("the is are if when of or and to with by in for may be not this these it".Split(' '), StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i <= words.Length - 4; i++)
        {
            var phrase = words.Skip(i).Take(4).ToArray();
            // Windows with no lowercase letter are skipped, so all-caps headings and codes are
            // never reported.
            if (phrase.Count(common.Contains) < 2 || !phrase.Any(w => w.Any(char.IsLower))) continue;
            if (Regex.IsMatch(translated, @"\b" + string.Join(@"\s+", phrase.Select(Regex.Escape)) + @"\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return true;
        }
        return false;
    }
    /// <summary>
    /// Translates a phrase made only of glossary terms and uppercase codes, keeping the English
    /// word order and joining the pieces with spaces. Returns null as soon as some part is neither,
    /// and an empty string for an empty or whitespace-only source.
    /// </summary>
    private static string? NounPhrase(string source, IReadOnlyList<GlossaryEntry> glossary)
    {
        // Longest sources come first, so a multiword term wins over a shorter term it begins with.
        // Entries with an empty source or target are left out, which also keeps the loop from
        // matching zero characters forever.
        var terms = glossary.Where(g => g.Source.Length > 0 && g.Target.Length > 0).OrderByDescending(g => g.Source.Length).ToList();
        var translated = new List<string>();
        var remaining = source.Trim();
        while (remaining.Length > 0)
        {
            // A term counts only when it ends at the end of the text or before a character that is
            // not a letter or digit, so sensor does not match the start of sensors.
            var term = terms.FirstOrDefault(g =>
                remaining.StartsWith(g.Source, StringComparison.OrdinalIgnoreCase) &&
                (remaining.Length == g.Source.Length || !char.IsLetterOrDigit(remaining[g.Source.Length])));
            if (term is not null)
            {
                translated.Add(term.Target);
                remaining = remaining[term.Source.Length..].TrimStart();
                continue;
            }
            // Otherwise, an uppercase code of 2 to 16 letters, digits, slashes or hyphens followed
            // by a space or the end is copied unchanged, such as E-123. This match is
            // case-sensitive.
            var code = Regex.Match(remaining, @"^[A-Z][A-Z0-9/-]{1,15}(?=\s|$)");
            if (!code.Success) return null;
            translated.Add(code.Value);
            remaining = remaining[code.Length..].TrimStart();
        }
        return string.Join(" ", translated);
    }
    private static char Harmony(string term)
    {
        var vowel = term.ToLowerInvariant().LastOrDefault(c => "aeıioöuü".Contains(c));
        return vowel == 'a' || vowel == 'ı' ? 'ı' : vowel == 'o' || vowel == 'u' ? 'u' : vowel is 'ö' or 'ü' ? 'ü' : 'i';
    }
    /// <summary>
    /// Treats a multiword noun ending in ı, i, u or ü as a compound that already carries a
    /// possessive ending, which then takes the buffer n before a case suffix, as in kablo demeti.
    /// </summary>
    private static bool Compound(string noun) => noun.Contains(' ') && "ıiuü".Contains(noun[^1]);
    /// <summary>
    /// Softens the final consonant of the four listed words, standing alone or as the last word,
    /// before a vowel-initial suffix: basınç becomes basınc and yatak becomes yatağ. Any other noun
    /// is returned unchanged.
    /// </summary>
    private static string Soften(string noun)
    {
        foreach (var (from, to) in new[] { ("basınç", "basınc"), ("direnç", "direnc"), ("yatak", "yatağ"), ("sıcaklık", "sıcaklığ") })
            if (noun == from || noun.EndsWith(" " + from, StringComparison.Ordinal)) return noun[..^from.Length] + to;
        return noun;
    }
    /// <summary>
    /// Accusative form: compounds take n plus the harmony vowel (kablo demeti to kablo demetini),
    /// vowel-final nouns take y plus it (şase to şaseyi), and others are softened and take the
    /// vowel directly (basınç to basıncı).
    /// </summary>
    private static string Accusative(string noun) =>
        Compound(noun) ? noun + 'n' + Harmony(noun) :
        "aeıioöuü".Contains(noun[^1]) ? noun + 'y' + Harmony(noun) : Soften(noun) + Harmony(noun);
    /// <summary>
    /// Genitive form: soften, add n after a final vowel, then the harmony vowel and n. Examples:
    /// şase gives şasenin and basınç gives basıncın.
    /// </summary>
    private static string Genitive(string noun) =>
        Soften(noun) + ("aeıioöuü".Contains(noun[^1]) ? "n" : "") + Harmony(noun) + 'n';
    /// <summary>
    /// Builds a Turkish accusative object from an English object phrase. It tries three shapes in
    /// order: a plain noun phrase, a quantity of a part, and two phrases joined by and. Returns
    /// null if none of them works.
    /// </summary>
    private static string? ObjectPhrase(string source, IReadOnlyList<GlossaryEntry> glossary)
    {
        if (NounPhrase(source, glossary) is { } whole) return Accusative(whole);
        // For a quantity of a part, the part takes the genitive and the quantity takes the
        // possessive plus accusative ending. If the glossary maps pressure to basınç and the part
        // to sensör, the result is sensörün basıncını.
        var phrase = Match(source, @"^(?<quantity>resistance|voltage|pressure|temperature) of (?:the )?(?<part>.+)$");
        if (phrase.Success && NounPhrase(phrase.Groups["part"].Value, glossary) is { } part &&
            NounPhrase(phrase.Groups["quantity"].Value, glossary) is { } quantity)
            return Genitive(part) + " " + Soften(quantity) + Harmony(quantity) + 'n' + Harmony(quantity);
        // Only exactly two parts, split on a lowercase " and ", are handled. Each side recurses, a
        // leading "the " is stripped from the right side, and the two results are joined with ve.
        var union = source.Split(" and ");
        if (union.Length == 2)
        {
            var left = ObjectPhrase(union[0], glossary);
            var right = ObjectPhrase(Regex.Replace(union[1], @"^the ", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), glossary);
            if (left is not null && right is not null) return left + " ve " + right;
        }
        return null;
    }
    /// <summary>
    /// Translates one imperative, optionally negated with Do not, into object-then-verb Turkish.
    /// Remove the connector becomes konnektörü sökün when the glossary maps connector to konnektör.
    /// No period is added, so callers append it. Returns null when the verb is not listed or the
    /// object cannot be built.
    /// </summary>
    private static string? Action(string source, IReadOnlyList<GlossaryEntry> glossary)
    {
        // The lazy object group with an optional final dot keeps a trailing period out of the
        // object.
        var action = Match(source, @"^(?<negative>Do not )?(?<verb>Disconnect|Remove|Install|Replace|Check|Examine|Release|Loosen|Adjust) (?:the )?(?<object>.+?)[.]?$");
        if (!action.Success || ObjectPhrase(action.Groups["object"].Value, glossary) is not { } obj) return null;
        var sourceObject = action.Groups["object"].Value;
        // Release is accepted only for objects mentioning pressure or brake. Pressure is
        // translated with tahliye, and any other accepted object with serbest bırak.
        if (action.Groups["verb"].Value.Equals("release", StringComparison.OrdinalIgnoreCase) &&
            !Regex.IsMatch(sourceObject, @"\b(?:pressure|brake)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) return null;
        var negative = action.Groups["negative"].Success;
        string verb = action.Groups["verb"].Value.ToLowerInvariant() switch
        {
            "disconnect" => negative ? "ayırmayın" : "ayırın",
            "remove" => negative ? "sökmeyin" : "sökün",
            "install" => negative ? "takmayın" : "takın",
            "replace" => negative ? "değiştirmeyin" : "değiştirin",
            "examine" or "check" => negative ? "kontrol etmeyin" : "kontrol edin",
            "release" => Regex.IsMatch(sourceObject, @"\bpressure\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ? negative ? "tahliye etmeyin" : "tahliye edin" : negative ? "serbest bırakmayın" : "serbest bırakın",
            "loosen" => negative ? "gevşetmeyin" : "gevşetin",
            "adjust" => negative ? "ayarlamayın" : "ayarlayın",
            _ => throw new InvalidOperationException()
        };
        return obj + " " + verb;
    }
    /// <summary>
    /// Post-edits a model translation using the source and the glossary. It swaps listed model
    /// wordings for glossary wordings, marks the ON and OFF positions, and rewrites
    /// apostrophe-joined case suffixes on glossary targets into properly suffixed forms. Each step
    /// works on the output of the previous one.
    /// </summary>
    public static string RefineModelTranslation(string source, string translation, IReadOnlyList<GlossaryEntry> glossary)
    {
        // Replaces modelPattern only when the glossary has input with exactly this output (source
        // compared ignoring case) and input occurs as a whole word in the source, so a swap
        // follows the glossary entry instead of firing on every translation.
        void Alias(string input, string output, string modelPattern, string replacement)
        {
            if (glossary.Any(g => g.Source.Equals(input, StringComparison.OrdinalIgnoreCase) && g.Target == output) &&
                Regex.IsMatch(source, @"(?<!\p{L})" + Regex.Escape(input) + @"(?!\p{L})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                translation = Regex.Replace(translation, modelPattern, replacement, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        Alias("troubleshooting", "arıza teşhisi", @"\bsorun giderme\b", "arıza teşhisi");
        Alias("defective", "arızalı", @"\bhatalı\b", "arızalı");
        Alias("connector", "konnektör", @"\bkonektör", "konnektör");
        Alias("ground", "şase", @"\byer arızası\b", "şase arızası");
        Alias("hot short circuit", "beslemeye kısa devre", @"\bsıcak kısa devre\b", "beslemeye kısa devre");
        Alias("pulse voltage", "darbeli gerilim", @"\bnabız gerilim", "darbeli gerilim");
        Alias("pulse voltage", "darbeli gerilim", @"\bdarbe voltaj", "darbeli gerilim");
        Alias("Inducement strategy", "uyarı ve kısıtlama stratejisi", @"\bInducement strateji", "uyarı ve kısıtlama strateji");
        Alias("female", "dişi", @"\bkadın\b", "dişi");
        // Runs only when no user-specific term appears in the source. It needs exactly one
        // case-sensitive OFF position (or ON position) in the source, no English mark in the
        // translation, and exactly one KAPALI (or AÇIK) before konum; that word then becomes OFF
        // (KAPALI). Requiring a single occurrence on both sides keeps the mark from landing on the
        // wrong position.
        if (CanUseOriginalContext(source, glossary))
        {
            foreach (var (input, output) in new[] { ("OFF", "KAPALI"), ("ON", "AÇIK") })
                if (Regex.Matches(source, @"\b" + input + @"\s+position\b").Count == 1 &&
                    !Regex.IsMatch(translation, @"\b" + input + @"\b") &&
                    Regex.Matches(translation, @"\b" + output + @"(?=\s+konum)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Count == 1)
                    translation = Regex.Replace(translation, @"\b" + output + @"(?=\s+konum)", input + " (" + output + ")", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        // Longest targets come first, so a multiword target is rebuilt before a shorter target
        // inside it could match its tail. For example, demeti alone would turn kablo demeti'ni
        // into demetiyi instead of demetini.
        foreach (var term in glossary.OrderByDescending(g => g.Target.Length))
        {
            if (!Regex.IsMatch(source, @"(?<!\p{L})" + Regex.Escape(term.Source) + @"(?!\p{L})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) continue;
            var target = term.Target;
            // Targets with neither a Turkish-specific letter nor a space are skipped, so plain
            // one-word targets keep whatever suffixes the model wrote.
            if (!target.Any(c => "ÇçÖöÜüĞğİıŞş".Contains(c)) && !target.Contains(' ')) continue;
            // Matches the target followed by a straight or curly apostrophe and a listed suffix
            // that is not followed by a letter. IgnoreCase lets the model's casing differ, but the
            // replacement always uses the glossary casing.
            translation = Regex.Replace(translation, Regex.Escape(target) + @"['’](?<suffix>yu|yü|yı|yi|nu|nü|nı|ni|ya|ye|nun|nün|nın|nin|sunu|sünü|sını|sini)(?!\p{L})", m =>
            {
                var suffix = m.Groups["suffix"].Value;
                // Genitive suffixes are rebuilt with Genitive. Ya or ye builds the dative: buffer
                // n for compounds, y after a vowel, then a after the back harmony vowels ı or u
                // and e otherwise. Every other suffix, including the s-forms, is rebuilt with
                // Accusative. Example: konnektör'e becomes konnektöre, and şase'ye becomes şaseye.
                return suffix is "nun" or "nün" or "nın" or "nin" ? Genitive(target)
                    : suffix is "ya" or "ye" ? target + (Compound(target) ? "n" : "aeıioöuü".Contains(target[^1]) ? "y" : "") + ("aıou".Contains(Harmony(target)) ? "a" : "e")
                    : Accusative(target);
            }, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        return translation;
    }
    /// <summary>
    /// Tries to translate one manual line locally, without a model, and returns false when it
    /// cannot. Each rule below may set local, and later rules overwrite earlier ones. Rules guarded
    /// by local is null only fill a gap, while unguarded pattern rules replace whatever came
    /// before, so their order decides which rule wins.
    /// </summary>
    public static bool TryTranslate(string original, IReadOnlyList<GlossaryEntry> glossary, out string translated)
    {
        translated = "";
        // Lines that use a user-specific glossary term are never translated here, so the fixed
        // rules cannot bypass those entries.
        if (CustomTermsUsed(original, glossary)) return false;
        var text = Regex.Replace(original.Trim(), @"\s+", " ");
        // Rejoins TROUBLESHOOT- ING, split by a hyphen and whitespace, into one word after
        // whitespace has been collapsed.
        text = Regex.Replace(text, @"TROUBLESHOOT-\s+ING", "TROUBLESHOOTING", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        // A leading list number such as "3. " or "2) " is cut off here and put back unchanged in
        // front of the result.
        var prefix = Match(text, @"^(?<prefix>\d+[.)]\s+)");
        if (prefix.Success) text = text[prefix.Length..];
        // period keeps a final dot for the noun-phrase rules, while body drops trailing dots for
        // rules that add their own punctuation.
        var period = text.EndsWith('.') ? "." : "";
        var body = text.TrimEnd('.');
        string? local = null;
        // Bare numbers, list markers and No. are kept as written, as are lines for which
        // TextProtection.IsValueOnly returns true.
        if (text == "No." || Regex.IsMatch(text, @"^\d+[.)]?$")) local = text;
        if (TextProtection.IsValueOnly(text)) local = text;
        if (text.Equals("Failure", StringComparison.OrdinalIgnoreCase)) local = "Arıza";
        // Table labels match case-insensitively, but only on the whole normalized text, so a
        // trailing period stops the match.
        if (TableLabels.TryGetValue(text, out var tableLabel)) local = tableLabel;
        // (O): OFF position becomes (O): OFF (KAPALI) konumu, and the state is uppercased even
        // when written in lowercase.
        var symbol = Match(text, @"^(?<prefix>\([OI]\):\s*)?(?<state>OFF|ON) position$");
        if (symbol.Success)
            local = symbol.Groups["prefix"].Value + symbol.Groups["state"].Value.ToUpperInvariant() +
                (symbol.Groups["state"].Value.Equals("OFF", StringComparison.OrdinalIgnoreCase) ? " (KAPALI) konumu" : " (AÇIK) konumu");
        if (local is null && NounPhrase(body, glossary) is { } noun) local = noun + period;
        if (local is null && Action(body, glossary) is { } action)
            local = action + ".";
        // X before or after verbing the Y puts the Y clause first, as Turkish word order requires.
        // Install the cover after removing the clamp yields the accusative of clamp, then
        // söktükten sonra, then the cover action. The final default arm covers loosening, the only
        // verb left in the pattern.
        var order = Match(body, @"^(?<action>.+) (?<time>before|after) (?<verb>removing|disconnecting|installing|replacing|checking|adjusting|loosening) (?:the )?(?<object>.+)$");
        if (order.Success && Action(order.Groups["action"].Value, glossary) is { } first && ObjectPhrase(order.Groups["object"].Value, glossary) is { } second)
        {
            var before = order.Groups["time"].Value.Equals("before", StringComparison.OrdinalIgnoreCase);
            var suffix = order.Groups["verb"].Value.ToLowerInvariant() switch { "removing" => before ? "sökmeden önce" : "söktükten sonra", "disconnecting" => before ? "ayırmadan önce" : "ayırdıktan sonra", "installing" => before ? "takmadan önce" : "taktıktan sonra", "replacing" => before ? "değiştirmeden önce" : "değiştirdikten sonra", "checking" => before ? "kontrol etmeden önce" : "kontrol ettikten sonra", "adjusting" => before ? "ayarlamadan önce" : "ayarladıktan sonra", _ => before ? "gevşetmeden önce" : "gevşettikten sonra" };
            local = second + " " + suffix + " " + first + ".";
        }
        var consequence = Match(body, @"^If this failure code appears again after the above checks, (?<action>.+)$");
        if (consequence.Success && Action(consequence.Groups["action"].Value, glossary) is { } consequenceAction)
            local = "Yukarıdaki kontrollerden sonra bu arıza kodu tekrar görünürse, " + consequenceAction + ".";
        // The code list must contain only bracketed codes, and, commas and whitespace, hold more
        // than one code, and match the stated count. Example: If all of 3 failure codes of [A],
        // [B] and [C] are displayed gives 3 arıza kodunun tamamı ([A], [B] ve [C])
        // görüntüleniyorsa:
        var allCodes = Match(body, @"^If all of (?<count>\d+) failure codes of (?<codes>.+) are displayed$");
        if (allCodes.Success)
        {
            var codes = Regex.Matches(allCodes.Groups["codes"].Value, @"\[[A-Z0-9-]+\]").Select(c => c.Value).ToList();
            if (Regex.Replace(allCodes.Groups["codes"].Value, @"\[[A-Z0-9-]+\]|\band\b|[,\s]", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Length == 0 && codes.Count > 1 &&
                int.TryParse(allCodes.Groups["count"].Value, out var count) && codes.Count == count)
                local = count + " arıza kodunun tamamı (" + string.Join(", ", codes.Slice(0, codes.Count - 1)) + " ve " + codes[^1] + ") görüntüleniyorsa:";
        }
        // Any value other than female, compared ignoring case, maps to erkek. The patterns that
        // use it only capture female or male.
        string Gender(Match match, string group) => match.Groups[group].Value.Equals("female", StringComparison.OrdinalIgnoreCase) ? "dişi" : "erkek";
        if (local is null && Match(text, @"^Defective (?<part>[^.;]+)\.?$") is { Success: true } defective)
            if (NounPhrase(defective.Groups["part"].Value, glossary) is { } part) local = "Arızalı " + part + period;
        if (Match(text, @"^Open circuit in wiring harness \((?<circuit>[^)]+)\)\.?$") is { Success: true } circuit)
            if (NounPhrase(circuit.Groups["circuit"].Value, glossary) is { } signal) local = "Kablo demetinde açık devre (" + signal + ")" + period;
        if (Match(text, @"^Failure Code (?<code>\[[A-Z0-9-]+\])$") is { Success: true } code)
            local = "Arıza Kodu " + code.Groups["code"].Value;
        if (Match(text, @"^If failure code (?<a>\[[A-Z0-9-]+\]) or (?<b>\[[A-Z0-9-]+\]) is displayed, smart sensor power supply relay system may be defective\. Perform troubleshooting for \k<a> or \k<b> first\.$") is { Success: true } failurePair)
            local = "Arıza kodu " + failurePair.Groups["a"].Value + " veya " + failurePair.Groups["b"].Value + " görüntülenirse, akıllı sensör besleme rölesi sistemi arızalı olabilir. Önce " + failurePair.Groups["a"].Value + " veya " + failurePair.Groups["b"].Value + " için arıza teşhisini uygulayın.";
        if (Match(text, @"^See descriptions of wiring harness and connectors in [“\""]Electrical equipment[”\""] in [“\""]CHECKS BEFORE TROUBLESHOOTING[”\""] of [“\""]RELATED INFORMATION ON TROUBLESHOOTING[”\""], and check it\.$").Success)
            local = "“Arıza teşhisiyle ilgili bilgiler” bölümündeki “Arıza teşhisinden önce yapılacak kontroller” başlığının “Elektrik donanımı” kısmında kablo demeti ve konnektör açıklamalarına bakın ve bunları kontrol edin.";
        // The code list gets the same checks as above, except that a single code is also accepted.
        var can = Match(text, @"^Failure codes of CAN communication related to sensor of engine are (?<codes>.+)\. When all of these (?<count>\d+) failure codes are displayed, any of (?<sensors>\d+) sensors is defective, or smart sensor power supply relay or relay system is defective, or ground fault, short circuit or hot short circuit in wiring harness \(CAN communication circuit\) can be suspected\.$");
        if (can.Success)
        {
            var codes = Regex.Matches(can.Groups["codes"].Value, @"\[[A-Z0-9-]+\]").Select(c => c.Value).ToList();
            if (Regex.Replace(can.Groups["codes"].Value, @"\[[A-Z0-9-]+\]|\band\b|[,\s]", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Length == 0 &&
                int.TryParse(can.Groups["count"].Value, out var count) && codes.Count == count)
                local = "Motor sensörüyle ilgili CAN iletişimi arıza kodları " + string.Join(", ", codes) + " şeklindedir. Bu " + count + " arıza kodunun tümü görüntülendiğinde, " + can.Groups["sensors"].Value + " sensörden herhangi birinin, akıllı sensör besleme rölesinin veya röle sisteminin arızalı olmasından ya da kablo demetinde (CAN iletişim devresi) şase arızası, kısa devre veya beslemeye kısa devre olmasından şüphelenilebilir.";
        }
        if (Match(text, @"^Turn (?:the )?(?<switch>starting switch|battery disconnect switch) to (?<state>OFF|ON) position\.?$") is { Success: true } turn)
            local = (turn.Groups["switch"].Value.Equals("starting switch", StringComparison.OrdinalIgnoreCase) ? "Kontak anahtarını " : "Akü ayırma şalterini ") + turn.Groups["state"].Value.ToUpperInvariant() + (turn.Groups["state"].Value.Equals("OFF", StringComparison.OrdinalIgnoreCase) ? " (KAPALI)" : " (AÇIK)") + " konumuna getirin.";
        if (Match(text, @"^Check that (?:the )?system operating lamp is turned off, and then turn the battery disconnect switch to OFF position\.?$").Success)
            local = "Sistem çalışma lambasının sönmüş olduğunu kontrol edin; ardından akü ayırma şalterini OFF (KAPALI) konumuna getirin.";
        // Connector IDs are tokens joined by commas or and. Each and becomes ve, and a list
        // containing ve or a comma takes the plural konnektörlerini. Example: Disconnect
        // connectors A1, B2 and C3, and connect T-adapter to each female side becomes A1, B2 ve C3
        // konnektörlerini ayırın ve her birinin dişi tarafına T adaptörünü bağlayın.
        if (Match(text, @"^Disconnect connectors? (?<ids>[A-Z][A-Z0-9]*(?:(?:,? and |, )[A-Z][A-Z0-9]*)*)(?:,? and connect T-adapter to (?<side>each female|each male|female|male) side)?\.?$") is { Success: true } connectors)
        {
            var ids = Regex.Replace(connectors.Groups["ids"].Value, @",? and ", " ve ", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            var plural = ids.Contains(" ve ") || ids.Contains(',');
            local = ids + (plural ? " konnektörlerini ayırın" : " konnektörünü ayırın");
            if (connectors.Groups["side"].Success)
                local += " ve " + (connectors.Groups["side"].Value.StartsWith("each", StringComparison.OrdinalIgnoreCase) ? "her birinin " : "") + (connectors.Groups["side"].Value.Contains("female", StringComparison.OrdinalIgnoreCase) ? "dişi" : "erkek") + " tarafına T adaptörünü bağlayın";
            local += ".";
        }
        // Between CN1 (female) (3) and (5) gives CN1 (dişi) (3) ile (5) arasında. The second
        // connector is repeated only when the source names one, and a trailing period stops the
        // match.
        if (Match(text, @"^Between (?<a>[A-Z][A-Z0-9]*) \((?<genderA>female|male)\) \((?<pinA>[A-Z0-9]+)\) and (?:(?<b>[A-Z][A-Z0-9]*) \((?<genderB>female|male)\) )?\((?<pinB>[A-Z0-9]+)\)$") is { Success: true } pair)
            local = pair.Groups["a"].Value + " (" + Gender(pair, "genderA") + ") (" + pair.Groups["pinA"].Value + ") ile " + (pair.Groups["b"].Success ? pair.Groups["b"].Value + " (" + Gender(pair, "genderB") + ") " : "") + "(" + pair.Groups["pinB"].Value + ") arasında";
        if (Match(text, @"^Between (?<id>[A-Z][A-Z0-9]*) \((?<gender>female|male)\) \((?<pin>[A-Z0-9]+)\) and ground$") is { Success: true } contact)
            local = contact.Groups["id"].Value + " (" + (contact.Groups["gender"].Value.Equals("female", StringComparison.OrdinalIgnoreCase) ? "dişi" : "erkek") + ") (" + contact.Groups["pin"].Value + ") ile şase arasında";
        // Max, Min and Approx forms, with or without a dot or spelled out, become En fazla, En az
        // or Yaklaşık, followed by the value copied as written. Example: Max. 10 Ω gives En fazla
        // 10 Ω.
        if (Match(text, @"^(?<bound>Max\.?|Min\.?|Approxi\.?|Approx\.?|Maximum|Minimum|Approximately) (?<value>[+−-]?\d[\d., ±+−/-]*\s*(?:Ω|kΩ|MΩ|MPa|kPa|bar|mm|cm|kg|kN|rpm|°C|°F|N[·.]?m|psi|L/min)?)$") is { Success: true } bounded)
            local = (bounded.Groups["bound"].Value.StartsWith("Max", StringComparison.OrdinalIgnoreCase) ? "En fazla " : bounded.Groups["bound"].Value.StartsWith("Min", StringComparison.OrdinalIgnoreCase) ? "En az " : "Yaklaşık ") + bounded.Groups["value"].Value;
        if (local is null) return false;
        // When the English line starts with a capital, the result's first letter is uppercased
        // with Turkish casing, so a leading i becomes İ rather than I.
        if (text.Length > 0 && char.IsUpper(text[0]) && local.Length > 0)
            local = char.ToUpper(local[0], System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + local[1..];
        translated = prefix.Value + local;
        return true;
    }
    /// <summary>
    /// Returns Turkish warning notes, in the order checked, for features of the English source that
    /// the translation does not visibly keep. An empty list means no check fired. Require adds its
    /// note when the source matches the input pattern and the translation does not match the output
    /// pattern.
    /// </summary>
    public static List<string> Validate(string source, string translation)
    {
        var notes = new List<string>();
        void Require(string input, string output, string note)
        {
            if (Regex.IsMatch(source, input, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) &&
                !Regex.IsMatch(translation, output, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                notes.Add(note);
        }
        // Phrases like do not work state a malfunction rather than an order, so for them the
        // negative aorist endings maz or mez also count as negation.
        var negativePlural = Regex.IsMatch(source, @"^.+\bdo not (?:work|operate|function)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        Require(@"\b(?:do not|must not|should not|never)\b", @"(?:mayın|meyin|mayınız|meyiniz|mamalı|memeli|yasak|yapma|etme|değil)" + (negativePlural ? @"|(?:maz|mez)(?=[,.;:\s]|$)" : ""), "Olumsuz talimat Türkçede doğrulanamadı. İşlem anlamını kontrol edin.");
        Require(@"\bdefective\b", "(?:arızalı|arızalan|kusur|bozuk|hatalı)", "Arızalı olma bilgisi Türkçede doğrulanamadı.");
        // Accepts conditional words, or a sa or se suffix with an optional person or plural ending
        // before punctuation, whitespace or the end, as in görüntülenirse.
        Require(@"\bif\b", @"(?:eğer|durumunda|halinde|ise\b|olup olmadığ|(?:sa|se)(?:n|nız|niz|k|lar|ler)?(?=[,.;:\s]|$))", "Koşul Türkçede doğrulanamadı. Koşulsuz bir işlem olarak uygulamayın.");
        Require(@"\bbefore\b", "önce", "Önce/sonra işlem sırasını kontrol edin: 'before' karşılığı doğrulanamadı.");
        Require(@"\bafter\b", "sonra", "Önce/sonra işlem sırasını kontrol edin: 'after' karşılığı doğrulanamadı.");
        Require(@"\bonly\b", "(?:yalnız|sadece|ancak)", "Yalnızca koşulu Türkçede doğrulanamadı.");
        Require(@"\b(?:max\.?|maximum)\b", "(?:maks|azami|en fazla)", "Üst sınır Türkçede doğrulanamadı.");
        Require(@"\b(?:min\.?|minimum)\b", "(?:min|asgari|en az)", "Alt sınır Türkçede doğrulanamadı.");
        if (Regex.IsMatch(source, @"\bfemale\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) && translation.Contains("kadın", StringComparison.OrdinalIgnoreCase))
            notes.Add("Konnektörün dişi/erkek türü yanlış çevrilmiş görünüyor.");
        if (Regex.IsMatch(source, @"\bbattery\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) &&
            !Regex.IsMatch(source, @"(?:dry cell|button cell|battery pack)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) &&
            Regex.IsMatch(translation, @"\bpil", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            notes.Add("Makine aküsü 'pil' olarak çevrilmiş görünüyor.");
        if (HasUntranslatedProse(source, translation))
            notes.Add("Cümlenin bir bölümü İngilizce kalmış. Yeniden çevirin veya metni düzenleyin.");
        // Each symbol must occur the same number of times in the source and the translation. Ω is
        // also counted inside kΩ and MΩ, equally on both sides.
        foreach (var symbol in new[] { "Ω", "kΩ", "MΩ", "°C", "°F", "N·m" })
            if (Regex.Matches(source, Regex.Escape(symbol)).Count != Regex.Matches(translation, Regex.Escape(symbol)).Count)
                notes.Add("Ölçüm sembolü değişmiş: " + symbol);
        foreach (var mark in new[] { "OFF", "ON" })
        {
            var sourceCount = Regex.Matches(source, @"\b" + mark + @"\b").Count;
            // ON and OFF are checked case-sensitively, and only when used as a panel mark: as the
            // whole source, before position, state or mode, or after position, switch, to or
            // turned (optionally followed by is), as in turned ON.
            if (sourceCount > 0 && (source.Trim() == mark || Regex.IsMatch(source, @"\b" + mark + @"\s+(?:position|state|mode)\b|\b(?:position|switch|to|turned)\s+(?:is\s+)?" + mark + @"\b")) && sourceCount != Regex.Matches(translation, @"\b" + mark + @"\b").Count)
                notes.Add("Panel işareti veya teknik kimlik değişmiş: " + mark);
        }
        // Each of these identifiers must occur the same number of times on both sides, matched
        // case-sensitively as a whole word.
        foreach (var mark in new[] { "CAN", "SCR", "KDPF", "DEF", "KOMTRAX", "NOX1", "NOX2" })
            if (Regex.Matches(source, @"\b" + mark + @"\b").Count != Regex.Matches(translation, @"\b" + mark + @"\b").Count)
                notes.Add("Panel işareti veya teknik kimlik değişmiş: " + mark);
        return notes;
    }
    /// <summary>
    /// Fixed translations for table headings, keyed case-insensitively and used by
    /// IsKnownTableLabel and TryTranslate.
    /// </summary>
    private static readonly Dictionary<string, string> TableLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Detail of failure"] = "Arıza ayrıntısı",
        ["Action of controller"] = "Kontrolörün tepkisi",
        ["Phenomenon on machine"] = "Makinedeki belirti",
        ["Related information"] = "İlgili bilgi",
        ["Action level"] = "Müdahale düzeyi"
    };
}
