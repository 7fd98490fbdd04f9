/*
 * Defines the JSON data model of a shared material library and the helpers used to serialize it
 * and write it to disk. It also serves preview images to a WebView2 page. A page request to the
 * virtual host material-preview.cdr.local is validated, then Serve asks MaterialPreviewLoader for
 * the bytes and answers on the dispatcher thread that registered the handler.
 * MaterialPreviewLoader deduplicates reads per key, runs at most two at once, and blocks a failed
 * key for 30 seconds. When a read finishes late, its Ready event makes the host post a
 * "preview-ready" message so the page can request the image again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CdrSpotOutline.Materials {
   /// <summary>
   /// The Copy methods in these classes start with MemberwiseClone and then replace reference-typed
   /// fields. A copy therefore shares no Person or list instances with its source, while strings
   /// stay shared because they are immutable.
   /// </summary>
   public sealed class Person { public string id="", name=""; internal Person Copy() { return (Person)MemberwiseClone(); } }
   public sealed class MaterialVersion { public int number; public Person by; public double size,width,height; public string date="", note="", file="", preview="", hash=""; internal MaterialVersion Copy() { var v=(MaterialVersion)MemberwiseClone(); v.by=by==null?null:by.Copy(); return v; } }
   public sealed class MaterialActivity { public Person by; public string text="", date=""; internal MaterialActivity Copy() { var a=(MaterialActivity)MemberwiseClone(); a.by=by==null?null:by.Copy(); return a; } }
   /// <summary>
   /// Copy deep-copies both people, the tag list and every version and activity. An edited copy
   /// therefore leaves the original asset untouched.
   /// </summary>
   public sealed class MaterialAsset { public Person createdBy,updatedBy; public double size,width,height; public bool deleted,favorite,cached; public string id="",name="",category="",customer="",status="待整理",note="",hash="",createdAt="",updated="",sourcePath=""; public List<string> tags=new List<string>(); public int revision; public List<MaterialVersion> versions=new List<MaterialVersion>(); public List<MaterialActivity> activities=new List<MaterialActivity>(); public string preview=""; internal MaterialAsset Copy(){var a=(MaterialAsset)MemberwiseClone();a.createdBy=createdBy==null?null:createdBy.Copy();a.updatedBy=updatedBy==null?null:updatedBy.Copy();a.tags=new List<string>(tags);a.versions=versions.Select(v=>v.Copy()).ToList();a.activities=activities.Select(v=>v.Copy()).ToList();return a;} }
   public sealed class MaterialCategory { public string id="", name="", parent=""; }
   public sealed class MaterialCollection { public string id="", name=""; public List<string> assets=new List<string>(); }
   public sealed class MaterialSmart { public string id="", name=""; public Dictionary<string,object> filters=new Dictionary<string,object>(); }
   /// <summary>
   /// Each new instance gets a fresh random libraryId and starts with one category whose id is
   /// "uncategorized".
   /// </summary>
   public sealed class MaterialMetadata { public int schema=2; public string libraryId=Guid.NewGuid().ToString("N"), name="团队共享库"; public List<Person> members=new List<Person>(); public List<MaterialCategory> categories=new List<MaterialCategory>{new MaterialCategory{id="uncategorized",name="未分类"}}; public List<string> tags=new List<string>(); public List<MaterialCollection> collections=new List<MaterialCollection>(); public List<MaterialSmart> smart=new List<MaterialSmart>(); }
   public sealed class MaterialTransaction { public long sequence; public MaterialMetadata metadata; public List<MaterialAsset> assets=new List<MaterialAsset>(); }
   public sealed class MaterialHead { public long sequence,checkpoint; public int schema=2; public string libraryId=""; }
   public sealed class MaterialCommand { public string name="", result=""; public object[] args=new object[0]; }
   public sealed class MaterialClientSettings { public double windowWidth,windowHeight; public string path=""; public Dictionary<string,string> identities=new Dictionary<string,string>(); public Dictionary<string,List<string>> favorites=new Dictionary<string,List<string>>(); }

   public static class MaterialJson {
      /// <summary>
      /// A new serializer is built per call, raising the maximum JSON length to 256 MiB so large
      /// libraries stay within the limit, and allowing nesting up to 100 levels.
      /// </summary>
      public static JavaScriptSerializer Serializer(){return new JavaScriptSerializer{MaxJsonLength=256*1024*1024,RecursionLimit=100};}
      public static string Encode(object value){return Serializer().Serialize(value);}
      public static T Decode<T>(string text){return Serializer().Deserialize<T>(text);}
      /// <summary>
      /// Deep-copies through a JSON round trip, so only members the serializer writes and reads
      /// survive the copy.
      /// </summary>
      public static T Clone<T>(T value){return Decode<T>(Encode(value));}
      /// <summary>
      /// Obj, Text and Get never return null. A non-dictionary value becomes an empty dictionary,
      /// and a missing key becomes "", so callers can chain them without null checks.
      /// </summary>
      public static Dictionary<string,object> Obj(object value){return value as Dictionary<string,object>??new Dictionary<string,object>();}
      public static string Text(object value){return Convert.ToString(value, CultureInfo.InvariantCulture)??"";}
      public static string Get(Dictionary<string,object> value,string key){object item; return value.TryGetValue(key, out item)?Text(item):"";}
      public static string[] Strings(object value){return ((value as System.Collections.IEnumerable)??new object[0]).Cast<object>().Select(Text).ToArray();}
      public static string Stamp(){return DateTimeOffset.UtcNow.ToString("o");}
      /// <summary>
      /// Trims the value, then rejects it if it is empty, longer than max, or contains a control
      /// character. For example, "  Box A " becomes "Box A".
      /// </summary>
      public static string Name(object value, int max=80){string s=Text(value).Trim();if(s.Length==0||s.Length>max||s.Any(char.IsControl))throw new ArgumentException("请填写 1–"+max+" 个字符的有效名称。");return s;}

      /// <summary>
      /// Writes to a uniquely named temp file beside the target and flushes it through to disk. It
      /// then replaces or moves the temp file over the target, so readers see either the old
      /// content or the complete new content. The finally block deletes the temp file if the swap
      /// did not happen.
      /// </summary>
      public static void AtomicWrite(string path, object value) {
         Directory.CreateDirectory(Path.GetDirectoryName(path));
         string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
         try {
            using(var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using(var writer = new StreamWriter(stream, new UTF8Encoding(false))) {
               writer.Write(Encode(value)); writer.Flush(); stream.Flush(true);
            }
            if(File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
         } finally { if(File.Exists(temp)) File.Delete(temp); }
      }
   }

   /// <summary>
   /// Coordinates background preview reads. Callers asking for the same key share one Task. At most
   /// 128 reads are pending and two run at once, and a key that failed is refused for 30 seconds.
   /// Every member that touches shared state locks on gate.
   /// </summary>
   internal sealed class MaterialPreviewLoader : IDisposable {
      readonly object gate = new object();
      readonly SemaphoreSlim workers = new SemaphoreSlim(2, 2);
      readonly Dictionary<string, Work> pending = new Dictionary<string, Work>();
      readonly Dictionary<string, DateTime> retryAfter = new Dictionary<string, DateTime>();
      /// <summary>
      /// Each Work gets a token linked to this source, so Reset cancels every in-flight read at
      /// once.
      /// </summary>
      CancellationTokenSource lifetime = new CancellationTokenSource();
      /// <summary>
      /// Null means no page filter; Retain sets it and Reset clears it.
      /// </summary>
      HashSet<string> pageKeys;
      bool disposed;
      sealed class Work { internal CancellationTokenSource Cancellation; internal Task<byte[]> Task; }
      internal event Action<string> Ready;
      internal bool IsDisposed { get { lock (gate) return disposed; } }

      /// <summary>
      /// With clearFailures false, keys still in their 30-second backoff stay blocked across the
      /// reset.
      /// </summary>
      internal void Reset(bool clearFailures=true) {
         lock(gate) {
            if(disposed) return;
            lifetime.Cancel(); lifetime.Dispose(); lifetime=new CancellationTokenSource();
            pending.Clear(); pageKeys = null; if(clearFailures) retryAfter.Clear();
         }
      }

      /// <summary>
      /// Limits loading to the keys shown on the current page; pending reads for any other key are
      /// cancelled and forgotten.
      /// </summary>
      internal void Retain(IEnumerable<string> keys) {
         lock(gate) {
            if(disposed) return;
            pageKeys=new HashSet<string>(keys);
            foreach(var item in pending.Where(p=>!pageKeys.Contains(p.Key)).ToList()) {
               item.Value.Cancellation.Cancel(); pending.Remove(item.Key);
            }
         }
      }

      /// <summary>
      /// Returns null without reading when the loader is disposed, the key is outside the page
      /// filter, the key is in backoff, or 128 reads are already pending. After 5 seconds it also
      /// returns null, but the read keeps running and raises Ready when it completes.
      /// </summary>
      internal async Task<byte[]> Load(string key, Func<CancellationToken, Task<byte[]>> read) {
         Work work;
         lock(gate) {
            DateTime retryAt;
            if(disposed || pageKeys!=null && !pageKeys.Contains(key) || retryAfter.TryGetValue(key, out retryAt) && retryAt>DateTime.UtcNow) return null;
            if(!pending.TryGetValue(key, out work)) {
               if(pending.Count>=128) return null;
               work=new Work{Cancellation=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)};
               pending[key]=work;
               // The Task starts only after the Work is stored under the lock, so the finally
               // block in Read always finds the entry it should remove.
               work.Task=Task.Run(()=>Read(key, read, work));
            }
         }
         if(await Task.WhenAny(work.Task, Task.Delay(5000)).ConfigureAwait(false)!=work.Task) return null;
         return await work.Task.ConfigureAwait(false);
      }

      async Task<byte[]> Read(string key, Func<CancellationToken, Task<byte[]>> read, Work work) {
         CancellationToken lifetimeToken=work.Cancellation.Token;
         bool entered=false;
         try {
            using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(lifetimeToken)) {
               try {
                  // entered records that a slot was acquired, so finally releases the semaphore
                  // only in that case.
                  await workers.WaitAsync(lifetimeToken).ConfigureAwait(false); entered=true;
                  // The 4.5-second limit starts after a slot is acquired, so time spent queueing
                  // is not counted, and it ends before Load's 5-second wait gives up.
                  timeout.CancelAfter(4500);
                  var bytes = await read(timeout.Token).ConfigureAwait(false);
                  // Ready tells listeners that bytes are now available, for example after Load
                  // already returned null on timeout. It is skipped once the work was cancelled.
                  if(!lifetimeToken.IsCancellationRequested) {
                     var ready=Ready; if(ready!=null) ready(key);
                  }
                  return bytes;
               }
               catch(Exception exception) when(exception is IOException || exception is UnauthorizedAccessException || exception is OperationCanceledException || exception is ArgumentException || exception is InvalidOperationException || exception is NotSupportedException) {
                  // A read cancelled only by its 4.5-second timeout still records a backoff,
                  // because that token is separate from lifetimeToken. A key that times out is
                  // therefore refused for 30 seconds. At 512 entries, one entry taken from the
                  // dictionary's enumeration is evicted first.
                  lock(gate) {
                     if(!lifetimeToken.IsCancellationRequested) {
                        if(retryAfter.Count>=512) retryAfter.Remove(retryAfter.Keys.First());
                        retryAfter[key]=DateTime.UtcNow.AddSeconds(30);
                     }
                  }
                  return null;
               }
            }
         } catch(ObjectDisposedException) {
            return null;
         }
         finally {
            if(entered) workers.Release();
            lock(gate) {
               Work current;
               // The entry is removed only if it is still this Work, because Reset or Retain may
               // already have let a newer Work for the same key take its place.
               if(pending.TryGetValue(key, out current) && ReferenceEquals(current, work)) pending.Remove(key);
               work.Cancellation.Dispose();
            }
         }
      }
      /// <summary>
      /// After Dispose, Reset and Retain do nothing and Load returns null at once.
      /// </summary>
      public void Dispose() { lock(gate) { disposed=true; lifetime.Cancel(); pending.Clear(); retryAfter.Clear(); } }
   }

   internal static class MaterialLibraryPreviewHost {
      /// <summary>
      /// Serves PNG files straight from a folder with no library query; the folder is re-read on
      /// every request.
      /// </summary>
      public static MaterialPreviewLoader Register(Microsoft.Web.WebView2.Core.CoreWebView2 browser, Func<string> previewDirectory) {
         return RegisterSource(browser,()=>new Source{Folder=previewDirectory()});
      }

      /// <summary>
      /// The store is resolved again on every request and Ready event, so a store switch takes
      /// effect at once. online is sampled at resolve time, and a missing store or metadata yields
      /// a 404.
      /// </summary>
      public static MaterialPreviewLoader Register(Microsoft.Web.WebView2.Core.CoreWebView2 browser, Func<MaterialLibraryStore> currentStore, Func<bool> online, Action<Exception> report=null) {
         return RegisterSource(browser, ()=>{
            var store=currentStore();
            if(store==null||store.Metadata==null) return null;
            bool connected=online();
            return new Source {Folder=Path.Combine(store.Cache,"previews"), Library=store.Metadata.libraryId, Read=(name,token)=>store.ReadPreview(name,connected,token)};
         }, report);
      }

      static MaterialPreviewLoader RegisterSource(Microsoft.Web.WebView2.Core.CoreWebView2 browser, Func<Source> resolve, Action<Exception> report=null) {
         var loader = new MaterialPreviewLoader();
         // The dispatcher of the registering thread is captured; Ready notifications and all
         // replies are marshalled back to it.
         var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
         Action<Exception> failure=error=>{try{if(report!=null)report(error);}catch(Exception){}};
         loader.Ready += key => {
            if(loader.IsDisposed || dispatcher.HasShutdownStarted) return;
            try {
               // Keys have the form folder + "|" + file name. A notification is posted only when
               // the key belongs to the currently resolved folder, with the same URL and library
               // query that the request filter accepts.
               dispatcher.BeginInvoke(new Action(() => { if(loader.IsDisposed) return; try { var source=resolve(); if(source==null||!key.StartsWith(source.Folder+"|",StringComparison.Ordinal)) return; var name=key.Substring(source.Folder.Length+1); var url="https://material-preview.cdr.local/"+Uri.EscapeDataString(name)+(source.Library==""?"":"?library="+Uri.EscapeDataString(source.Library)); browser.PostWebMessageAsJson(MaterialJson.Encode(new { type="preview-ready", url=url })); } catch(Exception error){failure(error);} }));
            } catch(Exception error){failure(error);}
         };
         browser.AddWebResourceRequestedFilter("https://material-preview.cdr.local/*", Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.All);
         browser.WebResourceRequested += (sender, args) => { try {
            if(loader.IsDisposed) return;
            Uri uri; if(!Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out uri) || uri.Scheme!="https" || uri.Host!="material-preview.cdr.local") return;
            string name=uri.AbsolutePath.TrimStart('/');
            Guid id;
            var source=resolve();
            // Only GET is served. The name must be a 32-digit GUID in "N" format plus ".png", 36
            // characters in total, and the library query must match exactly whenever a library is
            // set; anything else gets 404.
            if(args.Request.Method!="GET" || source==null || source.Folder==null || name.Length!=36 || !name.EndsWith(".png", StringComparison.Ordinal) || !Guid.TryParseExact(name.Substring(0,32),"N",out id) || (source.Library!="" && uri.Query!="?library="+Uri.EscapeDataString(source.Library))) { Reply(browser,args,null,404,"Not Found"); return; }
            // The deferral lets the response be set after this handler returns. Serve is not
            // awaited, and it disposes the deferral itself.
            var deferral=args.GetDeferral();
            Serve(browser,args,deferral,source,name,resolve,loader,dispatcher,failure);
         } catch(Exception error){failure(error);} };
         return loader;
      }

      static async Task Serve(Microsoft.Web.WebView2.Core.CoreWebView2 browser, Microsoft.Web.WebView2.Core.CoreWebView2WebResourceRequestedEventArgs args, Microsoft.Web.WebView2.Core.CoreWebView2Deferral deferral, Source source, string name, Func<Source> resolve, MaterialPreviewLoader loader, System.Windows.Threading.Dispatcher dispatcher, Action<Exception> failure) {
         byte[] bytes = null;
         try {
            // Uses the source's Read delegate when present, and otherwise reads the file from
            // Folder.
            bytes = await loader.Load(source.Folder+"|"+name, token => source.Read!=null?source.Read(name,token):Task.FromResult(File.ReadAllBytes(Path.Combine(source.Folder,name)))).ConfigureAwait(false);
         }
         catch(Exception error){failure(error);} // Preview files are untrusted; never let one crash the host.
         try {
            if(dispatcher.HasShutdownStarted) return;
            // If the folder or library changed while the bytes were loading, they are dropped and
            // a 404 is sent, so a previous library's image is not returned for the current one.
            await dispatcher.InvokeAsync(() => { try {
               if(loader.IsDisposed) return;
               var current=resolve();
               if(current==null || source.Folder!=current.Folder || source.Library!=current.Library) bytes=null;
               Reply(browser,args,bytes==null?null:new MemoryStream(bytes,false),bytes==null?404:200,bytes==null?"Not Found":"OK");
            } catch(Exception error){failure(error);} finally { try { deferral.Dispose(); } catch(Exception error) when(error is InvalidOperationException || error is COMException) { if(!loader.IsDisposed) failure(error); } } }).Task.ConfigureAwait(false);
         } catch(Exception error){if(!loader.IsDisposed)failure(error);}
      }
      /// <summary>
      /// Successful responses may be cached for a day as immutable. A 404 is marked no-store so a
      /// later request can still succeed.
      /// </summary>
      static void Reply(Microsoft.Web.WebView2.Core.CoreWebView2 browser, Microsoft.Web.WebView2.Core.CoreWebView2WebResourceRequestedEventArgs args, Stream body, int status, string reason) {
         args.Response = browser.Environment.CreateWebResourceResponse(body, status, reason, "Content-Type: image/png\r\nCache-Control: " + (status==200 ? "private, max-age=86400, immutable" : "no-store") + "\r\nX-Content-Type-Options: nosniff");
      }

      /// <summary>
      /// Library stays "" for folder-only sources, which means URLs carry no query.
      /// </summary>
      sealed class Source { public string Folder; public Func<string, CancellationToken, Task<byte[]>> Read; public string Library=""; }
   }
}
