/*
 * Maintains the on-disk template library under MasterRoot/Templates. Each template is stored as
 * "<32-hex id>.json", with older revisions in Versions/<id>/r<rev>.json and recycle-bin records in
 * Deleted. Reads go through ReadTemplateFile's cache, keyed by full path and file fingerprint.
 * Every writer holds the exclusive library.lock file, writes a unique temp file, swaps it in with
 * Replace or Move, and invalidates the cache in a finally block. Deleting only writes a recycle
 * record and leaves the template file in place, so readers check DeletedTemplatePath first.
 */
using System;using System.Collections;using System.Collections.Generic;using System.Collections.Concurrent;using System.Diagnostics;using System.IO;using System.Linq;using System.Net;using System.Net.Http;using System.Security.Cryptography;using System.Text;using Corel.Interop.VGCore;using ParametricDieline.Core;
namespace Rensarel.ParametricDieline{public sealed partial class CorelHost:global::ParametricDieline.IPreparedDocumentHost{
/// <summary>
/// Recursively copies dictionaries (keeping their comparer), arrays and ArrayLists; any other value
/// is returned as is.
/// </summary>
static object CopyTemplateValue(object value){var d=value as Dictionary<string,object>;if(d!=null){var r=new Dictionary<string,object>(d.Count,d.Comparer);foreach(var item in d)r.Add(item.Key,CopyTemplateValue(item.Value));return r;}var a=value as Array;if(a!=null){var r=(Array)a.Clone();for(int i=0;i<a.Length;i++)r.SetValue(CopyTemplateValue(a.GetValue(i)),i);return r;}var l=value as ArrayList;if(l!=null){var r=new ArrayList(l.Count);foreach(var item in l)r.Add(CopyTemplateValue(item));return r;}return value;}
/// <summary>
/// Removes by full path, matching the key ReadTemplateFile uses, so the next read reloads the file.
/// </summary>
static void InvalidateTemplateFile(string file){lock(TemplateCacheGate){TemplateCache.Remove(Path.GetFullPath(file));}}
/// <summary>
/// All work runs under TemplateCacheGate. A hit requires an equal fingerprint; validation is done
/// lazily on a hit if skipped before. A miss parses with a 64 MiB and depth-160 limit, validates,
/// then re-fingerprints the file, failing if it changed during the read. At 256 entries the one
/// with the lowest Access is evicted. Any failure removes the entry and rethrows.
/// </summary>
TemplateCacheEntry ReadTemplateFile(string file,bool validate=true){file=Path.GetFullPath(file);lock(TemplateCacheGate){try{var info=new FileInfo(file);Need(info.Exists,"参数化母版不存在。");var fingerprint=new TemplateFingerprint(info);TemplateCacheEntry cached;if(TemplateCache.TryGetValue(file,out cached)&&cached.Fingerprint.Equals(fingerprint)){if(validate&&!cached.Validated){TemplateEngine.ValidateTemplate(cached.Template);cached.Validated=true;}cached.Access=++templateCacheAccess;return cached;}TemplateCache.Remove(file);using(var stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read))using(var reader=new StreamReader(stream,Encoding.UTF8,true)){var t=Obj(new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=64*1024*1024,RecursionLimit=160}.DeserializeObject(reader.ReadToEnd()));if(validate)TemplateEngine.ValidateTemplate(t);info.Refresh();Need(info.Exists&&fingerprint.Equals(new TemplateFingerprint(info)),"母版文件正在更新，请重试。");cached=new TemplateCacheEntry(fingerprint,t){Access=++templateCacheAccess,Validated=validate};if(TemplateCache.Count>=256)TemplateCache.Remove(TemplateCache.OrderBy(pair=>pair.Value.Access).First().Key);TemplateCache[file]=cached;return cached;}}catch{TemplateCache.Remove(file);throw;}}}
/// <summary>
/// Starts from the active shape's artwork root. If that root's instance key differs from the token,
/// it looks up the shape by token instead.
/// </summary>
Shape SelectedTemplate(Document doc,string token=null){var shape=ArtworkRoot(doc,doc.ActiveShape);if(token!=null&&(shape==null||InstanceKey(shape,Read(shape))!=token))shape=TemplateTarget(doc,token);
// Only parametric-template geometry is accepted; it is selected and remembered in selectedDoc and
// selected.
if(shape!=null&&S(Obj(Read(shape)["geometry"]),"type","")=="parametricTemplate"){shape.CreateSelection();selectedDoc=doc;selected=Key(shape);return shape;}
throw new InvalidOperationException("请在当前 CDR 文档中选中刀版或对应的盒面底色；需要移动刀版时可先解锁刀线。");}
/// <summary>
/// Reuses the saved template when id and revision match. Otherwise the current file is loaded, and
/// it must still have the requested revision. Non-trial runs also need sampled material.
/// </summary>
Dictionary<string,object> AssemblyTemplate(Dictionary<string,object> requested,Dictionary<string,object> saved,bool trial){Dictionary<string,object> t;if(saved!=null&&S(saved,"id","")==S(requested,"id","")&&Num(saved,"revision",0)==Num(requested,"revision",0))t=saved;else{Need(!File.Exists(DeletedTemplatePath(S(requested,"id",""))),"盒型已移入回收站，请先恢复。");t=LoadTemplate(S(requested,"id",""),0);Need(Num(t,"revision",0)==Num(requested,"revision",0),"母版已有新版本，请重新载入盖底盒型。");}Need(S(t,"state","")=="ready","请先验证并保存为可生成母版。");Need(S(Obj(t["material"]),"status","")=="sampled"||trial,"请确认生成试算刀版，并按实际材料打样。");return t;}
string TemplatesRoot{get{return Path.Combine(MasterRoot,"Templates");}}
/// <summary>
/// The id, after removing the prefix, must parse as an "N"-format GUID and is re-rendered from it.
/// Only a GUID-shaped file name ever reaches the path.
/// </summary>
string TemplatePath(string id){Guid g;Need(Guid.TryParseExact(LocalTemplateId(id),"N",out g),"母版编号无效。");return Path.Combine(TemplatesRoot,g.ToString("N")+".json");}
/// <summary>
/// A recycle record shares the template's file name.
/// </summary>
string DeletedTemplatePath(string id){return Path.Combine(TemplatesRoot,"Deleted",Path.GetFileName(TemplatePath(id)));}
/// <summary>
/// A positive revision prefers Versions/&lt;id&gt;/r&lt;rev&gt;.json and otherwise reads the
/// current file. Both the id and the revision must then match; for example, asking for 3 when only
/// a revision-4 current file exists fails.
/// </summary>
TemplateCacheEntry ReadTemplate(string id,int revision=0,bool validate=true){id=LocalTemplateId(id);var file=TemplatePath(id);if(revision>0){var versioned=Path.Combine(TemplatesRoot,"Versions",id,"r"+revision+".json");if(File.Exists(versioned))file=versioned;}var entry=ReadTemplateFile(file,validate);Need(S(entry.Template,"id","")==id&&(revision<=0||Num(entry.Template,"revision",0)==revision),"母版版本或编号不匹配。");return entry;}
/// <summary>
/// Accepts HTTPS only and blocks for up to 15 seconds. It lists catalog entries that have an id,
/// are not in the recycle bin, and are newer than the installed file.
/// </summary>
public object FetchRemoteLibrary(string catalogUrl){
Need(!string.IsNullOrEmpty(catalogUrl)&&catalogUrl.StartsWith("https://",StringComparison.OrdinalIgnoreCase),"更新地址必须为 HTTPS。");
string json;using(var http=new HttpClient{Timeout=TimeSpan.FromSeconds(15)}){var t=http.GetStringAsync(catalogUrl);t.Wait();json=t.Result;}
var catalog=Obj(Json.DeserializeObject(json));
var remote=Arr(catalog["templates"]).Select(Obj).ToArray();
var updates=new List<object>();
foreach(var item in remote){
var id=S(item,"id","");if(string.IsNullOrEmpty(id))continue;
var remoteRev=(int)Num(item,"revision",0);
if(File.Exists(DeletedTemplatePath(id)))continue;
// If the installed file cannot be read, the entry is still offered as an update.
if(File.Exists(TemplatePath(id))){try{if((int)Num(LoadTemplate(id),"revision",0)>=remoteRev)continue;}catch{}}
updates.Add(new{id=id,name=S(item,"name",""),revision=remoteRev,url=S(item,"url",""),installed=File.Exists(TemplatePath(id))});
}
return new{updates=updates,catalogRevision=(int)Num(catalog,"version",0)};
}
/// <summary>
/// Validates the download and requires its id to equal expectedId before taking the library lock.
/// </summary>
public Dictionary<string,object> ImportRemoteTemplate(string templateUrl,string expectedId){
Need(!string.IsNullOrEmpty(templateUrl)&&templateUrl.StartsWith("https://",StringComparison.OrdinalIgnoreCase),"下载地址必须为 HTTPS。");
string json;using(var http=new HttpClient{Timeout=TimeSpan.FromSeconds(30)}){var t=http.GetStringAsync(templateUrl);t.Wait();json=t.Result;}
var template=Obj(Json.DeserializeObject(json));
TemplateEngine.ValidateTemplate(template);
var id=S(template,"id","");
Need(id==expectedId,"下载的盒型编号与预期不符，请重试。");
Directory.CreateDirectory(TemplatesRoot);
using(new FileStream(Path.Combine(TemplatesRoot,"library.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
Need(!File.Exists(DeletedTemplatePath(id)),"该盒型已移入回收站，请先恢复后再更新。");
// Marked as bundled, which makes ListRoutedTemplates check whether the file is unchanged.
template["bundled"]=true;
Directory.CreateDirectory(TemplatesRoot);
var file=TemplatePath(id);
if(File.Exists(file)){
var current=LoadTemplate(id);
var versionsDir=Path.Combine(TemplatesRoot,"Versions",id);
Directory.CreateDirectory(versionsDir);
var oldRev=(int)Num(current,"revision",0);
if(!File.Exists(Path.Combine(versionsDir,"r"+oldRev+".json")))File.Copy(file,Path.Combine(versionsDir,"r"+oldRev+".json"));
}
var tmp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
try{
File.WriteAllText(tmp,Json.Serialize(template),new UTF8Encoding(false));
if(File.Exists(file))File.Replace(tmp,file,null);else File.Move(tmp,file);
}finally{InvalidateTemplateFile(file);if(File.Exists(tmp))File.Delete(tmp);}
return template;}
}
/// <summary>
/// Collects the anchor and both handle points of every imported path and shifts them so the minimum
/// corner is the origin. Width and height come from that extent, handles included. An empty
/// selection makes Min throw.
/// </summary>
object ImportTemplateDetail(){
var paths=Arr(ImportMasterSelection()["paths"]).Select(Obj).ToArray();
var points=paths.SelectMany(path=>Arr(path["points"])).SelectMany(point=>new[]{Point(point,"a"),Point(point,"l"),Point(point,"r")}).ToArray();
double minX=points.Min(p=>p[0]),minY=points.Min(p=>p[1]),maxX=points.Max(p=>p[0]),maxY=points.Max(p=>p[1]);
// Unassigned paths default to cut lines.
foreach(var path in paths){if(S(path,"role","")=="unassigned")path["role"]="cut";
foreach(var raw in Arr(path["points"])){var point=Obj(raw);foreach(var key in new[]{"a","l","r"}){var p=Point(point,key);point[key]=new[]{p[0]-minX,p[1]-minY};}}}
return new{paths=paths,baseWidth=maxX-minX,baseHeight=maxY-minY,circles=TemplateEngine.RecognizeTemplateCircles(paths)};}
public object ListTemplates(){
if(!RulesClient.CloudRules)return ListLocalTemplates();
return ListRoutedTemplates(false);}
/// <summary>
/// Seeds bundled templates only in local mode. Each file is read with validation, and a failing
/// file becomes a warning instead of stopping the list.
/// </summary>
object ListLocalTemplates(){Directory.CreateDirectory(TemplatesRoot);if(!RulesClient.CloudRules)SeedBundledTemplates();
var items=new List<object>();var warnings=new List<string>();
foreach(var file in Directory.GetFiles(TemplatesRoot,"*.json")){
try{var id=Path.GetFileNameWithoutExtension(file);if(RetiredTemplateIds.Contains(id))continue;if(File.Exists(DeletedTemplatePath(id)))continue;
var entry=ReadTemplate(id);
var t=entry.Template;
if(t.ContainsKey("libraryHidden")&&Convert.ToBoolean(t["libraryHidden"]))continue;
items.Add(new{id=S(t,"id",""),name=S(t,"name",""),revision=Num(t,"revision",0),state=S(t,"state",""),updated=S(t,"updated",""),supportsBoxAssembly=TemplateEngine.SupportsBoxAssembly(t),supportsDrawerSleeve=TemplateEngine.SupportsDrawerSleeve(t),supportsCartonInsert=TemplateEngine.SupportsCartonInsert(t),isInnerInsert=TemplateEngine.IsInnerInsert(t),supports3DPreview=S(t,"state","")=="ready"&&Preview3DModel.SupportsTemplate(S(t,"id",""),Convert.ToInt32(t["revision"]))&&OfficialTemplateIdentity.Matches(t),cacheStamp=entry.Fingerprint.ToString()});
}catch(Exception ex){warnings.Add(Path.GetFileName(file)+"："+ex.Message);}}
return new{items=items,errors=warnings};}
/// <summary>
/// Installs shipped templates into the library when they are newer and not locally edited. Errors
/// are traced per file and never thrown.
/// </summary>
void SeedBundledTemplates(){var bdir=Path.Combine(Path.GetDirectoryName(typeof(CorelHost).Assembly.Location),"BundledTemplates");if(!Directory.Exists(bdir))return;Directory.CreateDirectory(TemplatesRoot);
using(new FileStream(Path.Combine(TemplatesRoot,"library.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))foreach(var sf in Directory.GetFiles(bdir,"*.json")){
try{
var st=ReadTemplateFile(sf).Template;
var sid=S(st,"id","");if(string.IsNullOrEmpty(sid))continue;
if(RetiredTemplateIds.Contains(sid))continue;
if(File.Exists(DeletedTemplatePath(sid)))continue;
string tf=TemplatePath(sid);
if(File.Exists(tf))
{
Dictionary<string,object> existing=null;try{existing=ReadTemplate(sid).Template;}catch{}
if(existing!=null)
{
// Skipped when the installed revision is the same or newer, or when the user edited it.
if(Num(existing,"revision",0)>=Num(st,"revision",0)||(existing.ContainsKey("localEdited")&&Convert.ToBoolean(existing["localEdited"]))){continue;}
string vdir=Path.Combine(TemplatesRoot,"Versions",sid);Directory.CreateDirectory(vdir);
string bf=Path.Combine(vdir,"r"+(int)Num(existing,"revision",0)+".json");
if(!File.Exists(bf))File.Copy(tf,bf);
}
else
{
string vdir=Path.Combine(TemplatesRoot,"Versions",sid);Directory.CreateDirectory(vdir);
// An unreadable existing file is kept under a random "recovered-" name before being overwritten.
string bf=Path.Combine(vdir,"recovered-"+Guid.NewGuid().ToString("N")+".json");
if(!File.Exists(bf))File.Copy(tf,bf);
}
}
// Copies first so the cached dictionary from ReadTemplateFile is not changed by setting the flag.
st=new Dictionary<string,object>(st);st["bundled"]=true;
string tmp=tf+"."+Guid.NewGuid().ToString("N")+".tmp";
try{
File.WriteAllText(tmp,Json.Serialize(st),new UTF8Encoding(false));
if(File.Exists(tf))File.Replace(tmp,tf,null);
else File.Move(tmp,tf);
}finally{InvalidateTemplateFile(tf);if(File.Exists(tmp))File.Delete(tmp);}
Trace("seeded: "+Path.GetFileName(sf)+" rev="+Num(st,"revision",0));
}catch(Exception ex){Trace("seed error "+Path.GetFileName(sf)+": "+ex.Message);}}}
/// <summary>
/// Appends timestamped lines to host.log under LocalApplicationData; any failure is ignored.
/// </summary>
static void Trace(string text){try{var dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Rensarel","ParametricDieline");Directory.CreateDirectory(dir);File.AppendAllText(Path.Combine(dir,"host.log"),DateTime.Now.ToString("s")+" "+text+Environment.NewLine);}catch{}}
public object DeleteTemplate(string id,int revision){
Directory.CreateDirectory(TemplatesRoot);
using(new FileStream(Path.Combine(TemplatesRoot,"library.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
// The revision must match what the caller saw, and archive-only (libraryHidden) templates cannot
// be deleted.
var item=LoadTemplate(id);Need(Num(item,"revision",0)==revision,"盒型已有新版本，请刷新盒型后再删除。");
Need(!item.ContainsKey("libraryHidden")||!Convert.ToBoolean(item["libraryHidden"]),"该盒型属于原图归档。");
var deleted=DeletedTemplatePath(id);Need(!File.Exists(deleted),"盒型已在回收站，请刷新列表。");Directory.CreateDirectory(Path.GetDirectoryName(deleted));
// The random token lets RestoreTemplate reject a stale recycle view. Move fails if a record
// already exists.
var record=new{id=id,name=S(item,"name",""),revision=revision,deletedAt=DateTime.UtcNow.ToString("o"),token=Guid.NewGuid().ToString("N")};var tmp=deleted+"."+Guid.NewGuid().ToString("N")+".tmp";
try{File.WriteAllText(tmp,Json.Serialize(record),new UTF8Encoding(false));File.Move(tmp,deleted);}finally{if(File.Exists(tmp))File.Delete(tmp);}
return record;}}
public Dictionary<string,object> RestoreTemplate(string id,string token){
Directory.CreateDirectory(TemplatesRoot);
using(new FileStream(Path.Combine(TemplatesRoot,"library.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
var deleted=DeletedTemplatePath(id);Need(File.Exists(deleted),"盒型已恢复，请刷新列表。");
// The record's token must equal the caller's token.
Need(S(Obj(Json.DeserializeObject(File.ReadAllText(deleted))),"token","")==token,"回收站记录已变化，请重新打开回收站。");
// Loads the template before deleting the record, so a broken file keeps its recycle entry.
var restored=LoadTemplate(id);File.Delete(deleted);return restored;}}
public object ListDeletedTemplates(){
var items=new List<object>();var warnings=new List<string>();var dir=Path.Combine(TemplatesRoot,"Deleted");
// A record is listed only if its id maps to the same file name.
if(Directory.Exists(dir))foreach(var file in Directory.GetFiles(dir,"*.json")){try{var data=Obj(Json.DeserializeObject(File.ReadAllText(file)));Need(Path.GetFileName(TemplatePath(S(data,"id","")))==Path.GetFileName(file),"回收站编号不匹配。");items.Add(data);}catch(Exception ex){warnings.Add(Path.GetFileName(file)+"："+ex.Message);}}
return new{items=items,errors=warnings};}
/// <summary>
/// Returns a deep copy so callers cannot alter the cache; the prefix is restored only when the
/// caller used it.
/// </summary>
public Dictionary<string,object> LoadTemplate(string id,int revision=0){var loaded=Obj(CopyTemplateValue(ReadTemplate(id,revision).Template));if(IsLocalTemplateId(id))loaded["id"]="local:"+LocalTemplateId(id);return loaded;}
public Dictionary<string,object> GetParametricThumbnail(string id,int revision=0)
{
    Need(!File.Exists(DeletedTemplatePath(id)),"盒型已移入回收站，请先恢复。");
    var entry=ReadTemplate(id,revision);
    // The thumbnail is built once per cache entry, that is, per file fingerprint, under the entry
    // lock; callers receive copies.
    lock(entry)
    {
        if(entry.Thumbnail==null)
        {
            var source=Obj(CopyTemplateValue(entry.Template));
            var preview=TemplateEngine.PreviewTemplate(source,new Dictionary<string,object>());
            if(!Convert.ToBoolean(preview["ok"]))throw new InvalidOperationException(string.Join("；",Arr(preview["diagnostics"]).Select(Obj).Select(diagnostic=>S(diagnostic,"message",""))));
            var geometry=Obj(preview["geometry"]);
            entry.Thumbnail=new Dictionary<string,object>
            {
                {"geometry",new Dictionary<string,object>{{"bounds",geometry["bounds"]},{"entities",geometry["entities"]}}},
                {"template",new Dictionary<string,object>{{"parameters",Arr(source["parameters"]).Select(Obj).Where(parameter=>S(parameter,"id","")=="structureMode").ToArray()},{"displayRotations",source.ContainsKey("displayRotations")?source["displayRotations"]:null}}}
            };
        }
        return Obj(CopyTemplateValue(entry.Thumbnail));
    }
}
/// <summary>
/// Cloud models are refused. referenced decides whether the returned id carries the prefix, and the
/// JSON round trip deep-copies the draft.
/// </summary>
public Dictionary<string,object> SaveTemplate(Dictionary<string,object> draft,bool ready){
Need(!IsCloudTemplate(draft),"官方盒型使用云端参数模型；自建盒型请从本地曲线建立。");
bool referenced=RulesClient.CloudRules||IsLocalTemplateId(S(draft,"id",""));
var t=Obj(Json.DeserializeObject(Json.Serialize(draft)));t["id"]=LocalTemplateId(S(t,"id",""));
TemplateEngine.ValidateTemplate(t);
object verification=null;if(ready){verification=TemplateEngine.VerifyTemplate(t);Need(Convert.ToBoolean(Obj(verification)["passed"]),"验证未通过，请查看具体对象和尺寸。");}
Directory.CreateDirectory(TemplatesRoot);
using(new FileStream(Path.Combine(TemplatesRoot,"library.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
{
string id=S(t,"id","");
if(id=="")id=Guid.NewGuid().ToString("N");
string file=TemplatePath(id);int oldRev=0;
Need(!File.Exists(DeletedTemplatePath(id)),"盒型已移入回收站，请先恢复或另存为新盒型。");
// Optimistic concurrency: the draft must carry the current revision, or 0 for a new file. For
// example, editing revision 5 saves revision 6.
if(File.Exists(file)){oldRev=(int)Num(LoadTemplate(id),"revision",0);Need(Num(t,"revision",0)==oldRev,"母版已有新版本，请先载入最新版本或另存。");}else Need(Num(t,"revision",0)==0,"母版已移动，请另存新母版。");
// localEdited makes CloudTemplateUnchanged report changed and stops seeding from overwriting the
// file.
t.Remove("libraryHidden");t["localEdited"]=true;
t["id"]=id;t["revision"]=oldRev+1;t["state"]=ready?"ready":"draft";
t["updated"]=DateTime.UtcNow.ToString("o");
if(verification!=null)t["verification"]=verification;else t.Remove("verification");
string dir=Path.Combine(TemplatesRoot,"Versions",id);Directory.CreateDirectory(dir);
if(File.Exists(file)&&!File.Exists(Path.Combine(dir,"r"+oldRev+".json")))File.Copy(file,Path.Combine(dir,"r"+oldRev+".json"));
string tmp=file+"."+Guid.NewGuid().ToString("N")+".tmp";
try{File.WriteAllText(tmp,Json.Serialize(t),new UTF8Encoding(false));if(File.Exists(file))File.Replace(tmp,file,null);else File.Move(tmp,file);}finally{InvalidateTemplateFile(file);if(File.Exists(tmp))File.Delete(tmp);}
string versionFile=Path.Combine(dir,"r"+(oldRev+1)+".json");
// The new revision is also copied into Versions, overwriting any file of the same name.
try{File.Copy(file,versionFile,true);}finally{InvalidateTemplateFile(versionFile);}
if(referenced)t["id"]="local:"+id;
return t;}}
}
}
