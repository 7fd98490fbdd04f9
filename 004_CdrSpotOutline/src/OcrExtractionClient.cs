/*
 * Turns an image file into recognised text, either through a bundled engine or through an OCR
 * service reached over plain HTTP on the local machine. The constructor that is used decides the
 * path. The one-argument form creates only the bundled engine. The URL form creates only the
 * validated address and an HttpClient. ExtractAsync checks the bundled engine first. On the HTTP
 * path it posts the base64 image and hands the response to Parse, which checks the status and
 * normalises line breaks.
 */
using System; using System.Collections.Generic; using System.IO; using System.Net; using System.Net.Http; using System.Text; using System.Threading; using System.Threading.Tasks; using System.Web.Script.Serialization;
namespace CdrSpotOutline {
 public sealed class OcrExtractionClient:IDisposable {
  private readonly HttpClient client; private readonly Uri uri; private readonly int timeoutSeconds;
  private readonly BundledOcrEngine bundled;
  public OcrExtractionClient(int timeoutSeconds=45){ bundled=new BundledOcrEngine(timeoutSeconds); }
  public static Uri ValidateUrl(string url){ Uri u; IPAddress ip; if(!Uri.TryCreate((url??"").Trim(),UriKind.Absolute,out u) || u.Scheme!=Uri.UriSchemeHttp || (u.Host!="localhost" && (!IPAddress.TryParse(u.Host.Trim('[',']'),out ip) || !IPAddress.IsLoopback(ip))) || u.UserInfo.Length>0 || u.Fragment.Length>0 || u.Query.Length>0) throw new InvalidOperationException("OCR 地址须为本机 HTTP 服务，例如 http://127.0.0.1:1224/api/ocr。"); return u; }
  /// <summary>
  /// HttpClient's own timeout is infinite because ExtractAsync enforces the limit per request;
  /// passing false keeps a caller-supplied handler undisposed by the client.
  /// </summary>
  public OcrExtractionClient(string url,int timeoutSeconds,HttpMessageHandler handler=null){ uri=ValidateUrl(url); if(timeoutSeconds<5||timeoutSeconds>120) throw new InvalidOperationException("OCR 超时应为 5–120 秒。"); this.timeoutSeconds=timeoutSeconds; HttpMessageHandler handlerToUse=handler ?? new HttpClientHandler{AllowAutoRedirect=false,UseProxy=false}; client=new HttpClient(handlerToUse,false){Timeout=Timeout.InfiniteTimeSpan}; }
  /// <summary>
  /// The 52428800-byte (50 MiB) cap keeps the base64 body, about 4/3 of that or 66.7 MiB, under the
  /// serializer's 80 MiB MaxJsonLength.
  /// </summary>
  public async Task<string> ExtractAsync(string filePath,CancellationToken token){ if(bundled!=null) return await bundled.ExtractAsync(filePath,token).ConfigureAwait(false); token.ThrowIfCancellationRequested(); FileInfo fi=new FileInfo(filePath); if(fi.Length>52428800L) throw new InvalidOperationException("图片过大，请缩小选区后重试。"); JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=83886080}; string body=await Task.Run(()=>json.Serialize(new Dictionary<string,object>{{"base64",Convert.ToBase64String(File.ReadAllBytes(filePath))},{"options",new Dictionary<string,object>{{"data.format","text"},{"tbpu.parser","multi_para"}}}}),token).ConfigureAwait(false);
   // The linked source cancels on either the caller's token or the timeout, so the catch below can
   // tell the two apart.
   using(CancellationTokenSource linked=CancellationTokenSource.CreateLinkedTokenSource(token)) using(HttpRequestMessage request=new HttpRequestMessage(HttpMethod.Post,uri)) {linked.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds)); request.Content=new StringContent(body,Encoding.UTF8,"application/json");
    // Reads in 8 KB chunks and throws as soon as the total would pass 1 MiB, rather than buffering
    // an unbounded reply.
    try { using(HttpResponseMessage response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,linked.Token).ConfigureAwait(false)) { if(!response.IsSuccessStatusCode) throw new InvalidOperationException("本机 OCR 服务返回 HTTP "+(int)response.StatusCode+"。"); using(Stream stream=await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) using(MemoryStream buffer=new MemoryStream()) { byte[] chunk=new byte[8192]; int n; while((n=await stream.ReadAsync(chunk,0,chunk.Length,linked.Token).ConfigureAwait(false))>0) { if(buffer.Length+n>1048576L) throw new InvalidOperationException("OCR 返回内容过大，请分区识别。"); buffer.Write(chunk,0,n); } return Parse(Encoding.UTF8.GetString(buffer.ToArray())); } } }
    catch(OperationCanceledException) when(!token.IsCancellationRequested){ throw new InvalidOperationException("OCR 请求超时，请确认 Umi-OCR 正在运行。"); }
    catch(HttpRequestException){ throw new InvalidOperationException("无法连接本机 OCR。请启动 Umi-OCR，在设置中开启 HTTP 服务，并核对本窗口“服务设置”中的 OCR 地址。"); }
  }
 }
 /// <summary>
 /// Status 100 means success and 101 means no text. The data must be a non-blank string of at most
 /// 12000 characters. CRLF is replaced before LF so "a\r\nb\nc" becomes "a\rb\rc" and not
 /// "a\r\rb\rc".
 /// </summary>
 public static string Parse(string raw){ Dictionary<string,object> result; try { result=new JavaScriptSerializer().DeserializeObject(raw) as Dictionary<string,object>; } catch(ArgumentException){ throw new InvalidOperationException("OCR 响应格式无效，请确认地址为 /api/ocr。"); } object code; if(result==null || !result.TryGetValue("code",out code) || !(code is int)) throw new InvalidOperationException("OCR 响应缺少识别状态。"); if((int)code==101) throw new InvalidOperationException("图片中未识别到文字，请选择更清晰的文字区域。"); if((int)code!=100) throw new InvalidOperationException("OCR 识别失败，状态码 "+code+"。请检查 Umi-OCR 引擎状态或更换图片。"); object text; if(!result.TryGetValue("data",out text) || !(text is string)) throw new InvalidOperationException("OCR 响应需要纯文本结果。"); string t=(string)text; if(string.IsNullOrWhiteSpace(t)) throw new InvalidOperationException("图片中未识别到文字。"); if(t.Length>12000) throw new InvalidOperationException("识别文字超过 12000 字符，请分区识别。"); return t.Replace("\r\n","\r").Replace("\n","\r"); }
  /// <summary>
  /// Only one of the two members is set, depending on the constructor, so each is null-checked.
  /// </summary>
  public void Dispose(){ if(bundled!=null) bundled.Dispose(); if(client!=null) client.Dispose(); }
 }
}
