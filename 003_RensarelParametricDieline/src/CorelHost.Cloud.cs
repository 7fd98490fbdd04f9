/*
 * Routes the host's cloud and template-library requests. CloudOperation and TryCloudRuleOperation
 * pick, by method name, whether a call goes to RulesClient or to the on-disk library: it goes to
 * RulesClient when its CloudRules flag is on and the template id lacks the "local:" prefix. That
 * prefix travels between the UI and this code; LocalTemplateId strips it before any file path is
 * built, and LoadTemplate and LocalPublicModel add it back. CloudTemplateUnchanged decides whether
 * an installed file still equals its cloud or bundled copy, and that answer hides such files from
 * the local listing and gates cloud installs. Capture turns a generation or update call's
 * positional arguments into a PreparedGeneration, after Authorize has checked the licence for such
 * methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using Corel.Interop.VGCore;
using ParametricDieline;
namespace Rensarel.ParametricDieline {
public sealed partial class CorelHost : global::ParametricDieline.IPreparedDocumentHost {
  /// <summary>
  /// Created on first use by the RulesClient property.
  /// </summary>
  CloudClient rulesClient;
  /// <summary>
  /// Set only after RulesClient.RequireGeneration returns in Authorize, and cleared by
  /// EndAuthorization.
  /// </summary>
  bool generationAuthorized;
  const string LabelContent = "Rensarel.Dieline.LabelContent";
  const string LabelSize = "Rensarel.Dieline.LabelSize";
  const string WindowProperty = "Rensarel.Dieline.Window.1";
  string previewPairId;
  string previewCaptureContext;
  PreviewPlateContext previewPlateContext;
  internal Corel.Interop.VGCore.Application App;
  readonly bool boundApplication;
  const string Meta = "Rensarel.ParametricDieline.v1";
  Corel.Interop.VGCore.Document selectedDoc;
  Corel.Interop.VGCore.Color spotColor;
  const string SnapshotPrefix = "HGPD:GZIP:1:";
  const string ArtworkOwner = "Rensarel.Artwork.Owner";
  const string ArtworkFace = "Rensarel.Artwork.Face";
  const string ArtworkStamp = "Rensarel.Artwork.Stamp";
  const string PieceIdentity = "Rensarel.RigidBox.Piece";
  /// <summary>
  /// Counter stamped onto cache entries as Access on every hit or load; ReadTemplateFile evicts the
  /// entry with the lowest value. It is only incremented under TemplateCacheGate.
  /// </summary>
  static long templateCacheAccess;
  /// <summary>
  /// Dispatches the cloud panel's method names; any name not matched falls through to the exception
  /// at the end.
  /// </summary>
  object CloudOperation(string method, object[] args) {
    var client = RulesClient;
    switch(method) {
      case "cloudStatus": return client.Status();
      case "cloudConnect": return client.Connect();
      case "cloudLogin": return client.Login(Convert.ToString(args[0]), Convert.ToString(args[1]));
      case "cloudRegister": return client.Register(Convert.ToString(args[0]), Convert.ToString(args[1]));
      case "cloudChangePassword": return client.ChangePassword(Convert.ToString(args[0]), Convert.ToString(args[1]));
      case "cloudRefresh": return client.Refresh();
      case "cloudLogout": return client.Logout();
      case "cloudCatalog":
        // With cloud rules on, the catalog comes only from RuleCatalog. Nothing is installed
        // locally, so installedRevision mirrors revision and canUpdate is always false.
        if(client.CloudRules) return Arr(client.RuleCatalog(default(CancellationToken))["items"]).Select(Obj)
          .Select(model => new { id=S(model,"id",""), name=S(model,"name",""), revision=Num(model,"revision",0),
            notes=S(model,"description",""), source="cloud", installedRevision=Num(model,"revision",0), canUpdate=false }).ToArray();
        // In local mode ListTemplates runs first so bundled templates are seeded before the
        // comparison. canUpdate is true when the id is not in the recycle bin and the file is
        // either absent or still equal to its cloud or bundled copy. For example, an installed
        // revision 3 with a matching receipt gives installedRevision 3 and canUpdate true; a
        // locally edited copy gives canUpdate false.
        ListTemplates();return client.Catalog().Select(metadata => {
          var id = S(metadata,"id","");bool local = File.Exists(TemplatePath(id));
          return new { id, name=S(metadata,"name",""), revision=Num(metadata,"revision",0), notes=S(metadata,"notes",""),
            installedRevision = local ? Num(LoadTemplate(id),"revision",0) : 0.0,
            canUpdate = !File.Exists(DeletedTemplatePath(id)) && (!local || CloudTemplateUnchanged(id)) };
        }).ToArray();
      case "cloudInstall":
        // Local mode downloads the bytes and installs them after verification. Cloud mode only
        // returns the rule model and writes no file.
        if(!client.CloudRules) return InstallVerifiedCloudTemplate(client.Download(Convert.ToString(args[0]),Convert.ToInt32(args[1])));
        return client.RuleModel(Convert.ToString(args[0]),Convert.ToInt32(args[1]),default(CancellationToken));
    }
    throw new InvalidOperationException("未知云服务操作。");
  }
  /// <summary>
  /// Uppercase hex SHA-256 without dashes; receipts store this exact form, so both sides of the
  /// comparison must use this method.
  /// </summary>
  static string TemplateHash(byte[] bytes){ using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","");}
  string CloudReceipt(string id){
    // Receipts live in Templates/Cloud as "<id>.json.sha256"; TemplatePath rejects ids that are
    // not GUIDs.
    return Path.Combine(TemplatesRoot,"Cloud",Path.GetFileName(TemplatePath(id))+".sha256");}
  static string CloudFileStamp(string file){var info=new FileInfo(file);
    // "missing" stands for an absent file, so a receipt or bundled file appearing or vanishing
    // changes the combined stamp.
    return info.Exists ? new TemplateFingerprint(info).ToString():"missing";}
  /// <summary>
  /// Answers from the stamp memoized on the cache entry when possible. The entry is tied to the
  /// template file's fingerprint, so a change to the template, the receipt or the bundled file
  /// forces a recheck.
  /// </summary>
  bool CloudTemplateUnchanged(string id, TemplateCacheEntry entry=null) {
    entry = entry ?? ReadTemplate(id,0,true);var current=entry.Template;
    // SaveTemplate sets localEdited, so any user save counts as changed without hashing.
    if(current.ContainsKey("localEdited") && Convert.ToBoolean(current["localEdited"])) return false;
    var receiptPath=CloudReceipt(id);
    var localBundled=Path.Combine(Path.GetDirectoryName(typeof(CorelHost).Assembly.Location),"BundledTemplates",id+".json");
    var receipt=CloudFileStamp(receiptPath)+"|"+CloudFileStamp(localBundled);
    // Locking the entry keeps concurrent checks of the same cached template from interleaving
    // their stamp updates.
    lock(entry) {
      if(entry.CloudMatchStamp==receipt) return entry.CloudMatch;
      // Matches if the template carries the official identity, or if the receipt equals the hash
      // of the current file bytes.
      bool same=OfficialTemplateIdentity.Matches(current)|| File.Exists(receiptPath) && File.ReadAllText(receiptPath)== TemplateHash(File.ReadAllBytes(TemplatePath(id)));
      if(!same && File.Exists(localBundled)){
        // Seeding writes bundled templates with bundled=true, so the same flag is added to the
        // shipped copy before the serialized JSON strings are compared.
        var encoded=new Dictionary<string,object>(ReadTemplateFile(localBundled,false).Template);encoded["bundled"]=true;
        same = Json.Serialize(encoded)==Json.Serialize(current);
      }
      // Re-stamps all three files after reading them. If any changed mid-check, the call refuses
      // instead of caching an answer for content it did not see.
      Need(CloudFileStamp(receiptPath)+"|"+CloudFileStamp(localBundled)==receipt
        && CloudFileStamp(TemplatePath(id))==entry.Fingerprint.ToString(),"盒型文件正在更新，请刷新目录。");
      entry.CloudMatchStamp=receipt;entry.CloudMatch=same;return same;
    }
  }
  /// <summary>
  /// Accepts an update only in local mode and up to 8 MiB (8 × 1024 × 1024 bytes). The template
  /// must validate, be in "ready" state and preview cleanly with default parameters before anything
  /// on disk is touched.
  /// </summary>
  public object InstallVerifiedCloudTemplate(byte[] bytes) {
    Need(!RulesClient.CloudRules,"官方盒型通过云端规则目录使用。");
    Need(bytes.Length <= 8388608,"更新文件过大。");
    var template=Obj(Json.DeserializeObject(Encoding.UTF8.GetString(bytes)));
    TemplateEngine.ValidateTemplate(template);
    Need(S(template,"state","")=="ready","更新必须是可生成刀版。");
    Need(Convert.ToBoolean(TemplateEngine.PreviewTemplate(
      template,new Dictionary<string,object>())["ok"]),"更新刀版的默认参数验证失败。");
    var id=S(template,"id",""); var final=TemplatePath(id); int revision=(int)Num(template,"revision",0);
    // Exclusive library.lock (FileShare.None) serializes every library writer, including across
    // processes, until the block ends.
    Directory.CreateDirectory(TemplatesRoot); using(new FileStream(Path.Combine(TemplatesRoot,"library.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)) {
      Need(!File.Exists(DeletedTemplatePath(id)),"此刀版在回收站中，请先恢复后更新。");
      // The incoming revision must be strictly newer. For example, installed 4 against incoming 4
      // is rejected, and a local edit blocks the install.
      if(File.Exists(final)){ var existing=LoadTemplate(id); Need(Num(existing,"revision",0)<revision,"已安装相同或更高版本。");
        Need(CloudTemplateUnchanged(id),"本地刀版已编辑，请先另存备份；当前内容已保留。");
        var archive=Path.Combine(TemplatesRoot,"Versions",id);Directory.CreateDirectory(archive);
        // Archives the replaced revision as Versions/<id>/r<rev>.json, and only if that archive
        // does not exist yet.
        var archived=Path.Combine(archive,"r"+((int)Num(existing,"revision",0))+".json");if(!File.Exists(archived))File.Copy(final,archived);
      }
      // Writes to a unique temp file and swaps it in, so the final file is never half written. The
      // finally block drops the stale cache entry and removes a leftover temp file.
      var pending=final+"."+Guid.NewGuid().ToString("N")+".tmp";
      try{ File.WriteAllBytes(pending,bytes);
        if(File.Exists(final)) File.Replace(pending,final,null); else File.Move(pending,final);
      } finally{ InvalidateTemplateFile(final);if(File.Exists(pending))File.Delete(pending); }
      // Written after the swap so the receipt hashes the exact installed bytes, which lets
      // CloudTemplateUnchanged recognize the file as unedited.
      var receipt=CloudReceipt(id); Directory.CreateDirectory(Path.GetDirectoryName(receipt));File.WriteAllText(receipt,TemplateHash(bytes));
    }
    return new {id,revision,name=S(template,"name","")};
  }
  /// <summary>
  /// Lazily creates a client; the setter rejects null.
  /// </summary>
  public CloudClient RulesClient { get { return rulesClient ?? (rulesClient = new CloudClient()); }
    set { rulesClient = value ?? throw new ArgumentNullException("value"); } }
  /// <summary>
  /// Any "generate…" method plus the listed update methods need a generation licence.
  /// </summary>
  static bool RequiresGenerationLicense(string method) {
    return method.StartsWith("generate",StringComparison.Ordinal) ||
      new[]{"updateCurrent","updateParametricTemplate","updateParametricSnapshot","updateBoxRule","updateBoxSnapshot"}.Contains(method);
  }
  static bool IsLocalTemplateId(string id) { return id != null && id.StartsWith("local:",StringComparison.Ordinal); }
  /// <summary>
  /// Drops the six-character "local:" prefix; for example "local:abc" becomes "abc", and ids
  /// without the prefix pass through.
  /// </summary>
  static string LocalTemplateId(string id) { return IsLocalTemplateId(id) ? id.Substring(6) : id; }
  static bool IsCloudTemplate(Dictionary<string,object> template) {
    // Only the exact string "cloud" counts; a missing or non-string source means local.
    object source; return template!=null && template.TryGetValue("source",out source) && source is string && (string)source=="cloud"; }
  /// <summary>
  /// A cloud reference needs an unprefixed 32-hex-digit GUID id and a positive revision. Only id
  /// and revision are returned, so no model content is sent.
  /// </summary>
  static Dictionary<string,object> RuleReference(Dictionary<string,object> template) {
    var id=S(template,"id",""); Guid guid;
    Need(!IsLocalTemplateId(id) && Guid.TryParseExact(id,"N",out guid) && Num(template,"revision",0)>0,
      "云端盒型引用需要有效编号和版本。");
    return new Dictionary<string,object>{{"id",id},{"revision",Convert.ToInt32(template["revision"])}}; }
  /// <summary>
  /// Deep-copies first so the caller's dictionary and the cache stay unchanged, then prefixes the
  /// id.
  /// </summary>
  Dictionary<string,object> LocalPublicModel(Dictionary<string,object> template) {
    template=Obj(CopyTemplateValue(template));
    if(S(template,"id","")!="") template["id"]="local:"+LocalTemplateId(S(template,"id",""));
    return template;
  }
  /// <summary>
  /// Merges cloud catalog items with local files. Failures are collected into errors instead of
  /// thrown, so one bad source or file does not empty the list.
  /// </summary>
  object ListRoutedTemplates(bool localOnly) {
    var failures=new List<string>();var models=new List<object>();var cloudNames=new HashSet<string>(StringComparer.Ordinal);
    if(!localOnly) try {
      foreach(var m in Arr(RulesClient.RuleCatalog(default(CancellationToken))["items"]).Select(Obj)) {
        // Each cloud item must be marked as cloud and carry a valid reference; its id is
        // remembered so an identical local copy can be suppressed below.
        Need(IsCloudTemplate(m),"云端目录来源标识无效。");RuleReference(m);cloudNames.Add(S(m,"id",""));
        models.Add(new Dictionary<string,object>(m){["supports3DPreview"]=S(m,"state","")=="ready"&&
          Preview3DModel.SupportsTemplate(S(m,"id",""),Convert.ToInt32(m["revision"]))});
      }
    } catch(Exception ex) { failures.Add(ex.Message); }
    Directory.CreateDirectory(TemplatesRoot);
    foreach(var file in Directory.GetFiles(TemplatesRoot,"*.json")) try {
      string id=Path.GetFileNameWithoutExtension(file);
      if(RetiredTemplateIds.Contains(id) || File.Exists(DeletedTemplatePath(id)))
        continue;
      var cache=ReadTemplate(id,0,false);
      var template=cache.Template;
      if(template.ContainsKey("libraryHidden")&&Convert.ToBoolean(template["libraryHidden"])) continue;
      bool bundled=template.ContainsKey("bundled")&&Convert.ToBoolean(template["bundled"]);
      // A file that matches a cloud id, is bundled, or has a receipt is hidden while unchanged,
      // because the cloud entry already represents it. Edited copies stay listed as local.
      if(cloudNames.Contains(id) || bundled || File.Exists(CloudReceipt(id)))
        try { if(CloudTemplateUnchanged(id,cache)) continue; } catch(Exception ex) { failures.Add(ex.Message); }
      models.Add(new Dictionary<string,object>{
        {"id","local:"+id},{"source","local"},{"name",S(template,"name","")},{"revision",Num(template,"revision",0)},
        {"state",S(template,"state","")},{"updated",S(template,"updated","")},
        {"supportsBoxAssembly",TemplateEngine.SupportsBoxAssembly(template)},
        {"supportsDrawerSleeve",TemplateEngine.SupportsDrawerSleeve(template)},
        {"supportsCartonInsert",TemplateEngine.SupportsCartonInsert(template)},
        {"isInnerInsert",TemplateEngine.IsInnerInsert(template)},
        {"supports3DPreview",S(template,"state","")=="ready"&&Preview3DModel.SupportsTemplate(id,Convert.ToInt32(template["revision"]))&&OfficialTemplateIdentity.Matches(template)},
        {"cacheStamp",cache.Fingerprint.ToString()}});
    } catch(Exception ex) { failures.Add(Path.GetFileName(file)+"："+ex.Message); }
    return new {items=models,errors=failures,cloudRules=RulesClient.CloudRules,accountKey=RulesClient.AccountKey};
  }
  /// <summary>
  /// A revision of zero or less means "latest": it is looked up in the catalog. SingleOrDefault
  /// throws if the id appears twice.
  /// </summary>
  int CloudRevision(string id,int revision) {
    if(revision>0) return revision;
    var item=Arr(RulesClient.RuleCatalog(default(CancellationToken))["items"]).Select(Obj)
      .SingleOrDefault(candidate=>S(candidate,"id","")==id);
    Need(item!=null,"云端盒型不可用，请刷新目录。");return Convert.ToInt32(item["revision"]);
  }
  /// <summary>
  /// Builds one to six thumbnails, from the cloud or locally per item.
  /// </summary>
  public object GetParametricThumbnails(object[] references) {
    Need(references!=null && references.Length!=0 && references.Length<=6,
      "每批缩略图需要一至六个盒型。");
    // An item is cloud if its source says so, or if cloud rules are on and it is neither marked
    // local nor prefixed. The checked cast throws when the revision does not fit in an int.
    var items=references.Select(Obj).Select(reference=>new Dictionary<string,object>{
      {"id",S(reference,"id","")},{"revision",checked((int)Num(reference,"revision",0))},
      {"source",S(reference,"source","")=="cloud" || RulesClient.CloudRules
        && S(reference,"source","")!="local" && !IsLocalTemplateId(S(reference,"id","")) ?
        "cloud":"local"}}).ToArray();
    var cloud=items.Where(item=>S(item,"source","")=="cloud").ToArray();
    if(cloud.Length!=0) try {
      // One request covers all cloud items; responses are matched to cloud items by position.
      var responses=Arr(RulesClient.RuleThumbnails(cloud,default(CancellationToken))["items"]).Select(Obj).ToArray();
      for(int index=0;index<cloud.Length;index++) {
        var response=responses[index];
        if(response.ContainsKey("ok")&&Convert.ToBoolean(response["ok"])) {
          var geometry=Obj(response["geometry"]);cloud[index]["geometry"]=geometry;
          cloud[index]["template"]=geometry["template"];
        } else cloud[index]["error"]=S(response,"error","")==""?"盒型缩略图暂时不可用。":S(response,"error","");
      }
    } catch(Exception ex) { foreach(var item in cloud) { item.Remove("geometry");item.Remove("template");item["error"]=ex.Message; } }
    // Local thumbnails are built one at a time, so a failure marks only that item.
    foreach(var item in items.Where(item=>S(item,"source","")=="local")) try {
      var built=GetParametricThumbnail(S(item,"id",""),(int)item["revision"]);
      item["geometry"]=built["geometry"];item["template"]=built["template"];
    } catch(Exception ex) { item["error"]=ex.Message; }
    return new Dictionary<string,object>{{"items",items}};
  }
  /// <summary>
  /// Returns true with a result when the call was fully handled here. False means the caller should
  /// run its normal handler; some branches only validate and then fall through.
  /// </summary>
  bool TryCloudRuleOperation(string method,object[] args,out object result) {
    result=null;
    // In cloud mode these generation calls must name local templates.
    if(RulesClient.CloudRules && (method=="generateParametricTemplate"||
        method=="updateParametricTemplate"||method=="generateLidBase"))
      Need(IsLocalTemplateId(Convert.ToString(args[0])),"请通过刀版生成面板提交云端任务。");
    if(method=="generateBoxAssembly") {
      var assembly=Obj(args[0]);
      Need(!IsCloudTemplate(Obj(assembly["lidTemplate"]))&&!IsCloudTemplate(Obj(assembly["baseTemplate"])),
        "请通过刀版生成面板提交云端组合任务。");
    }
    if(method=="listParametricTemplates"&&args.Length!=0&&Convert.ToString(args[0])=="local") {
      result=RulesClient.CloudRules?ListRoutedTemplates(true):ListLocalTemplates();return true;
    }
    if(method=="loadParametricTemplate"||method=="getParametricThumbnail") {
      string id=Convert.ToString(args[0]); int revision=args.Length>1?Convert.ToInt32(args[1]):0;
      string source=args.Length>2?Convert.ToString(args[2]):"";
      // An explicit local source adds the prefix so the local branch below is taken.
      if(source=="local" && !IsLocalTemplateId(id)) id="local:"+id;
      if(source=="cloud" || RulesClient.CloudRules && !IsLocalTemplateId(id)) {
        Need(RulesClient.CloudRules,"当前安装配置尚未启用云端盒型规则。");revision=CloudRevision(id,revision);
        if(method=="loadParametricTemplate") result=RulesClient.RuleModel(id,revision,default(CancellationToken));
        else {
          var preview=RulesClient.RuleThumbnail(id,revision,default(CancellationToken));
          Need(preview.ContainsKey("ok")&&Convert.ToBoolean(preview["ok"]),"盒型默认参数预览失败。");
          var geometry=Obj(preview["geometry"]);result=new Dictionary<string,object>{{"geometry",geometry},{"template",geometry["template"]}};
        }
        return true;
      }
      // Unprefixed ids in local mode are not handled here and return false.
      if(IsLocalTemplateId(id)) {
        result=method=="loadParametricTemplate"?LoadTemplate(id,revision):GetParametricThumbnail(id,revision);return true;
      }
    }
    if(method=="previewParametricTemplate"||method=="previewLidBase") {
      var model=Obj(args[0]);
      if(IsCloudTemplate(model)) {
        // Cloud previews send only the reference, the input and the options, always as a trial.
        var assembly=new Dictionary<string,object>{{"kind",method=="previewLidBase"?"lidBase":"single"},
          {"template",RuleReference(model)},{"input",args[1]},
          {"options",args.Length>2?args[2]:new Dictionary<string,object>()},{"trial",true}};
        result=RulesClient.PreviewRules(assembly,default(CancellationToken));return true;
      }
      // A local preview needs the full model snapshot, recognized by its parts.
      Need(model.ContainsKey("parts"),"本地预览需要完整盒型快照。");
    }
    if(method=="previewBoxAssembly") {
      var assembly=Obj(args[0]);var lid=Obj(assembly["lidTemplate"]);var bottom=Obj(assembly["baseTemplate"]);
      // Lid and base must both be cloud or both be local, because the two paths cannot be mixed.
      bool cloud=IsCloudTemplate(lid);Need(cloud==IsCloudTemplate(bottom),
        "组合双方请选择同为云端或同为本地的盒型。");
      if(cloud) { result=RulesClient.PreviewRules(new Dictionary<string,object>{{"kind","boxAssembly"},
        {"assembly",CloudAssembly(assembly)},{"trial",true}},default(CancellationToken));return true; }
    }
    if(method=="verifyParametricTemplate")
      Need(!IsCloudTemplate(Obj(args[0])),"官方盒型由云端验证，请在参数页查看预览。");
    // In cloud mode only local ids may be managed. Version listing and unprefixed ids in local
    // mode fall through to the normal handler.
    if((method=="deleteParametricTemplate"||method=="restoreParametricTemplate"||method=="parametricTemplateVersions")) {
      string id=Convert.ToString(args[0]);
      Need(!RulesClient.CloudRules||IsLocalTemplateId(id),"官方盒型通过云端目录管理。");
      if(IsLocalTemplateId(id)) {
        if(method=="deleteParametricTemplate"){result=DeleteTemplate(LocalTemplateId(id),Convert.ToInt32(args[1]));return true;}
        if(method=="restoreParametricTemplate"){result=LocalPublicModel(RestoreTemplate(LocalTemplateId(id),Convert.ToString(args[1])));return true;}
      }
    }
    if(method=="listDeletedParametricTemplates"&&RulesClient.CloudRules) {
      // The JSON round trip turns the anonymous result into dictionaries so each id can be
      // rewritten with the prefix.
      var local=Obj(Json.DeserializeObject(Json.Serialize(ListDeletedTemplates())));
      foreach(var item in Arr(local["items"]).Select(Obj)) { item["id"]="local:"+S(item,"id","");item["source"]="local"; }
      result=local;return true;
    }
    return false;
  }
  /// <summary>
  /// Deep-copies only the listed keys and swaps both templates for cloud references; any other key
  /// is dropped.
  /// </summary>
  static Dictionary<string,object> CloudAssembly(Dictionary<string,object> assembly) {
    var result=new Dictionary<string,object>();
    foreach(string key in new[]{"version","kind","outer","lidInput","baseInput","options"})
      if(assembly.ContainsKey(key)) result[key]=CopyTemplateValue(assembly[key]);
    result["lidTemplate"]=RuleReference(Obj(assembly["lidTemplate"]));
    result["baseTemplate"]=RuleReference(Obj(assembly["baseTemplate"]));return result;
  }
  bool global::ParametricDieline.IPreparedDocumentHost.CanPrepare(string method) { return PreparedGenerationMethods.Contains(method); }
  void global::ParametricDieline.IPreparedDocumentHost.Authorize(string method) {
    // Methods that need no licence leave the flag untouched.
    if(!RequiresGenerationLicense(method)) return;
    RulesClient.RequireGeneration();generationAuthorized=true;
  }

  void global::ParametricDieline.IPreparedDocumentHost.EndAuthorization() { generationAuthorized=false; }
  /// <summary>
  /// Parses each method's positional arguments into a PreparedGeneration. Snapshot comes from the
  /// method-name suffix, except for generateBoxAssembly, where args[2] decides.
  /// </summary>
  object global::ParametricDieline.IPreparedDocumentHost.Capture(string method, object[] args) {
    var invocation = new PreparedGeneration {
      Method = method,
      Update = method.StartsWith("update", StringComparison.Ordinal),
      RequestId = Guid.NewGuid().ToString("N"),
      OutputOptions=DielineOutputOptions(args)
    };
    invocation.Snapshot=method.EndsWith("Snapshot",StringComparison.Ordinal);
    if(method=="generateBoxAssembly") {
      invocation.Assembly=Obj(CopyTemplateValue(args[0]));invocation.Trial=Convert.ToBoolean(args[1]);
      invocation.Snapshot=Convert.ToBoolean(args[2]);invocation.Token=Convert.ToString(args[3]);
    } else if(method=="generateLidBase") {
      invocation.Model=new Dictionary<string,object>{{"id",Convert.ToString(args[0])},{"revision",Convert.ToInt32(args[1])}};
      invocation.Input=Obj(CopyTemplateValue(args[2]));invocation.Options=Obj(CopyTemplateValue(args[3]));
      invocation.Trial=Convert.ToBoolean(args[4]);invocation.Snapshot=args.Length>5&&Convert.ToBoolean(args[5]);
      invocation.Token=args.Length>6?Convert.ToString(args[6]):"";
      // An optional eighth argument marks the model as cloud, or forces the local prefix.
      if(args.Length>7&&Convert.ToString(args[7])=="cloud") invocation.Model["source"]="cloud";
      if(args.Length>7&&Convert.ToString(args[7])=="local") invocation.Model["id"]="local:"+LocalTemplateId(S(invocation.Model,"id",""));
    } else if(invocation.Snapshot) {
      invocation.Input=Obj(CopyTemplateValue(args[0]));invocation.Trial=Convert.ToBoolean(args[1]);
      invocation.Token=Convert.ToString(args[2]);
    } else {
      invocation.Model=new Dictionary<string,object>{{"id",Convert.ToString(args[0])},{"revision",Convert.ToInt32(args[1])}};
      invocation.Input=Obj(CopyTemplateValue(args[2]));invocation.Trial=Convert.ToBoolean(args[3]);
      invocation.Token=args.Length>4?Convert.ToString(args[4]):"";
      invocation.Upgrade=args.Length>5&&Convert.ToBoolean(args[5]);
      if(args.Length>6&&Convert.ToString(args[6])=="cloud") invocation.Model["source"]="cloud";
      if(args.Length>6&&Convert.ToString(args[6])=="local") invocation.Model["id"]="local:"+LocalTemplateId(S(invocation.Model,"id",""));
    }
    // Snapshot and update calls must prove the selection is unchanged: the selected shape is read
    // again and its InstanceKey must equal the caller's token.
    if(invocation.Snapshot||invocation.Update) {
      Need(!string.IsNullOrEmpty(invocation.Token),"请重新读取选中的刀版。");
      var source=SelectedTemplate(Doc(false),invocation.Token);
      var current=Read(source);Need(InstanceKey(source,current)==invocation.Token,"选中刀版已变化，请重新读取。");
      invocation.Prior=Obj(CopyTemplateValue(current["geometry"]));
      object priorJson;
      // If the caller gave no output options, those stored in the prior geometry are reused,
      // copied into a new dictionary.
      if(invocation.OutputOptions==null&&invocation.Prior.TryGetValue("outputOptions",out priorJson))
        invocation.OutputOptions=new Dictionary<string,object>(Obj(priorJson));
      invocation.PriorJson=Json.Serialize(current["geometry"]);
      if(invocation.Update) CheckParametricGeometry(source,invocation.Prior);
      // Snapshot rebuilds use the template stored in the geometry. Any model the caller sent must
      // match it in id, ignoring the prefix, and in revision.
      if(invocation.Snapshot&&invocation.Assembly==null) {
        var priorTemplate=Obj(invocation.Prior["template"]);
        if(invocation.Model!=null) Need(SameTemplate(invocation.Model,priorTemplate)
          && Num(invocation.Model,"revision",0)==Num(priorTemplate,"revision",0),"请重新读取当前盒型。");
        invocation.Model=priorTemplate;
      }
    }
    return invocation;
  }
  /// <summary>
  /// Compares ids only, ignoring the "local:" prefix.
  /// </summary>
  static bool SameTemplate(Dictionary<string,object> first,Dictionary<string,object> second) {
    return LocalTemplateId(S(first,"id",""))==LocalTemplateId(S(second,"id",""));
  }
}
}
