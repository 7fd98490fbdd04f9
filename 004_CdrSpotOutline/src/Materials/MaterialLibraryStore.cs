/*
 * Keeps a shared library of CDR materials under a root directory as an append-only log: numbered
 * transaction files, periodic checkpoint files, and HEAD.json naming the latest sequence and
 * checkpoint. Refresh replays checkpoint plus newer transactions into an immutable Snapshot, which
 * is swapped in whole through Volatile reads and writes. Every writer takes syncGate, then the
 * cross-process write.lock file, then Refresh, then Commit, which writes the transaction, advances
 * HEAD and applies it locally. Query filters, sorts and pages the current snapshot, using
 * per-snapshot Summary counts. A local cache holds index.json, verified original copies and
 * preview images.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
namespace CdrSpotOutline.Materials
{
    public sealed class MaterialLibraryStore
    {
        /// <summary>
        /// Derived counts for one snapshot, built once on first use through Snapshot.Summary;
        /// favorites differ per caller, so counts depending on them are kept apart in
        /// FavoriteCounts.
        /// </summary>
        sealed class Summary
        {
            public readonly List<MaterialAsset> All;
            /// <summary>
            /// Ids of non-deleted assets that share a non-empty hash with at least one other
            /// non-deleted asset.
            /// </summary>
            public readonly HashSet<string> Duplicates;
            /// <summary>
            /// Counts holds fixed keys such as "all", "pending" and "trash" plus prefixed keys like
            /// "category:" + id; DuplicateCounts maps each duplicated hash to its group size.
            /// </summary>
            public readonly Dictionary<string,int> Counts, DuplicateCounts;
            public readonly List<string> Customers;
            /// <summary>
            /// Cache for FavoriteCounts: the favorites set last computed for and the result it
            /// produced, both guarded by favoriteGate.
            /// </summary>
            HashSet<string> lastFavorites;
            Dictionary<string,int> favoriteCounts;
            readonly object favoriteGate=new object();
            /// <summary>
            /// Recomputes only when the favorites set differs from the previous call. For example,
            /// two queries with favorites {a,b} compute once and reuse. Only smart sets whose
            /// filters switch favorite on are counted here; the rest are in Counts.
            /// </summary>
            public Dictionary<string,int> FavoriteCounts(Snapshot state,ISet<string> favorites)
            {
                lock(favoriteGate)
                {
                    if(lastFavorites==null||!lastFavorites.SetEquals(favorites))
                    {
                        // Favorite ids missing from the snapshot or pointing at deleted assets are
                        // not counted.
                        favoriteCounts=new Dictionary<string,int>{["favorite"]=favorites.Count(id=>state.Assets.TryGetValue(id,out var asset)&&!asset.deleted)};
                        foreach(var smart in state.Metadata.smart.Where(s=>UsesFavorites(s.filters)))
                            favoriteCounts["smart:"+smart.id]=Filter(state,smart.filters,favorites,Duplicates).Count();
                        // Stores its own copy of the set, so later edits to the caller's set are
                        // caught by SetEquals.
                        lastFavorites=new HashSet<string>(favorites);
                    }
                    // Hands back a new dictionary each call, so callers never hold the cached one.
                    return new Dictionary<string,int>(favoriteCounts);
                }
            }

            public Summary(Snapshot state)
            {
                // Deleted assets are left out here; the trash count below is total assets minus
                // this list.
                All=state.Assets.Values.Where(a=>!a.deleted).ToList();
                // Assets with an empty hash never group. Three live assets with hash h give
                // DuplicateCounts[h]=3 and put all three ids in Duplicates.
                var duplicateGroups=All.Where(a=>a.hash!="").GroupBy(a=>a.hash).Where(g=>g.Count()>1).ToList();
                Duplicates=new HashSet<string>(duplicateGroups.SelectMany(g=>g.Select(a=>a.id)));
                DuplicateCounts=duplicateGroups.ToDictionary(g=>g.Key,g=>g.Count());
                // "unassigned" counts assets with no createdBy, which is how scanned files enter
                // the library.
                Counts=new Dictionary<string,int>{["all"]=All.Count,["pending"]=All.Count(a=>a.status=="待整理"),["untagged"]=All.Count(a=>a.tags.Count==0),["duplicates"]=Duplicates.Count,["trash"]=state.Assets.Count-All.Count,["unassigned"]=All.Count(a=>a.createdBy==null)};
                foreach(var c in state.Metadata.categories)
                {
                    // A category's count includes assets filed in any of its descendant
                    // categories.
                    var ids=Descendants(state.Metadata,c.id);
                    Counts["category:"+c.id]=All.Count(a=>ids.Contains(a.category));
                }
                foreach(var collection in state.Metadata.collections)
                {
                    var ids=new HashSet<string>(collection.assets);
                    Counts["collection:"+collection.id]=All.Count(a=>ids.Contains(a.id));
                }
                foreach(var tag in state.Metadata.tags) Counts["tag:"+tag]=All.Count(a=>a.tags.Contains(tag));
                // Smart sets that don't use favorites are counted with an empty favorites set;
                // favorite-based ones are left to FavoriteCounts.
                foreach(var smart in state.Metadata.smart.Where(s=>!UsesFavorites(s.filters))) Counts["smart:"+smart.id]=Filter(state,smart.filters,new HashSet<string>(),Duplicates).Count();
                // Distinct non-blank customer names, sorted by the default string ordering.
                Customers=All.Select(a=>a.customer).Where(c=>!string.IsNullOrWhiteSpace(c)).Distinct().OrderBy(c=>c).ToList();
            }
        }

        /// <summary>
        /// Root always ends with exactly one directory separator; Cache is the full local cache
        /// path.
        /// </summary>
        public readonly string Root,Cache;
        /// <summary>
        /// Hidden metadata folder under Root that holds HEAD, checkpoints, transactions, files and
        /// the write lock.
        /// </summary>
        readonly string directory;
        /// <summary>
        /// syncGate serializes in-process refresh and write work; cacheGate guards the saved-cache
        /// markers.
        /// </summary>
        readonly object syncGate=new object(),cacheGate=new object();
        /// <summary>
        /// What index.json last held; revision -1 makes the first SaveCache always write.
        /// </summary>
        string savedCacheLibrary="";long savedCacheRevision=-1;
        /// <summary>
        /// Immutable bundle of metadata, revision and assets. A reader takes one reference and sees
        /// all three consistent even while a writer publishes a newer snapshot.
        /// </summary>
        sealed class Snapshot
        {
            public readonly MaterialMetadata Metadata;
            public readonly long Revision;
            public readonly Dictionary<string,MaterialAsset> Assets;
            public readonly Lazy<Summary> Summary;

            public Snapshot(MaterialMetadata metadata,long revision,Dictionary<string,MaterialAsset> items)
            {
                Metadata=metadata;
                Revision=revision;
                Assets=items;
                // Lazy with the default thread-safe mode, so Summary is built at most once per
                // snapshot and only when Query needs it.
                this.Summary=new Lazy<Summary>(()=>new Summary(this));
            }
        }

        /// <summary>
        /// Starts empty with null Metadata; Metadata stays null until Initialize, Refresh or
        /// LoadCache publishes a snapshot.
        /// </summary>
        Snapshot snapshot=new Snapshot(null,0,new Dictionary<string,MaterialAsset>());
        public MaterialMetadata Metadata=>Volatile.Read(ref snapshot).Metadata;
        public long Revision=>Volatile.Read(ref snapshot).Revision;
        /// <summary>
        /// Exposes the dictionary of whichever snapshot is current at the moment of reading.
        /// </summary>
        public IReadOnlyDictionary<string,MaterialAsset> Assets=>assets;

        /// <summary>
        /// Refresh, Apply and LoadCache publish new dictionaries rather than editing a published
        /// one.
        /// </summary>
        Dictionary<string,MaterialAsset> assets=>Volatile.Read(ref snapshot).Assets;

        /// <summary>
        /// HEAD as last read by Refresh or written by Commit; Commit refuses to run unless it
        /// matches the snapshot.
        /// </summary>
        MaterialHead refreshedHead;

        /// <summary>
        /// Rejects relative paths and device or extended prefixes. "D:\Lib" and "D:\Lib\" both
        /// become "D:\Lib\".
        /// </summary>
        public MaterialLibraryStore(string root,string cache)
        {
            if(string.IsNullOrWhiteSpace(root)||!Path.IsPathRooted(root)||root.StartsWith(@"\\?\",StringComparison.Ordinal)||root.StartsWith(@"\\.\",StringComparison.Ordinal))throw new ArgumentException("请输入完整的 NAS 共享路径或磁盘路径。");
            Root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
            Cache=Path.GetFullPath(cache);
            directory=Path.Combine(Root,".cdr-material-library");
        }
        /// <summary>
        /// A library counts as present only when HEAD.json exists.
        /// </summary>
        public bool Exists=>File.Exists(Path.Combine(directory,"HEAD.json"));
        /// <summary>
        /// Builds the layout only if HEAD is missing, holding both locks so two machines can't both
        /// create it. Checkpoint-0 is written before HEAD so HEAD never names a missing checkpoint.
        /// Then it loads the state.
        /// </summary>
        public void Initialize()
        {
            if(!Directory.Exists(Root))throw new DirectoryNotFoundException("共享目录不可用，请检查地址与 Windows 访问权限。");
            Directory.CreateDirectory(directory);
            lock(syncGate)using(AcquireLock())
            {
                if(!Exists)
                {
                    var meta=new MaterialMetadata();
                    Directory.CreateDirectory(Path.Combine(directory,"transactions"));
                    Directory.CreateDirectory(Path.Combine(directory,"files"));
                    MaterialJson.AtomicWrite(Path.Combine(directory,"checkpoint-0.json"),new MaterialTransaction{metadata=meta,sequence=0});
                    MaterialJson.AtomicWrite(Path.Combine(directory,"HEAD.json"),new MaterialHead{libraryId=meta.libraryId});
                }
                Refresh();
            }
        }
        /// <summary>
        /// Opening write.lock with FileShare.None acts as a lock across machines on the share. It
        /// retries every 80 ms for up to 8 seconds, then throws. Disposing the returned stream
        /// releases it.
        /// </summary>
        IDisposable AcquireLock()
        {
            var deadline=DateTime.UtcNow.AddSeconds(8);FileStream stream;
            while(true)try{stream=new FileStream(Path.Combine(directory,"write.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);break;}
            catch(IOException){if(DateTime.UtcNow>=deadline)throw new IOException("其他成员正在提交资料，请稍后重试。");Thread.Sleep(80);}
            return stream;
        }
        /// <summary>
        /// Probes write access by creating and deleting a uniquely named file. Permission denial
        /// yields false; other I/O errors propagate to the caller.
        /// </summary>
        public bool CanWrite()
        {
            var test=Path.Combine(directory,".access-"+Guid.NewGuid().ToString("N"));
            try{using(new FileStream(test,FileMode.CreateNew,FileAccess.Write,FileShare.None)){}File.Delete(test);return true;}
            catch(UnauthorizedAccessException){return false;}catch(IOException){throw;}
        }
        /// <summary>
        /// Checks that HEAD has schema 2 and 0 ≤ checkpoint ≤ sequence. If the snapshot is the same
        /// library and its revision lies in that range, only newer transactions are replayed.
        /// Revision 300 with checkpoint 256 and sequence 305 applies 301–305. Revision 100 reloads
        /// checkpoint-256 and then applies 257–305.
        /// </summary>
        public void Refresh()
        {
            lock(syncGate)
            {
                var started=Volatile.Read(ref snapshot);
                var head=MaterialJson.Decode<MaterialHead>(File.ReadAllText(Path.Combine(directory,"HEAD.json")));
                if(head.schema!=2||string.IsNullOrEmpty(head.libraryId)||head.sequence<0||head.checkpoint<0||head.checkpoint>head.sequence)throw new InvalidDataException("素材库格式需要兼容版本的插件。");
                var meta=started.Metadata;var revision=started.Revision;Dictionary<string,MaterialAsset> items=null;
                if(meta==null||meta.libraryId!=head.libraryId||revision<head.checkpoint||revision>head.sequence)
                {
                    var checkpoint=MaterialJson.Decode<MaterialTransaction>(File.ReadAllText(Path.Combine(directory,"checkpoint-"+head.checkpoint+".json")));
                    if(checkpoint.sequence!=head.checkpoint||checkpoint.metadata==null||checkpoint.metadata.schema!=2||checkpoint.metadata.libraryId!=head.libraryId)throw new InvalidDataException("素材库快照与提交记录不一致，请检查共享目录。");
                    items=checkpoint.assets.ToDictionary(a=>a.id);meta=checkpoint.metadata;revision=checkpoint.sequence;
                }
                for(var next=revision+1;next<=head.sequence;next++)
                {
                var tx=MaterialJson.Decode<MaterialTransaction>(File.ReadAllText(TransactionPath(next)));
                if(tx.sequence!=next||tx.metadata==null||tx.metadata.schema!=2||tx.metadata.libraryId!=head.libraryId)throw new InvalidDataException("素材库变更记录不完整，请检查共享目录。");
                // The copy is made only when at least one transaction applies. With nothing new,
                // items stays null and the current snapshot and its Summary are kept.
                if(items==null)items=new Dictionary<string,MaterialAsset>(started.Assets);
                // Each transaction carries full copies of the changed assets, replaced by id.
                // Assets are never removed; deletion is a flag.
                foreach(var asset in tx.assets)items[asset.id]=asset;
                // Metadata is stored whole in every transaction, so the last one applied wins.
                meta=tx.metadata;
                revision=tx.sequence;
                }
                if(items!=null)Volatile.Write(ref snapshot,new Snapshot(meta,revision,items));
                // Updated even when nothing changed, so a following Commit sees the HEAD just
                // read.
                refreshedHead=head;
            }
        }
        /// <summary>
        /// Sequence 42 becomes "000000000042.json"; zero padding keeps file names in sequence
        /// order.
        /// </summary>
        string TransactionPath(long sequence)=>Path.Combine(directory,"transactions",sequence.ToString("D12")+".json");
        /// <summary>
        /// Publishes a copied dictionary with the transaction's assets; a null transaction metadata
        /// keeps the current metadata.
        /// </summary>
        void Apply(MaterialTransaction tx)
        {
            var current=Volatile.Read(ref snapshot);
            var items=new Dictionary<string,MaterialAsset>(current.Assets);foreach(var asset in tx.assets)items[asset.id]=asset;
            Volatile.Write(ref snapshot,new Snapshot(tx.metadata??current.Metadata,tx.sequence,items));
        }
        /// <summary>
        /// Writes the whole snapshot to index.json, and skips writing when that library and
        /// revision were already saved. It uses cacheGate, not syncGate.
        /// </summary>
        public void SaveCache()
        {
            lock(cacheGate)
            {
                var state=Volatile.Read(ref snapshot);
                if(state.Metadata==null||(savedCacheLibrary==state.Metadata.libraryId&&savedCacheRevision==state.Revision))return;
                MaterialJson.AtomicWrite(Path.Combine(Cache,"index.json"),new MaterialTransaction{sequence=state.Revision,metadata=state.Metadata,assets=state.Assets.Values.ToList()});
                savedCacheLibrary=state.Metadata.libraryId;
                savedCacheRevision=state.Revision;
            }
        }
        /// <summary>
        /// Checks the cached index's shape so later code can assume non-null lists. On success it
        /// publishes that snapshot and marks it as saved. It does not set refreshedHead, so writers
        /// still depend on their own Refresh.
        /// </summary>
        public bool LoadCache()
        {
            lock(syncGate)
            {
                var path=Path.Combine(Cache,"index.json");
                if(!File.Exists(path))return false;
                var cached=MaterialJson.Decode<MaterialTransaction>(File.ReadAllText(path));
                if(cached==null||cached.metadata==null||cached.metadata.schema!=2||string.IsNullOrEmpty(cached.metadata.libraryId)||cached.sequence<0||cached.assets==null)return false;
                if(cached.metadata.members==null||cached.metadata.categories==null||cached.metadata.tags==null||cached.metadata.collections==null||cached.metadata.smart==null||cached.assets.Any(a=>a==null||string.IsNullOrEmpty(a.id)||a.versions==null||a.activities==null||a.tags==null))return false;
                // ToDictionary throws ArgumentException if the cached file repeats an asset id.
                var loaded=new Snapshot(cached.metadata,cached.sequence,cached.assets.ToDictionary(a=>a.id));
                lock(cacheGate){Volatile.Write(ref this.snapshot,loaded);savedCacheLibrary=cached.metadata.libraryId;savedCacheRevision=cached.sequence;}
                return true;
            }
        }
        /// <summary>
        /// Callers hold both locks and have just refreshed; the check ties this commit to the HEAD
        /// that was read. The transaction file is written before HEAD, so HEAD never names a
        /// missing sequence.
        /// </summary>
        void Commit(MaterialMetadata metadata,IEnumerable<MaterialAsset> changed)
        {
            if(refreshedHead==null||refreshedHead.libraryId!=Metadata.libraryId||refreshedHead.sequence!=Revision)throw new InvalidOperationException("提交前需要读取一致的共享索引。");
            var tx=new MaterialTransaction{sequence=Revision+1,metadata=metadata,assets=changed.ToList()};
            MaterialJson.AtomicWrite(TransactionPath(tx.sequence),tx);
            // next becomes refreshedHead after the HEAD write, so the checkpoint update below is
            // seen through refreshedHead too.
            var next=MaterialJson.Clone(refreshedHead);next.sequence=tx.sequence;
            MaterialJson.AtomicWrite(Path.Combine(directory,"HEAD.json"),next);refreshedHead=next;
            Apply(tx);
            // For example, a commit reaching revision 512 writes checkpoint-512.json and moves
            // HEAD's checkpoint there. Failures are ignored because the transaction log still
            // holds every change.
            if(Revision%256==0)try
            {
                MaterialJson.AtomicWrite(Path.Combine(directory,"checkpoint-"+Revision+".json"),new MaterialTransaction{sequence=Revision,metadata=Metadata,assets=assets.Values.ToList()});
                next.checkpoint=Revision;MaterialJson.AtomicWrite(Path.Combine(directory,"HEAD.json"),next);
            }catch(IOException){}catch(UnauthorizedAccessException){}
        }
        /// <summary>
        /// Names are trimmed to 24 characters. The same id with the same name returns without
        /// committing, and a case-insensitive name clash with another member is rejected. An
        /// unknown id adds a member with a newly generated id, not the id passed in.
        /// </summary>
        public Person SaveMember(string id,string name)
        {
            name=MaterialJson.Name(name,24);
            lock(syncGate)using(AcquireLock())
            {
                Refresh();var meta=MaterialJson.Clone(Metadata);
                var existing=meta.members.FirstOrDefault(p=>p.id==id);if(existing!=null&&existing.name==name)return MaterialJson.Clone(existing);
                if(meta.members.Any(p=>p.id!=id&&string.Equals(p.name,name,StringComparison.OrdinalIgnoreCase)))throw new ArgumentException("已有同名成员，请选择已有身份或补充区分名称。");
                if(existing==null){existing=new Person{id=Guid.NewGuid().ToString("N")};meta.members.Add(existing);}existing.name=name;
                Commit(meta,Array.Empty<MaterialAsset>());return MaterialJson.Clone(existing);
            }
        }
        /// <summary>
        /// Looks the member up in current metadata and returns a clone, so later edits don't touch
        /// the snapshot.
        /// </summary>
        Person Actor(string id){var a=Metadata.members.FirstOrDefault(m=>m.id==id);if(a==null)throw new InvalidOperationException("请先设置当前成员身份。");return MaterialJson.Clone(a);}
        /// <summary>
        /// Bumps the asset revision and prepends the activity, so the newest activity comes first.
        /// Mutate relies on the revision bump to decide which assets to commit.
        /// </summary>
        static void Record(MaterialAsset a,Person actor,string text)
        {a.updated=MaterialJson.Stamp();a.updatedBy=MaterialJson.Clone(actor);a.revision++;a.activities.Insert(0,new MaterialActivity{text=text,by=MaterialJson.Clone(actor),date=a.updated});}
        /// <summary>
        /// Repeats until the set stops growing and includes the id itself. A→B→C gives {A}, then
        /// {A,B}, then {A,B,C}, then stops.
        /// </summary>
        static HashSet<string> Descendants(MaterialMetadata meta,string id)
        {
            var ids=new HashSet<string>{id};int count=-1;
            while(count!=ids.Count){count=ids.Count;foreach(var c in meta.categories)if(ids.Contains(c.parent))ids.Add(c.id);}
            return ids;
        }
        /// <summary>
        /// Uses an optimistic check: after Refresh, expectedRevision must equal Revision. It
        /// applies 1–300 commands in order to clones and commits them as one transaction. If any
        /// command throws, nothing is written.
        /// </summary>
        public void Mutate(long expectedRevision,string memberId,MaterialCommand[] commands)
        {
            if(commands==null||commands.Length==0||commands.Length>300)throw new ArgumentException("操作内容无效。");
            lock(syncGate)using(AcquireLock())
            {
                Refresh();if(expectedRevision!=Revision)throw new MaterialConflictException("共享资料已更新，最新内容已载入。当前填写内容已保留，请核对后再次保存。");
                var actor=Actor(memberId);
                var meta=MaterialJson.Clone(Metadata);var changed=new Dictionary<string,MaterialAsset>();
                // Checks existence against the snapshot and clones each asset once, so later
                // commands in the batch see earlier edits.
                MaterialAsset asset(string id){if(!assets.TryGetValue(id,out var a))throw new ArgumentException("素材已变化，请刷新后重试。");if(!changed.ContainsKey(id))changed[id]=MaterialJson.Clone(a);return changed[id];}
                foreach(var command in commands)
                {
                    var a=command.args;var name=command.name;string text(int i)=>MaterialJson.Text(a[i]);
                    // Id lists are deduplicated before use.
                    string[] ids(int i)=>MaterialJson.Strings(a[i]).Distinct().ToArray();
                    if(name=="updateAssets")
                    {
                        // The category is checked against the working metadata before any asset
                        // changes; unknown patch keys fail in the switch.
                        var patch=MaterialJson.Obj(a[1]);if(patch.ContainsKey("category")&&!meta.categories.Any(c=>c.id==MaterialJson.Get(patch,"category")))throw new ArgumentException("请选择已有分类。");
                        foreach(var id in ids(0))
                        {
                            // The editable fields are captured before patching, so an activity is
                            // recorded only on a real change.
                            var r=asset(id);var old=EditableFields(r);
                            foreach(var item in patch)
                            {
                                var value=MaterialJson.Text(item.Value);
                                switch(item.Key)
                                {
                                    case "name":r.name=MaterialJson.Name(value,80);break;
                                    case "category":r.category=value;break;
                                    case "customer":if(value.Length>80)throw new ArgumentException("客户名称过长。");r.customer=value;break;
                                    case "status":if(!new[]{"可用","待整理","已归档"}.Contains(value))throw new ArgumentException("素材状态无效。");r.status=value;break;
                                    case "note":if(value.Length>2000)throw new ArgumentException("备注最多 2000 个字符。");r.note=value;break;
                                    // "tags" replaces the list; "addTags" appends. Both trim to 80
                                    // characters and drop duplicates.
                                    case "tags":r.tags=MaterialJson.Strings(item.Value).Select(v=>MaterialJson.Name(v,80)).Distinct().ToList();break;
                                    case "addTags":r.tags=r.tags.Concat(MaterialJson.Strings(item.Value).Select(v=>MaterialJson.Name(v,80))).Distinct().ToList();break;
                                    default:throw new ArgumentException("素材字段无效。");
                                }
                            }
                            // Every tag an asset ends up with is also added to the library tag
                            // list.
                            meta.tags=meta.tags.Concat(r.tags).Distinct().ToList();
                            if(old!=EditableFields(r))Record(r,actor,"更新素材资料");
                        }
                    }
                    else if(name=="setDeleted")foreach(var id in ids(0)){var r=asset(id);var deleted=Convert.ToBoolean(a[1]);if(r.deleted!=deleted){r.deleted=deleted;Record(r,actor,r.deleted?"移入回收站":"从回收站恢复");}}
                    else if(name=="batchRename")
                    {int number=Convert.ToInt32(a[2]);if(number<1||number>99999)throw new ArgumentException("起始序号须为 1–99999。");foreach(var id in ids(0)){var r=asset(id);var n=MaterialJson.Name(text(1)+"-"+number++.ToString("D3"),80);if(r.name!=n){r.name=n;Record(r,actor,"批量重命名");}}}
                    else if(name=="assignCreator")
                    {
                        // The owner must be an existing member.
                        var owner=meta.members.FirstOrDefault(m=>m.id==text(1));if(owner==null)throw new ArgumentException("请选择入库成员。");
                        foreach(var id in ids(0))
                        {
                            var r=asset(id);
                            // Any asset in the batch that already has a creator aborts the whole
                            // Mutate.
                            if(r.createdBy!=null)throw new ArgumentException("只能补全入库人待确认的素材。");
                            r.createdBy=MaterialJson.Clone(owner);Record(r,actor,"确认入库人："+owner.name);
                        }
                    }
                    else if(name=="addCategory"||name=="renameCategory")
                    {
                        // addCategory takes its name from arg 0, an optional parent from arg 1 and
                        // its id from command.result. renameCategory takes the id from arg 0 and
                        // the name from arg 1.
                        var categoryName=MaterialJson.Name(text(name=="addCategory"?0:1),80);
                        var category=name=="addCategory"?new MaterialCategory{id=ValidId(command.result),parent=a.Length>1?text(1):""}:meta.categories.FirstOrDefault(c=>c.id==text(0));
                        // The parent must exist, unless it is "" for a top-level category.
                        if(category==null||(category.parent!=""&&!meta.categories.Any(c=>c.id==category.parent)))throw new ArgumentException("分类已变化。");
                        // Renaming to the current name is a no-op.
                        if(name=="renameCategory"&&category.name==categoryName)continue;
                        // Names must be unique among siblings sharing the same parent.
                        if(meta.categories.Any(c=>c.id!=category.id&&c.parent==category.parent&&c.name==categoryName))throw new ArgumentException("当前层级已有同名分类。");
                        category.name=categoryName;
                        if(name=="addCategory"){
                            if(meta.categories.Any(c=>c.id==category.id))throw new ArgumentException("分类编号重复。");
                            meta.categories.Add(category);
                        }
                        else foreach(var r in assets.Values.Where(x=>x.category==category.id))Record(asset(r.id),actor,"分类更名："+categoryName);
                    }
                    else if(name=="mergeCategory")
                    {
                        var source=text(0);var target=text(1);
                        // The target must exist and must not be the source or any of its
                        // descendants, so merging can't create a cycle.
                        if(!meta.categories.Any(c=>c.id==source)||!meta.categories.Any(c=>c.id==target)||Descendants(meta,source).Contains(target))throw new ArgumentException("请选择有效的目标分类。");
                        // Source's children move under target, so a child name already used under
                        // target would clash.
                        if(meta.categories.Any(c=>c.parent==source&&meta.categories.Any(t=>t.parent==target&&t.name==c.name)))throw new ArgumentException("目标存在同名子分类。");
                        // Assets, child categories and smart filters are moved to target before
                        // the source category is removed.
                        foreach(var r in assets.Values.Where(x=>x.category==source)){var m=asset(r.id);m.category=target;Record(m,actor,"合并素材分类");}
                        foreach(var c in meta.categories.Where(c=>c.parent==source))c.parent=target;
                        foreach(var smart in meta.smart.Where(s=>MaterialJson.Get(s.filters,"category")==source))smart.filters["category"]=target;
                        meta.categories.RemoveAll(c=>c.id==source);
                    }
                    else if(name=="renameTag")
                    {
                        // If the new name already exists, Distinct below merges the two tags on
                        // assets and in the library list.
                        var source=text(0);var target=MaterialJson.Name(text(1),80);
                        if(!meta.tags.Contains(source))throw new ArgumentException("标签已变化。");
                        // A rename to the same name does nothing.
                        if(source==target)continue;
                        foreach(var r in assets.Values.Where(x=>x.tags.Contains(source))){var m=asset(r.id);m.tags=m.tags.Select(t=>t==source?target:t).Distinct().ToList();Record(m,actor,"更新标签："+target);}
                        foreach(var smart in meta.smart.Where(s=>MaterialJson.Get(s.filters,"tag")==source))smart.filters["tag"]=target;
                        meta.tags=meta.tags.Select(t=>t==source?target:t).Distinct().ToList();
                    }
                    else if(name=="addTag")
                    {
                        // Adding a tag the library already has is rejected.
                        var value=MaterialJson.Name(text(0),80);if(meta.tags.Contains(value))throw new ArgumentException("已有这个标签。");
                        meta.tags.Add(value);
                    }
                    else if(name=="addCollection")
                    {
                        var value=MaterialJson.Name(text(0),80);
                        // Both the name and the supplied id must be new among collections.
                        if(meta.collections.Any(c=>c.name==value||c.id==command.result))throw new ArgumentException("已有同名合集。");
                        meta.collections.Add(new MaterialCollection{id=ValidId(command.result),name=value});
                    }
                    else if(name=="addToCollection"||name=="removeFromCollection")
                    {
                        // Adding skips deleted or already present assets; removing skips absent
                        // ones. Only actual changes are recorded.
                        var collection=meta.collections.FirstOrDefault(x=>x.id==text(0));if(collection==null)throw new ArgumentException("合集已变化。");
                        foreach(var id in ids(1))
                        {
                            var r=asset(id);
                            if(name=="addToCollection"){if(r.deleted||collection.assets.Contains(id))continue;collection.assets.Add(id);}
                            else if(!collection.assets.Remove(id))continue;
                            Record(r,actor,(name=="addToCollection"?"加入合集：":"移出合集：")+collection.name);
                        }
                    }
                    else if(name=="saveSmart")
                    {
                        var value=MaterialJson.Name(text(0),80);
                        if(meta.smart.Any(s=>s.name==value||s.id==command.result))throw new ArgumentException("已有同名智能集合。");
                        // Filters are stored exactly as given and read later by Filter.
                        meta.smart.Add(new MaterialSmart{id=ValidId(command.result),name=value,filters=MaterialJson.Obj(a[1])});
                    }
                    else if(name=="deduplicate")
                    {
                        // The kept asset must be live and hashed. Every other live asset with the
                        // same hash is moved to the trash.
                        if(!assets.TryGetValue(text(0),out var keep)||keep.deleted||keep.hash=="")throw new ArgumentException("请选择有原件的素材。");
                        foreach(var duplicate in assets.Values.Where(x=>!x.deleted&&x.id!=keep.id&&x.hash==keep.hash))
                        {
                            var r=asset(duplicate.id);r.deleted=true;Record(r,actor,"整理重复素材，保留 "+keep.name);
                        }
                    }
                    else if(name=="restoreVersion")
                    {
                        // Restoring copies the chosen version under the next number. With versions
                        // 1–3, restoring 1 adds v4 noted as restored from v1. The asset takes that
                        // version's hash and dimensions.
                        var r=asset(text(0));var no=Convert.ToInt32(a[1]);var old=r.versions.FirstOrDefault(v=>v.number==no);if(old==null)throw new ArgumentException("版本已变化。");
                        var version=MaterialJson.Clone(old);version.number=r.versions.Max(v=>v.number)+1;version.by=MaterialJson.Clone(actor);version.date=MaterialJson.Stamp();version.note="从 v"+no+" 恢复";
                        // The historical file must still exist on the share, via the path checks
                        // in SafeFile.
                        if(!File.Exists(SafeFile(old.file)))throw new IOException("历史原件不可用，请检查 NAS 连接。");
                        r.versions.Insert(0,version);r.hash=version.hash;r.size=version.size;r.width=version.width;r.height=version.height;Record(r,actor,version.note);
                    }
                    else throw new ArgumentException("不支持的素材管理操作："+name);
                }
                // Only clones whose revision moved are committed. Assets touched by updateAssets
                // without a real change keep their revision and are dropped.
                var assetChanges=changed.Values.Where(a=>a.revision!=assets[a.id].revision).ToList();
                // Metadata is compared as encoded JSON. When nothing changed, no transaction is
                // written and Revision stays.
                if(assetChanges.Count!=0||MaterialJson.Encode(meta)!=MaterialJson.Encode(Metadata))Commit(meta,assetChanges);
            }
        }
        /// <summary>
        /// Tags are sorted ordinally, so a reorder alone does not count as an edit.
        /// </summary>
        static string EditableFields(MaterialAsset a)=>MaterialJson.Encode(new{a.name,a.category,a.customer,a.status,a.note,tags=a.tags.OrderBy(tag=>tag,StringComparer.Ordinal)});
        /// <summary>
        /// Ids must be 1–100 characters of letters, digits or hyphens.
        /// </summary>
        static string ValidId(string value){if(string.IsNullOrEmpty(value)||value.Length>100||value.Any(c=>!char.IsLetterOrDigit(c)&&c!='-'))throw new ArgumentException("资料编号无效。");return value;}
        /// <summary>
        /// Resolves a relative path under the files folder. It rejects rooted paths, ".." escapes
        /// such as "..\HEAD.json", and reparse points on the file or on any folder between it and
        /// the files root.
        /// </summary>
        public string SafeFile(string relative)
        {
            if(string.IsNullOrEmpty(relative)||Path.IsPathRooted(relative))throw new ArgumentException("素材文件路径无效。");
            var files=Path.Combine(directory,"files");var full=Path.GetFullPath(Path.Combine(files+Path.DirectorySeparatorChar,relative));
            if(!full.StartsWith(files+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new ArgumentException("素材文件路径超出共享库。");
            // Walks up parent folders while their path is at least as long as the files root.
            for(var scan=new DirectoryInfo(Path.GetDirectoryName(full));scan!=null&&scan.FullName.Length>=files.TrimEnd('\\').Length;scan=scan.Parent)if(scan.Exists&&(scan.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("素材目录包含重定向链接，请使用实际共享目录。");
            if(File.Exists(full)&&(File.GetAttributes(full)&FileAttributes.ReparsePoint)!=0)throw new IOException("素材文件为重定向链接。");
            return full;
        }
        /// <summary>
        /// Returns a lowercase 64-character hex SHA-256 of the file contents.
        /// </summary>
        public static string Hash(string path){using(var sha=SHA256.Create())using(var stream=File.OpenRead(path))return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
        /// <summary>
        /// Copies the file and preview to the share before taking the locks, then validates and
        /// commits under them. Scanned files already known by source path return "". A replacement
        /// needs the expected asset revision. The finally block removes the copies when not
        /// committed.
        /// </summary>
        public string AddFile(string path,string name,string category,string memberId,bool scanned,string preview,double width,double height,string replaceId="",int expectedAssetRevision=-1)
        {
            if(!File.Exists(path)||!string.Equals(Path.GetExtension(path),".cdr",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("请选择有效的 CDR 文件。");
            // The member is checked once before the slow copy, and again after Refresh.
            Actor(memberId);name=MaterialJson.Name(name,80);var id=Guid.NewGuid().ToString("N");var relative=id+".cdr";string previewName="";
            Directory.CreateDirectory(Path.Combine(directory,"files"));var destination=SafeFile(relative);var committed=false;
            try
            {
            // The hash comes from the copy on the share, and an existing destination is never
            // overwritten.
            File.Copy(path,destination,false);var hash=Hash(destination);
            if(!string.IsNullOrEmpty(preview)&&File.Exists(preview)){previewName=id+".png";File.Copy(preview,SafeFile(previewName),false);}
            MaterialAsset result;
            lock(syncGate)using(AcquireLock())
            {
                Refresh();var actor=Actor(memberId);
                if(!Metadata.categories.Any(c=>c.id==category))throw new ArgumentException("请选择已有分类。");
                // A scanned file whose source path is already an asset's is dropped: its copies
                // are deleted and "" is returned.
                if(scanned&&assets.Values.Any(a=>string.Equals(a.sourcePath,Path.GetFullPath(path),StringComparison.OrdinalIgnoreCase))){File.Delete(destination);if(previewName!="")File.Delete(SafeFile(previewName));return "";}
                MaterialAsset asset;
                if(replaceId!=""){if(!assets.ContainsKey(replaceId)||assets[replaceId].deleted||assets[replaceId].revision!=expectedAssetRevision)throw new MaterialConflictException("素材版本已变化，请核对最新版本后重新上传。");asset=MaterialJson.Clone(assets[replaceId]);}
                else asset=new MaterialAsset{id="ML-"+Guid.NewGuid().ToString("N"),name=name,category=category,createdBy=scanned?null:MaterialJson.Clone(actor),createdAt=MaterialJson.Stamp(),sourcePath=scanned?Path.GetFullPath(path):""};
                // Size is in MiB: 5242880 bytes gives 5.0.
                asset.hash=hash;asset.width=width;asset.height=height;asset.size=new FileInfo(destination).Length/1048576.0;
                asset.versions.Insert(0,new MaterialVersion{number=asset.versions.Count==0?1:asset.versions.Max(v=>v.number)+1,by=MaterialJson.Clone(actor),date=MaterialJson.Stamp(),file=relative,preview=previewName,hash=hash,width=width,height=height,size=asset.size,note=replaceId==""?"首次入库":"上传新版本"});
                // Commit stores this one asset with the metadata unchanged.
                Record(asset,actor,scanned?"扫描已有文件，入库人待确认":replaceId==""?"添加素材":"上传新版本");committed=true;Commit(Metadata,new[]{asset});result=asset;
            }
            // Caching the original locally is best effort; failures leave the commit in place.
            try{CacheFile(result);}catch(IOException){}catch(UnauthorizedAccessException){}
            return result.id;
            }
            finally{if(!committed)try{if(File.Exists(destination))File.Delete(destination);if(previewName!=""&&File.Exists(SafeFile(previewName)))File.Delete(SafeFile(previewName));}catch(IOException){}catch(UnauthorizedAccessException){}}
        }
        /// <summary>
        /// Keeps a local copy of the newest version, named by its hash. An existing copy is reused
        /// only if its hash matches. Otherwise the file is copied to a temporary file, verified and
        /// moved into place.
        /// </summary>
        public string CacheFile(MaterialAsset a)
        {
            var v=a.versions[0];var path=Path.Combine(Cache,"originals",v.hash+".cdr");Directory.CreateDirectory(Path.GetDirectoryName(path));
            if(!File.Exists(path)||Hash(path)!=v.hash)
            {
                var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
                try{File.Copy(SafeFile(v.file),temporary);if(Hash(temporary)!=v.hash)throw new IOException("原件校验失败，请重新同步素材。");if(File.Exists(path))File.Delete(path);File.Move(temporary,path);}
                finally{if(File.Exists(temporary))File.Delete(temporary);}
            }
            return path;
        }
        /// <summary>
        /// Depth-first walk from Root that skips the metadata folder and reparse-point folders, and
        /// passes over folders it may not list. It lazily yields .cdr files whose full path is not
        /// a known source path.
        /// </summary>
        public IEnumerable<string> ScanFiles()
        {
            var stack=new Stack<string>();stack.Push(Root);var known=new HashSet<string>(assets.Values.Select(a=>a.sourcePath),StringComparer.OrdinalIgnoreCase);
            while(stack.Count>0)
            {
                var folder=stack.Pop();
                try{foreach(var dir in Directory.EnumerateDirectories(folder))if(Path.GetFileName(dir)!=".cdr-material-library"&&(File.GetAttributes(dir)&FileAttributes.ReparsePoint)==0)stack.Push(dir);}
                catch(UnauthorizedAccessException){continue;}
                foreach(var file in Directory.EnumerateFiles(folder,"*.cdr"))if((File.GetAttributes(file)&FileAttributes.ReparsePoint)==0&&!known.Contains(Path.GetFullPath(file)))yield return file;
            }
        }
        /// <summary>
        /// All filters combine with AND, and an empty value means no constraint. The trash flag
        /// selects deleted rather than live assets. Each search word must appear, ignoring case, in
        /// the combined name, id, customer, people, note and tags.
        /// </summary>
        static IEnumerable<MaterialAsset> Filter(Snapshot state,Dictionary<string,object> filters,ISet<string> favorites,ISet<string> duplicates)
        {
            var items=state.Assets;var meta=state.Metadata;
            var tag=MaterialJson.Get(filters,"tag");var category=MaterialJson.Get(filters,"category");
            var collection=MaterialJson.Get(filters,"collection");var customer=MaterialJson.Get(filters,"customer");var status=MaterialJson.Get(filters,"status");
            Func<string,bool> flag=key=>filters.ContainsKey(key)&&Convert.ToBoolean(filters[key]);
            var trash=flag("trash");
            // A category filter also matches assets in its descendant categories.
            HashSet<string> scope=category==""?null:Descendants(meta,category);
            // An unknown collection id leaves collIds null, so it adds no constraint.
            var co=meta.collections.FirstOrDefault(c=>c.id==collection);HashSet<string> collIds=co==null?null:new HashSet<string>(co.assets);
            string[] words=MaterialJson.Get(filters,"search").Split((char[])null,StringSplitOptions.RemoveEmptyEntries);
            return items.Values.Where(a=>a.deleted==trash&&(scope==null||scope.Contains(a.category))&&(collIds==null||collIds.Contains(a.id))&&(tag==""||a.tags.Contains(tag))&&(customer==""||a.customer==customer)&&(status==""||a.status==status)&&(!flag("favorite")||favorites.Contains(a.id))&&(!flag("untagged")||a.tags.Count==0)&&(!flag("duplicates")||duplicates.Contains(a.id))&&(!flag("unassigned")||a.createdBy==null)&&words.All(w=>(a.name+" "+a.id+" "+a.customer+" "+(a.createdBy==null?"待确认":a.createdBy.name)+" "+(a.updatedBy==null?"":a.updatedBy.name)+" "+a.note+" "+string.Join(" ",a.tags)).IndexOf(w,StringComparison.OrdinalIgnoreCase)>=0));
        }
        static bool UsesFavorites(Dictionary<string,object> filters)=>filters.ContainsKey("favorite")&&Convert.ToBoolean(filters["favorite"]);
        public object Query(Dictionary<string,object> filters,int page,int pageSize,ISet<string> favorites,bool online=true)
            => Query(filters,page,pageSize,favorites,online,null);
        /// <summary>
        /// Page size is clamped to 24–120 and the page to 1..pages. Sorting is by name with zh-CN
        /// culture, by size descending, or by updated descending then id. 250 rows at size 100 give
        /// 3 pages, and page 5 becomes page 3 with rows 201–250.
        /// </summary>
        internal object Query(Dictionary<string,object> filters,int page,int pageSize,ISet<string> favorites,bool online,Action<IEnumerable<string>> previewPage)
        {
            pageSize=Math.Max(24,Math.Min(120,pageSize));var state=Volatile.Read(ref snapshot);var meta=state.Metadata;var summary=state.Summary.Value;var dup=summary.Duplicates;
            var rows=Filter(state,filters,favorites,dup);
            var sort=MaterialJson.Get(filters,"sort");
            rows=sort=="name"?rows.OrderBy(a=>a.name,StringComparer.Create(CultureInfo.GetCultureInfo("zh-CN"),false)):sort=="size"?rows.OrderByDescending(a=>a.size):rows.OrderByDescending(a=>a.updated).ThenBy(a=>a.id);
            var ordered=rows.ToList();var pages=Math.Max(1,(ordered.Count+pageSize-1)/pageSize);page=Math.Max(1,Math.Min(page,pages));
            // Copies the page's assets so the fields set below don't touch the snapshot.
            var page_rows=ordered.Skip((page-1)*pageSize).Take(pageSize).Select(a=>a.Copy()).ToList();
            foreach(MaterialAsset a in page_rows)
            {
                a.favorite=favorites.Contains(a.id);var v=a.versions.FirstOrDefault();
                // cached says whether the original is in the local cache. A preview URL is given
                // only when online or when the preview is already cached; otherwise it is empty.
                if(v!=null){a.cached=File.Exists(Path.Combine(Cache,"originals",v.hash+".cdr"));if(v.preview!=""){var local=Path.Combine(Cache,"previews",Path.GetFileName(v.preview));a.preview=(online||File.Exists(local))?"https://material-preview.cdr.local/"+Uri.EscapeDataString(Path.GetFileName(v.preview))+"?library="+Uri.EscapeDataString(meta.libraryId):"";}}
            }
            // Passes the callback the preview file names of this page.
            if(previewPage!=null)previewPage(page_rows.Select(a=>a.versions.FirstOrDefault()?.preview).Where(name=>!string.IsNullOrEmpty(name)));
            var counts=new Dictionary<string,int>(summary.Counts);
            // Favorite-dependent counts overwrite or add to the shared counts for this caller.
            foreach(var item in summary.FavoriteCounts(state,favorites))counts[item.Key]=item.Value;
            // Collections in the response list only ids on the current page.
            var rowIds=new HashSet<string>(page_rows.Select(a=>a.id));
            return new{schema=2,revision=state.Revision,root=Root.TrimEnd('\\'),library=meta.libraryId,name=meta.name,members=meta.members,categories=meta.categories,tags=meta.tags,smart=meta.smart,collections=meta.collections.Select(c=>new{id=c.id,name=c.name,assets=c.assets.Where(rowIds.Contains).ToList()}),assets=page_rows,counts=counts,duplicateCounts=summary.DuplicateCounts,customers=summary.Customers,total=ordered.Count,page=page,pages=pages,pageSize=pageSize};
        }
        /// <summary>
        /// The name must be a bare file name. When online and not cached, the preview is copied
        /// from the share to a temporary file and moved into the cache. Offline with no cached
        /// copy, ReadAllBytes throws FileNotFoundException.
        /// </summary>
        internal async Task<byte[]> ReadPreview(string name,bool online,CancellationToken token)
        {
            if(string.IsNullOrEmpty(name)||name=="."||name==".."||name.IndexOfAny(Path.GetInvalidFileNameChars())>=0||name!=Path.GetFileName(name))throw new ArgumentException("预览文件名无效。");
            var target=Path.Combine(Cache,"previews",name);
            if(!File.Exists(target)&&online)
            {
                token.ThrowIfCancellationRequested();
                var source=SafeFile(name);
                var temporary=target+"."+Guid.NewGuid().ToString("N")+".tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                try
                {
                    using(var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read,65536,true))
                    using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true))
                    await input.CopyToAsync(output,65536,token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    // Another caller may have cached it meanwhile; the leftover temporary file is
                    // deleted in finally.
                    if(!File.Exists(target))File.Move(temporary,target);
                }
                finally{if(File.Exists(temporary))File.Delete(temporary);}
            }
            token.ThrowIfCancellationRequested();
            return File.ReadAllBytes(target);
        }
    }
}
