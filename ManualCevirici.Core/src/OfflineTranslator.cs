/*
 * The free local engine: the CTranslate2 en→tr model that TranslationSettings.Fingerprint names,
 * run by the engine program in assets/offline (translate.exe on Windows, translate elsewhere).
 * The engine starts on first use and lives as long as the translator. One line holding a JSON
 * array of plain texts goes in; one line holding a JSON array of their translations comes out.
 * A result that loses a protected value or has an implausible length comes back as the source
 * text marked data-manual-review, which TranslationJob turns into a review warning.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ManualCevirici.Core;

public sealed class OfflineTranslator(string assetsFolder) : ITextTranslator, IDisposable
{
    private static readonly Regex Original = new("^<div[^>]*\\sdata-manual-original=\"(?<value>[^\"]*)\"", RegexOptions.Compiled);
    private static readonly Regex Protected = new("<span class=\"notranslate\">(?<value>.*?)</span>", RegexOptions.Compiled | RegexOptions.Singleline);
    private Process? engine;

    public async Task<IReadOnlyList<string>> TranslateAsync(IReadOnlyList<string> html, string sourceLanguage, CancellationToken token)
    {
        if (html.Count == 0) return [];
        var sources = new List<string>();
        var checks = new List<Func<string, bool>>();
        foreach (var fragment in html)
        {
            var original = Original.Match(fragment);
            if (original.Success)
            {
                // The original text goes to the engine; the result must keep its numbers, units and codes.
                var text = Encoding.UTF8.GetString(Convert.FromBase64String(original.Groups["value"].Value));
                sources.Add(text);
                checks.Add(result => TextProtection.Validate(text, result).Count == 0);
            }
            else
            {
                // The notranslate spans stay in the text and must still be in the result.
                var spans = Protected.Matches(fragment).Select(m => WebUtility.HtmlDecode(m.Groups["value"].Value)).ToList();
                sources.Add(TextProtection.FromHtml(fragment));
                checks.Add(result => spans.All(s => result.Contains(s, StringComparison.Ordinal)));
            }
        }
        var translated = await EngineAsync(sources, token);
        return sources.Select((source, i) => Plausible(source, translated[i]) && checks[i](translated[i])
            ? "<div>" + WebUtility.HtmlEncode(translated[i]) + "</div>"
            : "<div data-manual-review=\"true\">" + WebUtility.HtmlEncode(source) + "</div>").ToList();
    }

    /// <summary>Not empty, and between a third of and three times the source's length.</summary>
    private static bool Plausible(string source, string result) =>
        !string.IsNullOrWhiteSpace(result) && result.Length * 3 >= source.Length && result.Length <= source.Length * 3;

    private async Task<List<string>> EngineAsync(List<string> texts, CancellationToken token)
    {
        engine ??= Start();
        await engine.StandardInput.WriteLineAsync(JsonSerializer.Serialize(texts).AsMemory(), token);
        await engine.StandardInput.FlushAsync(token);
        var line = await engine.StandardOutput.ReadLineAsync(token)
            ?? throw new InvalidOperationException("Yerel çeviri motoru yanıt vermeden kapandı.");
        var result = JsonSerializer.Deserialize<List<string>>(line);
        return result?.Count == texts.Count ? result : throw new InvalidDataException("Yerel çeviri motoru eksik yanıt döndürdü.");
    }

    private Process Start()
    {
        var program = Path.Combine(assetsFolder, "offline", OperatingSystem.IsWindows() ? "translate.exe" : "translate");
        if (!File.Exists(program)) throw new FileNotFoundException("Yerel çeviri motoru bulunamadı: " + program);
        return Process.Start(new ProcessStartInfo(program)
        {
            WorkingDirectory = Path.GetDirectoryName(program)!, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = new UTF8Encoding(false)
        })!;
    }

    public void Dispose()
    {
        if (engine is null) return;
        engine.StandardInput.Close();
        if (!engine.WaitForExit(2000)) engine.Kill(true);
        engine.Dispose();
        engine = null;
    }
}
