/*
 * Exercises text correction end to end against the Corel.Interop.VGCore Application:
 * TextCorrectionHost.Capture collects the selected text shapes, and TextCorrectionClient sends
 * their originals through a ModelServiceHandler. Each result is assigned to the matching entry's
 * Edits, and Apply writes the corrected text as new shapes. Further tests cover
 * TextWorkbenchNative.Arrange's merge and split, the model list request, the diff, layout and
 * masking helpers, and the answers the client must refuse. Every client gets the same glossary
 * from Settings.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Corel.Interop.VGCore;
using ModelService;
using Xunit;

namespace CdrSpotOutline.Tests
{
    /// <summary>
    /// Text correction: TextCorrectionHost on the host stand-in, TextCorrectionClient against the
    /// model-service stand-in (stubs/ModelService), and the diff, masking and layout rules beneath.
    /// The API key is handed to the client, as the settings view does (Mono has no credential store).
    /// </summary>
    public sealed class TextTests
    {
        /// <summary>
        /// Glossary: CutContour is protected, 兰色 is a variant of 蓝色, and 专色刀线 has no variants.
        /// </summary>
        static TextCorrectionSettings Settings() => new TextCorrectionSettings
        {
            GlossaryJson = "{\"protected_terms\":[\"CutContour\"],\"corrections\":[{\"correct\":\"蓝色\",\"variants\":[\"兰色\"]},{\"correct\":\"专色刀线\",\"variants\":[]}]}"
        };

        [Fact]
        public async Task CapturedTextIsCorrectedAndWrittenAsDuplicatesInOneUndoStep()
        {
            var app = new Application();
            var document = app.CreateDocument();
            var layer = document.ActiveLayer;
            var artistic = layer.CreateArtisticText(10, 10, "颜色兰色 120mm");
            var paragraph = layer.CreateParagraphText(10, 100, 150, 50, "专色刀钱 CutContour\r第二行 0.1mm");
            var locked = layer.CreateArtisticText(10, 200, "兰色");
            // A locked shape is selected but must not be captured; it is counted in Skipped.
            locked.Locked = true;
            var selection = app.CreateShapeRange();
            foreach (var shape in new[] { artistic, paragraph, locked }) selection.Add(shape);
            selection.CreateSelection();

            var host = new TextCorrectionHost(app);
            host.Capture();
            // Entries come paragraph first, not in the order the shapes were added to the
            // selection.
            Assert.Equal(new[] { paragraph.StaticID, artistic.StaticID }, host.Entries.Select(e => e.Shape.StaticID));
            Assert.Equal(1, host.Skipped);
            using (var client = new TextCorrectionClient(Settings(), "key", new ModelServiceHandler()))
            {
                // Results line up with the originals by index, which the loop relies on when
                // assigning Edits.
                var results = await client.CorrectBatchAsync(host.Entries.Select(e => e.Original).ToList(), CancellationToken.None, null);
                for (int i = 0; i < results.Count; i++) host.Entries[i].Edits = results[i];
            }
            // Both corrections are applied, while the \r break, CutContour, 0.1mm and 120mm stay
            // unchanged.
            Assert.Equal(new[] { "专色刀线 CutContour\r第二行 0.1mm", "颜色蓝色 120mm" }, host.Entries.Select(e => e.FinalText));

            int count = layer.Shapes.Count;
            // Apply selects the written shapes and leaves the source shapes as they were.
            host.Apply();
            var written = app.ActiveSelectionRange.Cast<Shape>().ToArray();
            Assert.Equal(new[] { "专色刀线 CutContour\r第二行 0.1mm", "颜色蓝色 120mm" }, written.Select(s => s.Text.Story.Text));
            Assert.Equal("颜色兰色 120mm", artistic.Text.Story.Text);
            // Two new shapes, one for each entry.
            Assert.Equal(count + 2, layer.Shapes.Count);
            // A single undo removes both, so Apply wraps its writes in one undo step.
            document.Undo(1);
            Assert.Equal(count, layer.Shapes.Count);
        }

        /// <summary>
        /// 文字工作台's native merge / split (TextWorkbenchNative.Arrange, the window's "native"
        /// command). TextWorkbenchSession itself holds image sessions (WPF), which Mono can't load.
        /// </summary>
        [Fact]
        public void WorkbenchMergesAndSplitsNatively()
        {
            var app = new Application();
            var document = app.CreateDocument();
            var first = document.ActiveLayer.CreateArtisticText(10, 50, "第一行");
            var second = document.ActiveLayer.CreateArtisticText(10, 20, "第二行");
            first.CreateSelection();
            // A single selected shape is refused for merging.
            Assert.Throws<InvalidOperationException>(() => TextWorkbenchNative.Arrange(app, true));
            var selection = app.CreateShapeRange();
            selection.Add(first); selection.Add(second);
            selection.CreateSelection();
            // true merges the selection into one text shape holding both lines.
            TextWorkbenchNative.Arrange(app, true);
            var merged = app.ActiveSelectionRange.Cast<Shape>().Single();
            Assert.Contains("第一行", merged.Text.Story.Text);
            Assert.Contains("第二行", merged.Text.Story.Text);
            // false splits it back into several shapes.
            TextWorkbenchNative.Arrange(app, false);
            Assert.True(app.ActiveSelectionRange.Count > 1);
        }

        [Fact]
        public async Task ModelListIsFetched()
        {
            // The names the handler returns come back in the same order.
            Assert.Equal(new[] { "deepseek-flash", "deepseek-chat" },
                await TextCorrectionClient.FetchModelsAsync(Settings(), "key", CancellationToken.None, new ModelServiceHandler("deepseek-flash", "deepseek-chat")));
        }

        [Fact]
        public void DiffMaskingAndLayoutKeepSpacesBreaksAndNumbers()
        {
            string original = "颜色兰色 120mm";
            // One edit, starting at 2, the index of 兰 in the original.
            var edits = TextCorrectionDiff.Build(original, "颜色蓝色 120mm");
            Assert.Equal(2, edits.Single().Start);
            edits[0].Accepted = false;
            // With the only edit rejected, Apply returns the original unchanged.
            Assert.Equal(original, TextCorrectionDiff.Apply(original, edits));

            // Gap offsets index the whitespace-free text: spaces and breaks come back where they were.
            Assert.Equal("颜色蓝色 120mm", TextCorrectionLayout.Restore(original, "颜色蓝色 120mm"));
            Assert.Equal("ab cx\nef", TextCorrectionLayout.Restore("ab cd\nef", "ab cx\nef"));
            Assert.Equal("第一行\n第二航", TextCorrectionLayout.Restore("第一行\n第二行", "第一行\n第二航"));
            // The answer dropped both the break and the space; the break is put back after 第一行,
            // the space before A is not.
            Assert.Equal("第一行\n第二行A", TextCorrectionLayout.Restore("第一行\n第二行 A", "第一行第二行A"));

            var protection = new TextCorrectionProtection("型号 A-120 用 CutContour 线宽 0.1mm", new[] { "CutContour" });
            // The model number, the protected term and the measurement become numbered four-digit
            // masks in order of appearance.
            Assert.Equal("型号 <<<OCRPROTECTED0001>>> 用 <<<OCRPROTECTED0002>>> 线宽 <<<OCRPROTECTED0003>>>", protection.Masked);
            Assert.Equal("型号 A-120 用 CutContour 线宽 0.1mm", protection.Restore(protection.Masked));
            // Restore throws when a mask in the answer was changed or removed.
            Assert.Throws<InvalidOperationException>(() => protection.Restore(protection.Masked.Replace("<<<OCRPROTECTED0001>>>", "A-121")));
        }

        [Fact]
        public async Task BrokenAnswersAreRefused()
        {
            var cases = new[]
            {
                Tuple.Create(new ModelServiceHandler { Truncate = true }, "未完成"),
                Tuple.Create(new ModelServiceHandler { DropMask = true }, "受保护"),
                Tuple.Create(new ModelServiceHandler { InventId = true }, "关联无效"),
                Tuple.Create(new ModelServiceHandler { Status = HttpStatusCode.InternalServerError }, "HTTP 500"),
            };
            // Each flag on the handler breaks the answer in one way; each must raise
            // InvalidOperationException with the listed text in its message.
            foreach (var item in cases)
                using (var client = new TextCorrectionClient(Settings(), "key", item.Item1))
                    Assert.Contains(item.Item2, (await Assert.ThrowsAsync<InvalidOperationException>(() => client.CorrectAsync("颜色兰色 120mm", CancellationToken.None, null))).Message);
        }
    }
}
