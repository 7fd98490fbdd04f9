/*
 * Corrects plain texts by cutting each one into its non-blank lines and sending those lines in
 * size-bounded chunks to ImageContextCorrection, one region per line. Each returned suggestion is
 * turned into character edits and placed back in the text it came from. CorrectAsync is a one-text
 * wrapper over CorrectBatchAsync. The client owns the ImageContextCorrection it builds and
 * releases it in Dispose. FetchModelsAsync stands apart: a static GET of the model list with its
 * own HttpClient, deadline and error messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CdrSpotOutline
{
    /// <summary>
    /// Corrects whole texts through ImageContextCorrection, which masks, sends and checks. Every
    /// line of every text is one region, so line breaks never reach the model, and the lines go in
    /// chunks of at most MaxChunkChars, as RecoveryService.Correct sends them.
    /// </summary>
    public sealed class TextCorrectionClient : IDisposable
    {
        /// <summary>
        /// Read by CorrectBatchAsync for MaxChunkChars each time a chunk is cut.
        /// </summary>
        readonly TextCorrectionSettings settings;
        readonly ImageContextCorrection service;

        public TextCorrectionClient(TextCorrectionSettings settings, string key, HttpMessageHandler handler = null)
        {
            // The key and the optional handler go straight to the correction service; a null
            // handler is passed on as it is.
            service = new ImageContextCorrection(settings, key, handler);
            this.settings = settings;
        }

        public async Task<List<TextCorrectionEdit>> CorrectAsync(string text, CancellationToken token, IProgress<string> progress)
        {
            // Index 0 is always present, because the batch result holds one list per input text.
            return (await CorrectBatchAsync(new List<string> { text }, token, progress).ConfigureAwait(false))[0];
        }

        /// <summary>
        /// result[i] holds the edits of texts[i], ordered by Start and counted in that text. A text
        /// the model left alone gets an empty list.
        /// </summary>
        public async Task<List<List<TextCorrectionEdit>>> CorrectBatchAsync(IList<string> texts, CancellationToken token, IProgress<string> progress)
        {
            // One entry per non-blank line: the index of its text, its offset in that text, and
            // its characters without line breaks. For "ab\r\n  \r\ncd" the entries are (i, 0,
            // "ab") and (i, 8, "cd"); the middle run of spaces matches but is skipped as
            // whitespace.
            var lines = new List<(int text, int start, string value)>();
            for (int i = 0; i < texts.Count; i++)
                foreach (Match line in Regex.Matches(texts[i], @"[^\r\n]+"))
                    if (!string.IsNullOrWhiteSpace(line.Value)) lines.Add((i, line.Index, line.Value));
            // Built before any request, so a text with no lines, or with no suggestions, still
            // gets its empty list.
            var result = texts.Select(_ => new List<TextCorrectionEdit>()).ToList();
            for (int first = 0; first < lines.Count;)
            {
                token.ThrowIfCancellationRequested();
                int end = first, chars = 0;
                while (end < lines.Count && (end == first || chars + lines[end].value.Length <= settings.MaxChunkChars)) chars += lines[end++].value.Length;
                // The numbers count lines across all texts and are 1-based; end is exclusive, so
                // it already equals the last line's 1-based number.
                progress?.Report("正在按上下文校对第 " + (first + 1) + "–" + end + " 行…");
                // Ids carry the absolute line index, which maps each suggestion back to its text.
                var regions = Enumerable.Range(first, end - first).Select(i => new ImageCorrectionInput { Id = "r" + i, Text = lines[i].value }).ToArray();
                foreach (ImageCorrectionSuggestion suggestion in await service.CorrectAsync(regions, token).ConfigureAwait(false))
                {
                    // The id is "r" followed by the absolute index into lines, so Substring(1)
                    // recovers that index.
                    var line = lines[int.Parse(suggestion.Id.Substring(1))];
                    foreach (TextCorrectionEdit edit in TextCorrectionDiff.Build(line.value, suggestion.Text, token))
                    {
                        // Diff offsets are relative to the line; adding the line's start turns
                        // them into offsets in the whole text.
                        edit.Start += line.start; edit.Source = "ai"; edit.Reason = suggestion.Reason;
                        result[line.text].Add(edit);
                    }
                }
                first = end;
            }
            // One text's edits can come from several chunks and in whatever order the service
            // returns them, so each list is sorted here to give the Start order the summary
            // promises.
            foreach (var edits in result) edits.Sort((a, b) => a.Start.CompareTo(b.Start));
            return result;
        }

        /// <summary>
        /// Reads the OpenAI-style model list (data[].id) from settings.ModelsUri.
        /// </summary>
        public static async Task<List<string>> FetchModelsAsync(TextCorrectionSettings settings, string key, CancellationToken token, HttpMessageHandler handler = null)
        {
            // A blank key fails before any connection is opened.
            if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("请先填写 API 密钥，再拉取模型。");
            Uri uri = settings.ModelsUri;
            // Without a handler, the client builds its own with redirects off and TLS 1.2 only. A
            // handler passed in is not disposed along with the client (false), so the caller keeps
            // ownership of it.
            using (var client = handler == null
                ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, SslProtocols = SslProtocols.Tls12 })
                : new HttpClient(handler, false))
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The client's own timeout is switched off and replaced by the linked deadline, so
                // a single cancellation path covers both the caller's token and TimeoutSeconds.
                client.Timeout = Timeout.InfiniteTimeSpan;
                deadline.CancelAfter(TimeSpan.FromSeconds(settings.TimeoutSeconds));
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
                        using (HttpResponseMessage response = await client.SendAsync(request, deadline.Token).ConfigureAwait(false))
                        {
                            if (!response.IsSuccessStatusCode)
                                throw new InvalidOperationException("拉取模型失败（HTTP " + (int)response.StatusCode + "），请检查服务地址和密钥。");
                            var root = new JavaScriptSerializer().DeserializeObject(
                                await response.Content.ReadAsStringAsync().ConfigureAwait(false)) as Dictionary<string, object>;
                            // The body must be a JSON object whose "data" is an array;
                            // JavaScriptSerializer yields objects as Dictionary<string, object>
                            // and arrays as object[].
                            if (root == null || !root.TryGetValue("data", out object data) || !(data is object[] items))
                                throw new InvalidOperationException("模型列表格式无效。");
                            // Entries that are not objects, lack an id, or have a blank or
                            // non-string id are dropped; duplicates keep their first position.
                            return items.OfType<Dictionary<string, object>>()
                                .Select(item => item.TryGetValue("id", out object id) ? id as string : null)
                                .Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
                        }
                    }
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    // Only a cancellation the caller did not request, meaning the deadline,
                    // becomes a TimeoutException; the caller's own cancellation propagates
                    // unchanged.
                    throw new TimeoutException("拉取模型超时，请检查服务地址后重试。");
                }
            }
        }

        public void Dispose()
        {
            service.Dispose();
        }
    }
}
