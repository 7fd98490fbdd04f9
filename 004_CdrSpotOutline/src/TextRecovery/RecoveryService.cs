/*
 * Serves named workbench requests, each a method string plus a JSON-like payload, by routing them
 * to settings, the OCR runtime and engine, the host, font matching, and text revision or
 * correction. Each capture is stored as a PNG per session ("overlay" or "restore") under a
 * per-instance folder, and HasDraft tracks whether any capture exists. A host "capture" must come
 * before "ocr", "image" or "match", since those look up the session image and fail without it. One
 * ImageOcrEngine is cached and replaced when the mode changes. Dispose releases the engine and
 * deletes the captures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CdrSpotOutline.TextRecovery
{
    internal sealed class RecoveryService : IDisposable
    {
        private readonly CdrHost host; private readonly string root;
        public bool HasDraft { get; private set; }
        internal OcrRuntime Runtime { get { return ocr; } }
        internal Task<object> RefreshFontsAsync(CancellationToken token, Action<object> progress)
        {
            return host.RefreshFontsAsync(token, progress);
        }
        /// <summary>
        /// Maps a session name to its captured PNG path, and is filled only by the host "capture"
        /// action.
        /// </summary>
        private readonly OcrRuntime ocr; private ImageOcrEngine engine; private string engineMode; private readonly Dictionary<string,string> images = new Dictionary<string,string>();
        public RecoveryService(object application, System.Windows.Threading.Dispatcher dispatcher, string webRoot = null)
        { host = new CdrHost(application,dispatcher); ocr = new OcrRuntime(webRoot);
            // The session folder path is unique per instance, but the folder itself is created
            // only on the first capture.
            root = Path.Combine(Config.DataRoot,"sessions",Guid.NewGuid().ToString("N")); }
        public async Task<object> Request(string method, Dictionary<string,object> payload, CancellationToken token, Action<object> progress)
        {
            // Any session value other than "overlay", including a missing one, falls back to
            // "restore".
            string session = Json.Str(payload,"session")=="overlay" ? "overlay" : "restore";
            switch(method)
            {
                case "generationSettings": return TextGenerationSettings.Load();
                case "setOcrMode":
                {
                    TextGenerationSettings settings=TextGenerationSettings.Load(); settings.OcrMode=Mode(payload); settings.Save(); return settings;
                }
                case "setMergeAlignment":
                {
                    TextGenerationSettings settings=TextGenerationSettings.Load(); settings.MergeAlignment=Json.Str(payload,"alignment"); settings.Save(); return settings;
                }
                case "ensureOcr":
                    return await ocr.EnsureAsync(Mode(payload), token, progress);
                case "warmOcr":
                {
                    // The engine is swapped to the requested mode before availability is known, so
                    // a not-ready reply still disposes an engine kept for another mode.
                    string mode=Mode(payload); ImageOcrEngine warmEngine=Engine(mode);
                    if(!await ocr.CheckAsync(mode,token)) return new { ready=false, mode=mode };
                    // Quick mode has no native engine to warm up. Because the check above already
                    // set `ready`, EnsureAsync returns the root without downloading.
                    if(mode=="quick")
                    {
                        string runtimeRoot=await ocr.EnsureAsync(mode, token, progress);
                        return new { ready=true, mode=mode, root=runtimeRoot, model="PP-OCRv5" };
                    }
                    Dictionary<string,object> warmup=Json.ToDict(await warmEngine.WarmupAsync(token,new Progress<string>(m=>progress(new { message=m }))));
                    // A result code of 100 means success, and any other value becomes an error
                    // carrying the worker's message.
                    if(Json.Num(warmup,"code",0)!=100) throw new InvalidOperationException("OCR 预热失败："+Json.Str(warmup,"error"));
                    return new { ready=true, mode=mode, model=Json.Str(warmup,"model") };
                }
                case "ocr":
                {
                    string image=Image(session); string mode=Mode(payload);
                    if(mode=="quick") throw new InvalidOperationException("快速模式使用面板识别引擎，请重新选择模式。");
                    ImageOcrEngine currentEngine=Engine(mode);
                    await ocr.EnsureAsync(mode, token, progress);
                    Progress<string> reporter=new Progress<string>(message=>progress(new { message=message }));
                    Dictionary<string,object> value=Json.ToDict(await currentEngine.RecognizeAsync(image,token,reporter));
                    if(Json.Num(value,"code",0)!=100) throw new InvalidOperationException("文字识别失败："+Json.Str(value,"error"));
                    // Phase timings are logged only when the worker includes them, and the result
                    // is returned as is.
                    object timings; if(value.TryGetValue("timings",out timings)) Diag.Log("ocr-timing mode="+mode+" model="+Json.Str(value,"model")+" phases="+Json.Encode(timings));
                    return value;
                }
                case "host":
                {
                    string action=Json.Str(payload,"action"); Dictionary<string,object> p=Json.Dict(payload,"payload") ?? new Dictionary<string,object>();
                    // Fonts are enumerated again when the caller asks for it or when no cached
                    // list exists yet.
                    if(action == "fonts" && (Json.Bool(p, "refresh", false) || CdrFonts.Cached == null))
                        return await host.RefreshFontsAsync(token, progress);
                    // For captures, the session comes from the inner payload. The target path is
                    // written into that payload so the host saves the image there, replacing any
                    // earlier capture for the session.
                    if(action=="capture"){ session=Json.Str(p,"mode")=="overlay"?"overlay":"restore"; Directory.CreateDirectory(root); images[session]=Path.Combine(root,session+".png"); p["path"]=images[session]; }
                    object result=await host.Execute(action,p);
                    if(action=="capture") HasDraft=true;
                    if(action=="rebuild") HasDraft=false;
                    return result;
                }
                case "image":
                {
                    string file=Image(session);
                    return await Task.Run(()=>new { image="data:image/png;base64,"+Convert.ToBase64String(File.ReadAllBytes(file)) },token);
                }
                case "match":
                {
                    // Progress callbacks observe the request's cancellation token.
                    string source = Image(session);
                    return await Task.Run<object>(()=>FontMatcher.Match(source, payload, message=>{ token.ThrowIfCancellationRequested(); progress(message); }),token);
                }
                case "revise":
                    // Each row must carry an edits entry. The earlier edits are rebuilt against
                    // the current text without calling the correction service.
                    return Json.Array(payload,"lines").Cast<Dictionary<string,object>>().ToArray().Select(row=>{
                        string original = Json.Str(row,"original") ?? "", current=Json.Str(row,"text") ?? "";
                        if(original.Length>12000 || current.Length>12000) throw new ArgumentException("每行最多 12000 字。");
                        var edits = new JavaScriptSerializer().Deserialize<List<TextCorrectionEdit>>(Json.Encode(row["edits"]));
                        return EditResult(current, TextCorrectionEvidence.Rebuild(original,current,edits,null));
                    }).ToArray();
                case "correct":
                    return await Correct(payload,token,progress);
                case "cleanup":
                    // With all=true every session's image is deleted; otherwise only the current
                    // session's image is deleted.
                    foreach(string key in images.Keys.ToArray()) if(Json.Bool(payload,"all",false)||key==session){ File.Delete(images[key]); images.Remove(key); }
                    HasDraft=images.Count>0; return true;
                case "log":
                {
                    Diag.Log(Json.Str(payload,"text")); return true;
                }
            }
            // Reached only by methods not handled above.
            throw new ArgumentException("不支持的文字工作台操作。");
        }

        private static string Mode(Dictionary<string,object> payload)
        {
            // An explicit mode takes precedence, then the legacy strong flag, and otherwise
            // "standard" is used.
            string mode = Json.Str(payload,"mode") ?? (Json.Bool(payload,"strong",false) ? "strong" : "standard");
            if(mode!="quick" && mode!="standard" && mode!="strong") throw new ArgumentException("请选择快速、标准或强力识别模式。");
            return mode;
        }

        private ImageOcrEngine Engine(string mode)
        {
            if(engineMode != mode)
            {
                engine?.Dispose(); engineMode = mode;
                // Quick mode leaves the engine null. Strong mode uses the "medium" model with the
                // medium child's models, and standard uses "small" with the base models.
                engine = mode == "quick" ? null : new ImageOcrEngine(ocr.NativeDirectory, mode=="strong" ? "medium" : "small", ocr.ModelsDirectory(mode=="strong"), ocr.WorkerPath);
            }
            return engine;
        }

        private string Image(string session)
        {
            string file; if(!images.TryGetValue(session,out file) || !File.Exists(file)) throw new InvalidOperationException("请先识别一次选区。");
            return file;
        }
        /// <summary>
        /// createClient lets a caller replace the correction client. By default, one client is
        /// built from the saved settings and API key.
        /// </summary>
        internal static async Task<object> Correct(Dictionary<string,object> payload, CancellationToken token, Action<object> progress, Func<TextCorrectionSettings,string,ImageContextCorrection> createClient = null)
        {
            Dictionary<string,object>[] rows=Json.Array(payload,"lines").Cast<Dictionary<string,object>>().ToArray();
            // The request must contain between 1 and 500 rows, and each row's text must be
            // non-blank and no longer than 12000 characters.
            if(rows.Length<1||rows.Length>500) throw new ArgumentException("请选择 1–500 行文字。");
            List<string> input=rows.Select(r=>Json.Str(r,"text") ?? "").ToList();
            if(input.Any(s=>s.Length>12000 || string.IsNullOrWhiteSpace(s))) throw new ArgumentException("每行文字须为 1–12000 字。");
            TextCorrectionSettings settings=TextCorrectionSettings.Load();
            using(ImageContextCorrection client=createClient==null ? new ImageContextCorrection(settings,settings.ReadApiKey()) : createClient(settings,settings.ReadApiKey()))
            {
            var changes=input.Select(_=>new List<TextCorrectionEdit>()).ToArray();
            for(int first=0; first<input.Count;)
            {
                token.ThrowIfCancellationRequested();
                // Rows are grouped until adding the next row would exceed MaxChunkChars. With a
                // limit of 100 and lengths 60, 30 and 20, rows 0–1 (90 characters) form one chunk
                // and row 2 forms the next. A single row longer than the limit still becomes its
                // own chunk, because the first row is always taken.
                int end=first,chars=0; while(end<input.Count && (end==first || chars+input[end].Length<=settings.MaxChunkChars)) chars+=input[end++].Length;
                progress(new { message="正在按上下文校对第 "+(first+1)+"–"+end+" 行…" });
                // Ids use the absolute row index, which lets suggestions be mapped back after the
                // request.
                var regions=Enumerable.Range(first,end-first).Select(i=>new ImageCorrectionInput{Id="r"+i,Text=input[i]}).ToArray();
                foreach(ImageCorrectionSuggestion suggestion in await client.CorrectAsync(regions,token))
                {
                    // The position inside the chunk is offset by `first` to reach the row index.
                    // Rows without a suggestion keep an empty edit list.
                    int absolute=Array.FindIndex(regions,row=>row.Id==suggestion.Id)+first;
                    changes[absolute]=TextCorrectionDiff.Build(input[absolute],suggestion.Text,token);
                    foreach(TextCorrectionEdit edit in changes[absolute]) { edit.Source="ai"; edit.Reason=suggestion.Reason; }
                }
                first=end;
            }
            token.ThrowIfCancellationRequested();
            return rows.Select((row,i)=>{
                // When no original is supplied, the submitted text counts as the original.
                string original=Json.Str(row,"original") ?? input[i];
                List<TextCorrectionEdit> oldEdits = row.ContainsKey("edits") ? new JavaScriptSerializer().Deserialize<List<TextCorrectionEdit>>(Json.Encode(row["edits"])) : new List<TextCorrectionEdit>();
                // New AI edits are applied to the submitted text and then merged with the row's
                // earlier edits against the original.
                string text=TextCorrectionDiff.Apply(input[i],changes[i]);
                var edits=TextCorrectionEvidence.Rebuild(original,text,oldEdits,changes[i]);
                return EditResult(text,edits);
            }).ToArray();
            }
        }
        /// <summary>
        /// Shapes each row into its text plus an edit list carrying position, replacement,
        /// acceptance, source and a generated explanation.
        /// </summary>
        private static object EditResult(string text,List<TextCorrectionEdit> edits)
        {
            return new
            {
                text = text,
                edits = edits.Select(e=>new { start=e.Start,length=e.Length,original=e.Original,replacement=e.Replacement,
                    accepted=e.Accepted,reason=e.Reason,explanation=TextCorrectionEvidence.Explanation(e),source=e.Source }).ToArray()
            };
        }
        /// <summary>
        /// Disposes the engine, deletes every captured image and then removes the session folder.
        /// </summary>
        public void Dispose(){ engine?.Dispose(); foreach(string file in images.Values) File.Delete(file); if(Directory.Exists(root)) Directory.Delete(root); images.Clear(); }
    }
}
