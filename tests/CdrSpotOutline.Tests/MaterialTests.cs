/*
 * Drives the material library end to end through a store over a library folder and a cache folder,
 * and through the drawing-host bridge. The bridge captures the current selection to a file and
 * preview, and inserts a cached asset into the active document. Each test gets its own temporary
 * root, an initialised store and one saved member whose id is recorded as the creator of the
 * assets it adds; Dispose deletes the whole root. The tests cover capture and search, grouped and
 * centred insertion undone in one step, import, folder scan, versioned upload with revision
 * conflicts, favourites, a missing folder, a failed insert, and two stores writing to one library.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using CdrSpotOutline.Materials;
using Corel.Interop.VGCore;
using Xunit;

namespace CdrSpotOutline.Tests
{
    /// <summary>素材库: the library jobs as MaterialLibraryWindow.Execute runs them, through MaterialLibraryStore and MaterialLibraryCorel.</summary>
    public class MaterialTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, and the fresh GUID keeps each test's library
        /// apart.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "cdr-materials-" + Guid.NewGuid().ToString("N"));
        readonly Application app = new Application();
        readonly MaterialLibraryStore store;
        readonly string member;

        public MaterialTests()
        {
            // Only the library folder is created here. Initialize throws
            // DirectoryNotFoundException when that folder is missing, as
            // MissingLibraryFolderIsRefused shows.
            Directory.CreateDirectory(Path.Combine(root, "library"));
            // connect with initialize, then 设为当前成员.
            store = new MaterialLibraryStore(Path.Combine(root, "library"), Path.Combine(root, "cache"));
            store.Initialize();
            // The id of the saved member is passed as the creator in every AddFile and Mutate call
            // below.
            member = store.SaveMember("", "小王").id;
        }

        public void Dispose() { Directory.Delete(root, true); }

        /// <summary>capture: the selection of a stand-in document becomes an asset with its file and preview.</summary>
        string Capture(string name)
        {
            var doc = app.CreateDocument();
            // A filled 200 × 100 rectangle and an ellipse are both selected, so the capture holds
            // two shapes and is 200 wide.
            var box = doc.ActiveLayer.CreateRectangle2(10, 10, 200, 100); box.Fill.ApplyUniformFill(app.CreateCMYKColor(0, 100, 0, 0));
            doc.ActiveLayer.CreateEllipse2(150, 60, 20).CreateSelection();
            box.AddToSelection();
            var capture = new MaterialLibraryCorel(app).Capture(Path.Combine(root, "staging"));
            // The preview is scaled so that its longer side is 640 pixels.
            using (var preview = new Bitmap(capture.preview)) Assert.Equal(640, Math.Max(preview.Width, preview.Height));
            Assert.Equal(200, capture.width, 6);
            // An empty asset id and a revision of -1 add a new asset. The staging file and the
            // preview are deleted whatever the outcome, so the library's copies checked below are
            // the store's own.
            try { return store.AddFile(capture.file, name, "uncategorized", member, false, capture.preview, capture.width, capture.height, "", -1); }
            finally { File.Delete(capture.file); File.Delete(capture.preview); }
        }

        static Dictionary<string, object> Filters(params object[] pairs) { var d = new Dictionary<string, object>(); for (int i = 0; i < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1]; return d; }

        /// <summary>
        /// Every query uses the fixed paging arguments 1 and 120, with an empty favourites set when
        /// none is given.
        /// </summary>
        dynamic Query(Dictionary<string, object> filters, ISet<string> favorites = null) => store.Query(filters, 1, 120, favorites ?? new HashSet<string>());

        [Fact]
        public void CaptureStoresTheSelectionAndQueryFindsIt()
        {
            string id = Capture("红色标签");
            var asset = store.Assets[id];
            Assert.Equal(member, asset.createdBy.id);
            Assert.True(File.Exists(store.SafeFile(asset.versions[0].file)));
            Assert.True(File.Exists(store.SafeFile(asset.versions[0].preview)));
            var found = Query(Filters("search", "红色"));
            Assert.Equal(1, found.total);
            Assert.Equal(id, found.assets[0].id);
            // Previews come back under a fixed preview address prefix rather than as file paths.
            Assert.StartsWith("https://material-preview.cdr.local/", (string)found.assets[0].preview);
            Assert.Equal(0, Query(Filters("search", "蓝色")).total);
        }

        [Fact]
        public void InsertPlacesTheAssetGroupedAndCentredInAnotherDocumentInOneUndoStep()
        {
            string id = Capture("标签"); var asset = store.Assets[id];
            var target = app.CreateDocument();
            var before = target.ActivePage.Shapes.Count;

            // Insert loads the asset's cached copy into the active document, which is now target.
            new MaterialLibraryCorel(app).Insert(store.CacheFile(asset));

            // The two captured shapes arrive as one group holding both of them.
            var inserted = Assert.Single(target.ActivePage.Shapes.Cast<Shape>());
            Assert.Equal(cdrShapeType.cdrGroupShape, inserted.Type);
            Assert.Equal(2, inserted.Shapes.Count);
            Assert.Equal(target.ActivePage.CenterX, inserted.CenterX, 6);
            Assert.Equal(target.ActivePage.CenterY, inserted.CenterY, 6);
            // The inserted group is left as the only selected shape.
            Assert.Equal(inserted.StaticID, Assert.Single(app.ActiveSelectionRange.Cast<Shape>()).StaticID);
            // A single undo removes the whole insert.
            target.Undo(1);
            Assert.Equal(before, target.ActivePage.Shapes.Count);
        }

        [Fact]
        public void ImportScanUploadVersionAndFavourite()
        {
            string first = Capture("原稿");
            string file = Path.Combine(root, "library", "客户", "盒子.cdr");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Copies the captured drawing into a subfolder of the library, where both the import
            // and the scan below use it.
            File.Copy(store.SafeFile(store.Assets[first].versions[0].file), file);

            // import: a chosen .cdr file is added under its own name.
            string imported = store.AddFile(file, Path.GetFileNameWithoutExtension(file), "uncategorized", member, false, MaterialLibraryCorel.ExtractPreview(file, Path.Combine(root, "staging")), 0, 0, "", -1);
            Assert.Equal("盒子", store.Assets[imported].name);
            // scan: the file found under the library folder is added with its creator left to confirm, once.
            var scanned = store.ScanFiles().ToArray();
            Assert.Equal(new[] { Path.GetFullPath(file) }, scanned.Select(Path.GetFullPath));
            // With true, createdBy stays null, so the scanned asset has no creator yet.
            string found = store.AddFile(scanned[0], "盒子", "uncategorized", member, true, "", 0, 0, "", -1);
            Assert.Null(store.Assets[found].createdBy);
            // A second scan finds nothing, because the store now knows this file.
            Assert.Empty(store.ScanFiles());
            // upload-version: a new version of the captured asset at the revision the page saw.
            var asset = store.Assets[first];
            // Passing the asset's id with the revision read before the call adds version 2 to that
            // asset and returns the same id.
            Assert.Equal(first, store.AddFile(file, "原稿", "uncategorized", member, false, "", 0, 0, first, asset.revision));
            // Versions are listed newest first.
            Assert.Equal(new[] { 2, 1 }, store.Assets[first].versions.Select(v => v.number));
            // Repeating the call with the same, now stale, revision throws a conflict instead of
            // adding a third version.
            Assert.Throws<MaterialConflictException>(() => store.AddFile(file, "原稿", "uncategorized", member, false, "", 0, 0, first, asset.revision));
            // favorite: the member's favourites mark the asset and filter the list.
            var favorites = new HashSet<string> { imported };
            // Favourites come from the caller's set. The view marks the asset, filters on it, and
            // counts it.
            var view = Query(Filters("favorite", true), favorites);
            Assert.Equal(1, view.total);
            Assert.True(view.assets[0].favorite);
            Assert.Equal(1, view.counts["favorite"]);
        }

        [Fact]
        public void MissingLibraryFolderIsRefused()
        {
            var missing = new MaterialLibraryStore(Path.Combine(root, "nowhere"), Path.Combine(root, "cache2"));
            Assert.False(missing.Exists);
            Assert.Throws<DirectoryNotFoundException>(() => missing.Initialize());
            Assert.ThrowsAny<IOException>(() => missing.Refresh());
        }

        [Fact]
        public void FailedInsertLeavesTheDocumentAsItWas()
        {
            var doc = app.CreateDocument();
            var kept = doc.ActiveLayer.CreateRectangle2(0, 0, 10, 10); kept.CreateSelection();
            string broken = Path.Combine(root, "broken.cdr");
            // A text file with a .cdr name makes Insert fail.
            File.WriteAllText(broken, "not a drawing");
            Assert.ThrowsAny<Exception>(() => new MaterialLibraryCorel(app).Insert(broken));
            // After the failure, the page still holds only the original rectangle, it is still
            // selected, and the unit is millimetres.
            Assert.Equal(kept.StaticID, Assert.Single(doc.ActivePage.Shapes.Cast<Shape>()).StaticID);
            Assert.Equal(kept.StaticID, Assert.Single(app.ActiveSelectionRange.Cast<Shape>()).StaticID);
            Assert.Equal(cdrUnit.cdrMillimeter, doc.Unit);
        }

        [Fact]
        public void TwoWritersToOneLibraryKeepBothChangesAndRefuseAStaleEdit()
        {
            string first = Capture("甲");
            // A second store on the same Root, with a cache of its own.
            var other = new MaterialLibraryStore(store.Root, Path.Combine(root, "cache-other"));
            other.Refresh();
            // Keeps other's revision from before the second capture moves the library on.
            long seen = other.Revision;
            string second = Capture("乙");
            // Renames the first asset. Its args are the list of asset ids and the fields to set.
            var rename = new[] { new MaterialCommand { name = "updateAssets", args = new object[] { new[] { first }, new Dictionary<string, object> { ["name"] = "甲-改" } } } };

            // Mutate is refused for the old revision, because store has written since other last
            // read the library.
            Assert.Throws<MaterialConflictException>(() => other.Mutate(seen, member, rename));
            // The retry uses other.Revision with no refresh in between, so the refused call must
            // have moved other past seen.
            other.Mutate(other.Revision, member, rename);

            // After a refresh, store sees the rename and keeps the second asset, and both stores
            // end at the same revision.
            store.Refresh();
            Assert.Equal("甲-改", store.Assets[first].name);
            Assert.True(store.Assets.ContainsKey(second));
            Assert.Equal(other.Revision, store.Revision);
        }
    }
}
