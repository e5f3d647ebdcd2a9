/*
 * Translates HTML fragments in batches, returning one result per input, in order.
 */
namespace ManualCevirici.Core;

public interface ITextTranslator
{
    Task<IReadOnlyList<string>> TranslateAsync(IReadOnlyList<string> html, string sourceLanguage, CancellationToken token);
}
