/*
 * Routes parametric template requests by method name and declares the nested types and static
 * tables the rest of CorelHost uses for generation, 3D preview plates and the template cache.
 * TemplateOperation first offers each call to the cloud rule handler, then tries a fixed chain of
 * branches that list, load, preview, verify, import or generate templates. Generation branches
 * re-read either the saved template or the one embedded in the selected shape. They check that it
 * has not changed since the caller read it, and only then hand it to TemplateEngine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Media;
using System.Web.Script.Serialization;
using System.Windows;
using Corel.Interop.VGCore;
using ParametricDieline;
namespace Rensarel.ParametricDieline
{
public sealed partial class CorelHost : IPreparedDocumentHost
{
    /// <summary>
    /// Names of the calls that generate or update shapes in the document; previews, lists and loads
    /// are not in it. Matching is ordinal, so the names are case-sensitive.
    /// </summary>
    static readonly HashSet<string> PreparedGenerationMethods = new HashSet<string>(StringComparer.Ordinal)
    {
        "generateParametricTemplate", "updateParametricTemplate",
        "generateParametricSnapshot", "updateParametricSnapshot",
        "generateLidBase", "generateBoxAssembly"
    };
    /// <summary>
    /// Holds the values a generation call carries: identifiers, a prior result as JSON and as a
    /// model, the request dictionaries, and flags matching the trial, update, upgrade and snapshot
    /// cases handled in TemplateOperation.
    /// </summary>
    sealed class PreparedGeneration
    {
        public string Method;
        public string Token;
        public string RequestId;
        public string AccountKey;
        public string PriorJson;
        public Dictionary<string,object> Model;
        public Dictionary<string,object> Input;
        public Dictionary<string,object> Options;
        public Dictionary<string,object> Assembly;
        public Dictionary<string,object> Prior;
        public Dictionary<string,object> OutputOptions;
        public bool Trial;
        public bool Update;
        public bool Upgrade;
        public bool Snapshot;
    }
    /// <summary>
    /// Arguments are positional and their layout differs per method. Each branch converts only the
    /// slots it reads, and only slots guarded by args.Length are optional, as with the revision of
    /// loadParametricTemplate, which defaults to 0. A name that no branch matches ends in
    /// InvalidOperationException.
    /// </summary>
    object TemplateOperation(string method, object[] args)
    {
        object cloudResult;
        // The cloud handler sees every call first; when it reports the call handled, its result is
        // returned and no local branch runs.
        if(TryCloudRuleOperation(method,args,out cloudResult)) return cloudResult;
        if(method=="deleteParametricTemplate") return DeleteTemplate(Convert.ToString(args[0]),Convert.ToInt32(args[1]));
        if(method=="listDeletedParametricTemplates") return ListDeletedTemplates();
        if(method=="restoreParametricTemplate") return RestoreTemplate(Convert.ToString(args[0]),Convert.ToString(args[1]));
        if(method=="newParametricTemplate") return TemplateEngine.NewTemplate();
        if(method=="listParametricTemplates") return ListTemplates();
        if(method=="loadParametricTemplate") return LoadTemplate(Convert.ToString(args[0]),args.Length>1?Convert.ToInt32(args[1]):0);
        if(method=="getParametricThumbnail") return GetParametricThumbnail(Convert.ToString(args[0]),args.Length>1?Convert.ToInt32(args[1]):0);
        if(method=="saveParametricTemplate") return SaveTemplate(Obj(args[0]),Convert.ToBoolean(args[1]));
        if(method=="previewParametricTemplate") return TemplateEngine.PreviewTemplate(Obj(args[0]),Obj(args[1]));
        if(method=="previewLidBase") return TemplateEngine.PreviewLidBase(Obj(args[0]),Obj(args[1]),Obj(args[2]));
        if(method=="previewBoxAssembly") {
            var request=Obj(args[0]);
            return TemplateEngine.PreviewBoxAssembly(Obj(request["lidTemplate"]),Obj(request["baseTemplate"]),Obj(request["outer"]),Obj(request["lidInput"]),Obj(request["baseInput"]),Obj(request["options"]));
        }
        if(method=="generateBoxAssembly") {
            var request=Obj(args[0]);
            Dictionary<string,object> lastLid=null,lastBase=null;
            // With args[2] true, the previous templates come from the selected shape, whose
            // instance key must still equal args[3]. A shape holding a single template rather than
            // a boxAssembly pair supplies that template for both lid and base.
            if(Convert.ToBoolean(args[2])) {
                var selected=SelectedTemplate(Doc(false),Convert.ToString(args[3]));
                var old=Read(selected); Need(InstanceKey(selected,old)==Convert.ToString(args[3]),"选中刀版已变化，请重新读取。");
                var previous=Obj(old["geometry"]);
                if(previous.ContainsKey("boxAssembly")) { var pair=Obj(previous["boxAssembly"]); lastLid=Obj(pair["lidTemplate"]); lastBase=Obj(pair["baseTemplate"]); }
                else lastLid=lastBase=Obj(previous["template"]);
            }
            // args[1] goes to AssemblyTemplate for each side, together with the previous template,
            // which stays null when no shape was read.
            var chain=Convert.ToBoolean(args[1]);
            var lidTemplate=AssemblyTemplate(Obj(request["lidTemplate"]),lastLid,chain);
            var baseTemplate=AssemblyTemplate(Obj(request["baseTemplate"]),lastBase,chain);
            return GenerateLidBasePair(WithDielineOutput(TemplateEngine.GenerateBoxAssembly(lidTemplate,baseTemplate,Obj(request["outer"]),Obj(request["lidInput"]),Obj(request["baseInput"]),Obj(request["options"])),DielineOutputOptions(args)));
        }
        if(method=="generateLidBase") {
            Dictionary<string,object> model;
            // Both sources must agree with the caller's template id in args[0] and revision in
            // args[1]. The selected shape's embedded template is checked on id and revision. The
            // disk copy must not be in the recycle bin and must match on revision; for example, a
            // caller holding revision 3 is rejected once disk has revision 4.
            if(args.Length>5 && Convert.ToBoolean(args[5])) {
                var selected=SelectedTemplate(Doc(false),Convert.ToString(args[6])); var old=Read(selected); Need(InstanceKey(selected,old)==Convert.ToString(args[6]),"选中刀版已变化，请重新读取。");
                model=Obj(Obj(old["geometry"])["template"]);
                Need(S(model,"id","")==Convert.ToString(args[0]) && Num(model,"revision",0)==N(args[1]),"请重新读取当前盒型。");
            } else {
                Need(!File.Exists(DeletedTemplatePath(Convert.ToString(args[0]))),"盒型已移入回收站，请先恢复。");
                model=LoadTemplate(Convert.ToString(args[0]),0); Need(Num(model,"revision",0)==N(args[1]),"母版已有新版本，请重新载入。");
            }
            // The template must be in the ready state, and its material status must be sampled
            // unless args[4] confirms a trial run.
            Need(S(model,"state","")=="ready","请先验证并保存为可生成母版。"); Need(S(Obj(model["material"]),"status","")=="sampled" || Convert.ToBoolean(args[4]),"请确认生成试算刀版，并按实际材料打样。");
            return GenerateLidBasePair(WithDielineOutput(TemplateEngine.GenerateLidBase(model,Obj(args[2]),Obj(args[3])),DielineOutputOptions(args)));
        }
        if(method=="verifyParametricTemplate") return TemplateEngine.VerifyTemplate(Obj(args[0]));
        if(method=="importParametricDetail") return ImportTemplateDetail();
        if(method=="fetchRemoteTemplateLibrary") return FetchRemoteLibrary(Convert.ToString(args[0]));
        if(method=="importRemoteTemplate") return ImportRemoteTemplate(Convert.ToString(args[0]),Convert.ToString(args[1]));
        if(method=="parametricTemplateVersions") {
            // The current template is loaded before the version folder is listed, and that result
            // is not used. A template with no Versions folder yields an empty array rather than an
            // error.
            var id=LocalTemplateId(Convert.ToString(args[0])); LoadTemplate(id,0); var root=Path.Combine(TemplatesRoot,"Versions",id);
            if(!Directory.Exists(root)) return new object[0];
            // Each r*.json file is parsed in full and reduced to its revision, state and updated
            // values, newest revision first.
            return Directory.GetFiles(root,"r*.json").Select(f=>Obj(Json.DeserializeObject(File.ReadAllText(f)))).OrderByDescending(t=>Num(t,"revision",0)).Select(t=>new{revision=Num(t,"revision",0),state=S(t,"state",""),updated=S(t,"updated","")}).ToArray();
        }
        // updateParametricSnapshot sets both flags, so it uses the snapshot argument layout and
        // also runs the update checks below.
        bool isSnapshot=method=="generateParametricSnapshot" || method=="updateParametricSnapshot",isUpdate=method=="updateParametricTemplate" || method=="updateParametricSnapshot";
        if(isSnapshot || method=="generateParametricTemplate" || isUpdate) {
            Dictionary<string,object> loaded,edited; string expectedKey; bool trial; bool upgrade=false;
            // Snapshot calls take the template embedded in the selected parametric shape, with
            // args edited values, trial and key. The other calls load it from disk, with args id,
            // revision, edited values, trial, an optional key and an optional upgrade flag.
            if(isSnapshot) {
                var selected=SelectedTemplate(Doc(false),Convert.ToString(args[2])); var old=Read(selected); expectedKey=Convert.ToString(args[2]);
                Need(InstanceKey(selected,old)==expectedKey,"选中刀版已变化，请重新读取。");
                var oldGeom=Obj(old["geometry"]); Need(S(oldGeom,"type","")=="parametricTemplate","请读取参数化母版刀版。");
                loaded=Obj(oldGeom["template"]); edited=Obj(args[0]); trial=Convert.ToBoolean(args[1]);
            } else {
                var id=Convert.ToString(args[0]); Need(!File.Exists(DeletedTemplatePath(id)),"盒型已移入回收站，请恢复后生成，或读取已有刀版继续使用。");
                loaded=LoadTemplate(id,0); Need(Num(loaded,"revision",0)==N(args[1]),"母版已有新版本，请重新载入。"); edited=Obj(args[2]); trial=Convert.ToBoolean(args[3]);
                expectedKey=args.Length>4?Convert.ToString(args[4]):"";
                upgrade=args.Length>5 && Convert.ToBoolean(args[5]);
            }
            Need(S(loaded,"state","")=="ready","请先验证并保存为可生成母版。");
            Need(S(Obj(loaded["material"]),"status","")=="sampled" || trial,"请确认生成试算刀版，并按实际材料打样。");
            // An update targets the selected shape, so the key must be non-empty and current, and
            // the shape must come from the same template id. A revision difference is allowed only
            // when upgrade is set, and snapshot calls never set it.
            if(isUpdate) {
                var selected=SelectedTemplate(Doc(false),expectedKey); var old=Read(selected);
                Need(expectedKey!="" && InstanceKey(selected,old)==expectedKey,"请重新读取要更新的刀版。");
                var oldGeom=Obj(old["geometry"]);
                Need(S(oldGeom,"type","")=="parametricTemplate" && S(Obj(oldGeom["template"]),"id","")==S(loaded,"id",""),"更新需要同一母版，其他母版请生成副本。");
                Need(Num(Obj(oldGeom["template"]),"revision",0)==Num(loaded,"revision",0) || upgrade,"请确认将刀版升级到当前母版版本。");
            }
            return Generate(WithDielineOutput(TemplateEngine.GenerateTemplate(loaded,edited),DielineOutputOptions(args)),isUpdate);
        }
        throw new InvalidOperationException("未知参数化母版操作。");
    }

    /// <summary>
    /// Pairs a preview's version and geometry strings with the root shape and 3D placement they
    /// belong to.
    /// </summary>
    sealed class PreviewRegistration
    {
        internal string Version, Geometry;
        internal Corel.Interop.VGCore.Shape Root;
        internal Preview3DPlacement Placement;
    }

    /// <summary>
    /// Pages starts empty and maps string keys to document pages for one plate capture.
    /// </summary>
    sealed class PreviewPlateContext
    {
        public Document Document;
        public string SnapshotId, InstanceToken, GeometryHash, DocumentSessionId;
        public Preview3DPlacement Placement;
        public Corel.Interop.VGCore.Shape Root;
        public Dictionary<string,object> WindowSource;
        public Dictionary<string, Corel.Interop.VGCore.Page> Pages = new Dictionary<string, Corel.Interop.VGCore.Page>();
    }

    /// <summary>
    /// Plates starts empty; the two page counters start at zero.
    /// </summary>
    sealed class PreviewPlateResult
    {
        public string Artwork;
        public object ArtworkCmyk;
        public int CapturedPages,ReusedPages;
        public Dictionary<string,object> Plates = new Dictionary<string,object>();
    }

    sealed class ArtworkState
    {
        public List<Corel.Interop.VGCore.Shape> Shapes = new List<Corel.Interop.VGCore.Shape>();
        public Dictionary<string, Corel.Interop.VGCore.Fill> Fills = new Dictionary<string, Corel.Interop.VGCore.Fill>();
    }
    /// <summary>
    /// Seven fixed region roles, in this order.
    /// </summary>
    static readonly string[] RegionRoles={"front","back","side","glue","top","bottom","flap"};
    /// <summary>
    /// Lookups ignore case, so an id differing only in letter case is retired as well.
    /// </summary>
    static readonly HashSet<string> RetiredTemplateIds=new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        // These are the historical pre-release fixtures. Templates now get
        // new random ids, so retiring these explicit ids prevents legacy
        // demo fixtures from reappearing without touching real user templates.
        "f23b7ed223cc5b34a0fe879c81d598c8",
        "6a46c6f9f13d510ea24d9f423d81102c",
        "7ecf551ebb58584f8d4ae0779702ce92"
    };
    // 模板列表与缩略图的会话内缓存，以文件的大小与时间指纹校验。
    static readonly object TemplateCacheGate=new object();
    /// <summary>
    /// Keys compare ignoring case, so keys differing only in case share one entry.
    /// </summary>
    static readonly Dictionary<string,TemplateCacheEntry> TemplateCache=new Dictionary<string,TemplateCacheEntry>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Two fingerprints are equal only when length, last write ticks and creation ticks all match.
    /// A rewrite that keeps the same size but changes the write time therefore still counts as
    /// different.
    /// </summary>
    readonly struct TemplateFingerprint:IEquatable<TemplateFingerprint>
    {
        readonly long length;
        readonly long written;
        readonly long created;
        public TemplateFingerprint(FileInfo file)
        {
            length=file.Length;
            written=file.LastWriteTimeUtc.Ticks;
            created=file.CreationTimeUtc.Ticks;
        }
        public bool Equals(TemplateFingerprint other)
        {
            return length==other.length && written==other.written && created==other.created;
        }
        /// <summary>
        /// Joins the three numbers with colons in invariant culture; for example, length 2048,
        /// write ticks 10 and creation ticks 7 give 2048:10:7.
        /// </summary>
        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture,"{0}:{1}:{2}",length,written,created);
        }
    }
    /// <summary>
    /// Fingerprint and Template are fixed at construction. The access counter, thumbnail,
    /// validation flag and cloud-match fields can change after the entry is created.
    /// </summary>
    sealed class TemplateCacheEntry
    {
        public readonly TemplateFingerprint Fingerprint;
        public readonly Dictionary<string,object> Template;
        public long Access;
        public Dictionary<string,object> Thumbnail;
        public bool Validated;
        public bool CloudMatch;
        public string CloudMatchStamp;
        public TemplateCacheEntry(TemplateFingerprint fingerprint,Dictionary<string,object> template)
        {
            Fingerprint=fingerprint;
            Template=template;
        }
    }
}
}
