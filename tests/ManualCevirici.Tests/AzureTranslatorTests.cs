/*
 * Checks the client for the online Translator service against a fake HTTP handler, so no network
 * is used. The handler answers each request with the next queued reply and records the request and
 * its body. The tests check the headers, the query and the JSON body of a request. They also check
 * that results keep the order of the inputs, that a rate limit is retried while a refused key is
 * not, and that an empty key is rejected in the constructor.
 */
using System.Net;
using System.Net.Http.Headers;
using ManualCevirici.Core;

namespace ManualCevirici.Tests;

public class AzureTranslatorTests
{
    /// <summary>Stands in for the Translator service: answers each request with the next reply.</summary>
    private sealed class Service(params HttpResponseMessage[] replies) : HttpMessageHandler
    {
        /// <summary>
        /// The body is read inside SendAsync, so each entry holds the exact text that was sent with
        /// that request.
        /// </summary>
        public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Requests.Add((request, await request.Content!.ReadAsStringAsync(token)));
            // The Nth request gets the Nth reply. A test that sends more requests than it queued
            // fails here with an index error.
            return replies[Requests.Count - 1];
        }
    }

    private static HttpResponseMessage Reply(HttpStatusCode status, string body = "") => new(status) { Content = new StringContent(body) };

    /// <summary>
    /// One result object per input text, in input order, each with a translations list.
    /// </summary>
    private const string TwoTexts = """[{"translations":[{"text":"<div>Birinci</div>","to":"tr"}]},{"translations":[{"text":"<div>İkinci</div>","to":"tr"}]}]""";

    [Fact]
    public async Task RequestCarriesKeyRegionAndLanguagesAndRepliesComeBackInOrder()
    {
        var service = new Service(Reply(HttpStatusCode.OK, TwoTexts));
        using var translator = new AzureTranslator("secret-key", "westeurope", service);

        // "de" is the source language. The target language never appears in the call, yet the
        // query must carry to=tr.
        var result = await translator.TranslateAsync(["<div>First</div>", "<div>Second</div>"], "de", CancellationToken.None);

        Assert.Equal(["<div>Birinci</div>", "<div>İkinci</div>"], result);
        var (request, body) = Assert.Single(service.Requests);
        Assert.Equal("secret-key", request.Headers.GetValues("Ocp-Apim-Subscription-Key").Single());
        Assert.Equal("westeurope", request.Headers.GetValues("Ocp-Apim-Subscription-Region").Single());
        var query = request.RequestUri!.Query;
        Assert.Contains("to=tr", query);
        Assert.Contains("textType=html", query);
        Assert.Contains("from=de", query);
        Assert.Equal("""[{"Text":"\u003Cdiv\u003EFirst\u003C/div\u003E"},{"Text":"\u003Cdiv\u003ESecond\u003C/div\u003E"}]""", body);
    }

    [Fact]
    public async Task ARateLimitIsRetriedAndARefusedKeyGivesTheKeyMessage()
    {
        var busy = Reply(HttpStatusCode.TooManyRequests);
        // A zero Retry-After lets the retry go out at once, without slowing the test.
        busy.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.Zero);
        // The first call uses two replies, the 429 and then the OK. The second call uses the 401.
        var service = new Service(busy, Reply(HttpStatusCode.OK, TwoTexts), Reply(HttpStatusCode.Unauthorized));
        // An empty region is accepted, unlike an empty key.
        using var translator = new AzureTranslator("secret-key", "", service);

        var result = await translator.TranslateAsync(["<div>First</div>", "<div>Second</div>"], "en", CancellationToken.None);
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => translator.TranslateAsync(["<div>First</div>"], "en", CancellationToken.None));

        Assert.Equal(2, result.Count);
        // Three requests in all: two for the retried call and one for the refused call, so the 401
        // is not retried.
        Assert.Equal(3, service.Requests.Count);
        Assert.StartsWith("Anahtar veya bölge geçersiz", refused.Message);
    }

    [Fact]
    public void AnEmptyKeyIsRefusedBeforeAnyRequest()
    {
        var service = new Service();
        // A whitespace-only key counts as empty.
        Assert.Throws<InvalidOperationException>(() => new AzureTranslator(" ", "westeurope", service));
        Assert.Empty(service.Requests);
    }
}
