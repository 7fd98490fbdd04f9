/*
 * Merges the selected editable text shapes into new ones through MergeShapes and Finish, inside
 * one command group with optimization on and events off. Originals are deleted afterward only when
 * the settings ask for it. On failure the partial work is rolled back, and the finally block
 * restores the saved flags. Identity returns text unchanged with a map from each index to itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace CdrSpotOutline.TextRecovery
{
    internal sealed partial class CdrHost
    {
        private static string Identity(string text, out int[] map)
        {
            // The map has Length+1 entries so the end position is mapped too; for "ab" it holds 0,
            // 1, 2.
            map = new int[text.Length + 1]; for (int i = 0; i <= text.Length; i++) map[i] = i; return text;
        }
        private object MergeText(dynamic doc)
        {
            dynamic app = App();
            List<object> nodes = SelectedText(doc, "请用选择工具选中至少两个可编辑文本框。");
            if (nodes.Count < 2 || nodes.Count > 200) throw new Exception("每次请选择 2–200 个可编辑文本框。");
            var created = new List<object>();
            var settings = loadGenerationSettings();
            bool deleteAfterMerge = settings.DeleteAfterMerge;
            bool group = false, deleteAtEnd = false;
            // Flags are captured before the try so the finally block can restore them.
            bool oldOptimization = (bool)app.Optimization;
            bool oldEvents = (bool)app.EventsEnabled;
            try
            {
                doc.BeginCommandGroup("文字工作台 · 合并文本"); group = true;
                app.Optimization = true;
                app.EventsEnabled = false;
                int rows;
                MergeShapes(nodes, created, out rows, null, settings.MergeAlignment == "start");
                Finish(doc, created);
                if (deleteAfterMerge)
                {
                    deleteAtEnd = true;
                    foreach (dynamic n in nodes) n.Delete(); // originals are deleted only at the very end
                }
                return new Dictionary<string, object> { {"count", nodes.Count}, {"rows", rows} };
            }
            catch (Exception)
            {
                // Once deletion has begun, closing the group and undoing one step reverts the
                // whole merge; otherwise only the shapes created so far are removed.
                if (deleteAtEnd) { doc.EndCommandGroup(); group = false; doc.Undo(1); }
                else foreach (dynamic n in created) { try { n.Delete(); } catch {} }
                throw;
            }
            finally
            {
                app.EventsEnabled = oldEvents; app.Optimization = oldOptimization;
                if (group) try { doc.EndCommandGroup(); } catch {}
                try { app.Refresh(); } catch {}
            }
        }
    }
}
