/*
 * Sends batches of HTML fragments to the Microsoft Translator v3.0 REST endpoint for translation
 * into Turkish and decides whether two hyphen-split English fragments form one word. The
 * translator holds one HttpClient plus the key and region, and reuses them for every
 * TranslateAsync call until Dispose. Each call retries throttled or unavailable responses before
 * mapping failures to exceptions. EnglishWordWrap checks a joined word against an embedded word
 * list and against TechnicalManualLanguage.IsKnownWord.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
namespace ManualCevirici.Core;

public sealed class AzureTranslator:ITextTranslator,IDisposable{readonly HttpClient client;readonly string key;readonly string region;
 public AzureTranslator(string key,string region,HttpMessageHandler? handler=null){if(string.IsNullOrWhiteSpace(key))throw new InvalidOperationException("Önce Ayarlar bölümüne Azure Translator anahtarınızı girin.");
  // Header values cannot carry control characters. Region whitespace passes this check because it
  // is trimmed on the next line.
  if(key.Any(char.IsControl)||region.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='-'&&!char.IsWhiteSpace(c)))throw new ArgumentException("Anahtar veya bölge biçimi geçersiz.");
  // The default handler does not follow redirects, so the key header is sent only to the fixed
  // endpoint.
  this.key=key.Trim();this.region=region.Trim();client=handler==null?new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}):new HttpClient(handler);client.Timeout=TimeSpan.FromSeconds(90);}
 public async Task<IReadOnlyList<string>> TranslateAsync(IReadOnlyList<string> html,string sourceLanguage,CancellationToken token){if(html.Count==0)return[];
  // The caller must split work into batches of at most 20 strings and 4500 characters in total.
  if(html.Count>20||html.Sum(s=>s.Length)>4500)throw new ArgumentException("Çeviri paketi sınırı aşıldı.");
  // A new request is built on each attempt because HttpClient will not send the same
  // HttpRequestMessage twice.
  for(int attempt=0;;attempt++){using var request=new HttpRequestMessage(HttpMethod.Post,"https://api.cognitive.microsofttranslator.com/translate?api-version=3.0&to=tr&textType=html&from="+Uri.EscapeDataString(sourceLanguage));
   request.Headers.Add("Ocp-Apim-Subscription-Key",key);if(region.Length>0)request.Headers.Add("Ocp-Apim-Subscription-Region",region);
   request.Content=new StringContent(JsonSerializer.Serialize(html.Select(s=>new{Text=s})),Encoding.UTF8,"application/json");
   using var response=await client.SendAsync(request,token);
   // Attempts 0–2 retry, waiting for the Retry-After delta or else 2, 4 and 8 seconds, capped at
   // 30. A fourth 429 or 503 falls through to the error below.
   if((response.StatusCode==HttpStatusCode.TooManyRequests||response.StatusCode==HttpStatusCode.ServiceUnavailable)&&attempt<3){var wait=response.Headers.RetryAfter?.Delta??TimeSpan.FromSeconds(Math.Pow(2,attempt+1));await Task.Delay(wait>TimeSpan.FromSeconds(30)?TimeSpan.FromSeconds(30):wait,token);continue;}
   if(!response.IsSuccessStatusCode){string hint=response.StatusCode switch{HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden=>"Anahtar veya bölge geçersiz; hesabın Translator erişimini kontrol edin.",HttpStatusCode.TooManyRequests=>"Servis kotası dolu. Tamamlanan çeviriler kaydedildi; daha sonra devam edin.",_=>"Çeviri servisi isteği tamamlayamadı. Tamamlanan çeviriler kaydedildi."};throw new HttpRequestException($"{hint} (HTTP {(int)response.StatusCode})");}
   using var doc=JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
   // A count mismatch throws instead of returning a partial list, so results stay aligned with the
   // inputs by index.
   if(doc.RootElement.ValueKind!=JsonValueKind.Array||doc.RootElement.GetArrayLength()!=html.Count)throw new InvalidDataException("Çeviri servisi eksik yanıt döndürdü; sayfa tamamlanmış olarak kaydedilmedi.");
   // Takes the "tr" entry from each element's translations. First throws if none exists, and null
   // text becomes "".
   return doc.RootElement.EnumerateArray().Select(x=>x.GetProperty("translations").EnumerateArray().First(y=>y.GetProperty("to").GetString()=="tr").GetProperty("text").GetString()??"").ToList();}}
 public void Dispose()=>client.Dispose();
}
internal static class EnglishWordWrap{
 /// <summary>
 /// The list is read once on first use, one word per line, and compared case-sensitively. CanJoin
 /// lowercases the joined word, so only lowercase entries can match.
 /// </summary>
 static readonly Lazy<HashSet<string>> Words=new(()=>{using var s=typeof(EnglishWordWrap).Assembly.GetManifestResourceStream("ManualCevirici.Core.Resources.EnglishWrapWords.txt");using var r=new StreamReader(s!);return r.ReadToEnd().Split('\n',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).ToHashSet(StringComparer.Ordinal);});
 /// <summary>
 /// For example, "see instal-" and "lation of" give "installation". Both parts need two or more
 /// letters, and the second part may run straight into a digit.
 /// </summary>
 public static bool CanJoin(string previous,string following){var a=System.Text.RegularExpressions.Regex.Match(previous,@"\b([A-Za-z]{2,})-$");var b=System.Text.RegularExpressions.Regex.Match(following,@"^([A-Za-z]{2,})(?:\b|(?=\d)|$)");
  var joined=(a.Groups[1].Value+b.Groups[1].Value).ToLowerInvariant();return a.Success&&b.Success&&(Words.Value.Contains(joined)||TechnicalManualLanguage.IsKnownWord(joined));}}
