// Stand-in for the text-correction model service (an OpenAI-compatible chat-completions endpoint,
// api.deepseek.com by default), which can't be had here. An HttpMessageHandler, the form
// ImageContextCorrection, TextCorrectionClient and FetchModelsAsync accept. It answers
// POST .../chat/completions and GET .../models in the contract the add-in reads, and computes its
// changes from the request: in each region, a listed variant or a one-character near-miss of a
// glossary term (three characters or more) is replaced by the term, and the
// <<<OCRPROTECTED....>>> masks are returned in order. The fault switches make it answer the way a
// misbehaving service would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ModelService
{
    public sealed class ModelServiceHandler : HttpMessageHandler
    {
        static readonly Regex Mask = new Regex(@"<<<OCRPROTECTED\d{4}>>>");
        readonly string[] models;
        public ModelServiceHandler(params string[] models) { this.models = models.Length > 0 ? models : new[] { "deepseek-flash" }; }

        /// <summary>Answers every request with this status instead (e.g. 500).</summary>
        public HttpStatusCode? Status { get; set; }
        /// <summary>Stops the answer halfway with finish_reason "length".</summary>
        public bool Truncate { get; set; }
        /// <summary>Writes the first mask of a changed region out as text, as if the model "corrected" it.</summary>
        public bool DropMask { get; set; }
        /// <summary>Adds a change for a region id the request never had.</summary>
        public bool InventId { get; set; }
        public List<string> Requests { get; } = new List<string>();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            string body = request.Content == null ? "" : await request.Content.ReadAsStringAsync().ConfigureAwait(false);
            Requests.Add(request.Method + " " + request.RequestUri.AbsolutePath + " " + body);
            if (Status != null) return Answer(Status.Value, "{\"error\":{\"message\":\"service error\"}}");
            if (request.Headers.Authorization == null || request.Headers.Authorization.Scheme != "Bearer" ||
                string.IsNullOrWhiteSpace(request.Headers.Authorization.Parameter))
                return Answer(HttpStatusCode.Unauthorized, "{\"error\":{\"message\":\"missing api key\"}}");
            string path = request.RequestUri.AbsolutePath.TrimEnd('/');
            var json = new JavaScriptSerializer();
            if (request.Method == HttpMethod.Get && path.EndsWith("/models"))
                return Answer(HttpStatusCode.OK, json.Serialize(new { @object = "list", data = models.Select(id => new { id, @object = "model", owned_by = "stand-in" }) }));
            if (request.Method != HttpMethod.Post || !path.EndsWith("/chat/completions"))
                return Answer(HttpStatusCode.NotFound, "{\"error\":{\"message\":\"not found\"}}");

            var root = (Dictionary<string, object>)json.DeserializeObject(body);
            if (!models.Contains(Convert.ToString(root["model"])))
                return Answer(HttpStatusCode.BadRequest, "{\"error\":{\"message\":\"unknown model\"}}");
            var messages = ((object[])root["messages"]).Cast<Dictionary<string, object>>().ToArray();
            var user = (Dictionary<string, object>)json.DeserializeObject(Convert.ToString(messages.Last()["content"]));
            var terms = Terms(user.TryGetValue("glossary", out object glossary) ? glossary as Dictionary<string, object> : null);
            var changes = new List<object>();
            foreach (Dictionary<string, object> region in (object[])user["regions"])
            {
                string text = Convert.ToString(region["text"]), reason;
                string corrected = Correct(text, terms, out reason);
                if (corrected == text) continue;
                if (DropMask) corrected = Mask.Replace(corrected, "0", 1);
                changes.Add(new { id = Convert.ToString(region["id"]), text = corrected, reason });
            }
            if (InventId) changes.Add(new { id = "x" + changes.Count, text = "多余", reason = "无" });
            string content = json.Serialize(new { changes });
            string finish = "stop";
            if (Truncate) { content = content.Substring(0, content.Length / 2); finish = "length"; }
            return Answer(HttpStatusCode.OK, json.Serialize(new
            {
                id = "chatcmpl-" + Requests.Count, @object = "chat.completion", model = root["model"],
                choices = new[] { new { index = 0, message = new { role = "assistant", content }, finish_reason = finish } }
            }));
        }

        /// <summary>Each glossary term with its listed variants (corrections[].correct / variants, protected_terms).</summary>
        static List<KeyValuePair<string, string[]>> Terms(Dictionary<string, object> glossary)
        {
            var terms = new List<KeyValuePair<string, string[]>>();
            if (glossary == null) return terms;
            if (glossary.TryGetValue("corrections", out object corrections))
                foreach (Dictionary<string, object> rule in (object[])corrections)
                    terms.Add(new KeyValuePair<string, string[]>(Convert.ToString(rule["correct"]),
                        ((object[])rule["variants"]).Select(Convert.ToString).ToArray()));
            if (glossary.TryGetValue("protected_terms", out object protectedTerms))
                foreach (object term in (object[])protectedTerms)
                    terms.Add(new KeyValuePair<string, string[]>(Convert.ToString(term), new string[0]));
            return terms.Where(t => t.Key.Length > 1).ToList();
        }

        /// <summary>
        /// Replaces, outside the masks, every listed variant and every same-length run that differs
        /// from a term of three or more characters in exactly one character.
        /// </summary>
        static string Correct(string text, List<KeyValuePair<string, string[]>> terms, out string reason)
        {
            var reasons = new List<string>();
            string result = string.Concat(Regex.Split(text, "(" + Mask + ")").Select(part =>
            {
                if (Mask.IsMatch(part)) return part;
                foreach (var term in terms)
                {
                    foreach (string variant in term.Value.Where(v => v.Length > 0 && part.Contains(v)))
                    { part = part.Replace(variant, term.Key); reasons.Add("“" + variant + "”应为“" + term.Key + "”"); }
                    for (int i = 0; term.Key.Length >= 3 && i + term.Key.Length <= part.Length; i++)
                    {
                        string run = part.Substring(i, term.Key.Length);
                        if (run.Zip(term.Key, (a, b) => a != b).Count(d => d) != 1 || run.Any(char.IsWhiteSpace)) continue;
                        part = part.Substring(0, i) + term.Key + part.Substring(i + run.Length);
                        reasons.Add("“" + run + "”应为“" + term.Key + "”");
                    }
                }
                return part;
            }));
            reason = string.Join("；", reasons.Distinct());
            return result;
        }

        static HttpResponseMessage Answer(HttpStatusCode status, string json)
        {
            return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        }
    }
}
