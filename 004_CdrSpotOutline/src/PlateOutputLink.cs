/*
 * Tags output shapes with a source key and a process category stored as shape properties, then
 * finds or deletes earlier outputs by those tags. WriteTree stamps a copy and its children in step
 * with the source tree, and CollectSourceKeys gathers the keys a later run searches for.
 * Replacements and CategoryReplacements walk the shape tree and return the topmost matching tagged
 * shapes, and Remove deletes what Replacements returns.
 */
using System;
using ParametricDieline;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing;
using System.Linq;
using MwPoint = System.Windows.Point;

namespace CdrSpotOutline;

static class PlateOutputLink
{
    const string Key = "CdrSpotOutline.Source.1";
    const string ProcessKey = "CdrSpotOutline.Process.1";
    internal static string Category(dynamic value) { return DielineInterop.Property(value, ProcessKey); }
    /// <summary>
    /// Writes the category to every descendant, so EntireCategory later finds the whole subtree
    /// tagged.
    /// </summary>
    internal static void WriteCategory(dynamic value, string category)
    {
        value.Properties[ProcessKey, 0] = category;
        foreach (dynamic child in PlateShapeTree.Children(value)) WriteCategory(child, category);
    }
    internal static string Read(dynamic value)
    {
        // A missing property yields null, which marks the shape as untagged and never matches.
        return (bool)value.Properties.Exists(Key, 0) ? Convert.ToString(value.Properties[Key, 0]) : null;
    }
    internal static void Write(dynamic value, string key) { if (key != null) value.Properties[Key, 0] = key; }
    /// <summary>
    /// A shape with StaticID 42 gets the key "42/all".
    /// </summary>
    internal static string SourceKey(dynamic value, PlateColorSample sample, PlateBitmapSelection picked) { return value.StaticID + "/all"; }
    internal static void Remove(dynamic shapes, HashSet<string> keys)
    {
        foreach (dynamic value in Replacements(shapes, keys)) value.Delete();
    }
    internal static List<dynamic> Replacements(dynamic shapes, HashSet<string> keys)
    {
        List<dynamic> result = new(); foreach (dynamic value in PlateShapeTree.Items(shapes)) Collect(value, keys, result); return result;
    }
    internal static List<dynamic> CategoryReplacements(dynamic shapes, HashSet<string> keys, string category)
    {
        List<dynamic> result = new(); foreach (dynamic value in PlateShapeTree.Items(shapes)) CollectCategory(value, keys, category, result); return result;
    }

    static bool EntireCategory(dynamic value, string category)
    {
        if (category != null && Category(value) != category) return false;
        foreach (dynamic child in PlateShapeTree.Children(value)) if (!EntireCategory(child, category)) return false;
        return true;
    }

    static void CollectCategory(dynamic value, HashSet<string> keys, string category, List<dynamic> result)
    {
        PlateOperation.Pulse();
        string key = Read(value);
        // A null key set matches every tagged shape. A match stops the descent, so its tagged
        // children are not added twice. A match with any descendant of another category is
        // skipped, and its children are searched instead.
        if (key != null && (keys == null || keys.Contains(key) || keys.Contains(key.Split('/')[0] + "/all")) && EntireCategory(value, category))
        {
            result.Add(value); return;
        }
        foreach (dynamic child in PlateShapeTree.Children(value)) CollectCategory(child, keys, category, result);
    }
    internal static void CollectSourceKeys(dynamic source, PlateColorSample sample, PlateBitmapSelection picked, HashSet<string> keys)
    {
        // With a sample, only shapes not of type 7, without a PowerClip and whose body matches the
        // sample get a key. Without a sample, every shape does. Children are visited with picked
        // set to null.
        if (sample == null || source.Type != 7 && source.PowerClip == null && PlateColorFilter.MatchesBody(source, sample)) keys.Add(SourceKey(source, sample, picked));
        foreach (dynamic child in PlateShapeTree.Children(source)) CollectSourceKeys(child, sample, null, keys);
    }
    internal static void WriteTree(dynamic copy, dynamic source, PlateColorSample sample, PlateBitmapSelection picked)
    {
        Write(copy, SourceKey(source, sample, picked));
        List<dynamic> sourceChildren = new(PlateShapeTree.Children(source)); List<dynamic> copyChildren = new(PlateShapeTree.Children(copy));
        // Children are paired by position, so a differing count stops tagging with an error rather
        // than mislabel shapes.
        if (sourceChildren.Count != copyChildren.Count) throw new InvalidOperationException("复制后的对象结构不一致，请重新读取选区。");
        for (int i = 0; i < sourceChildren.Count; i++) WriteTree(copyChildren[i], sourceChildren[i], sample, null);
    }
    static bool Collect(dynamic value, HashSet<string> keys, List<dynamic> remove)
    {
        string key = Read(value);
        PlateOperation.Pulse();
        // Checking the key's "/all" form lets one source key match any output key built from the
        // same StaticID.
        bool component = key != null && keys != null && keys.Contains(key.Split('/')[0] + "/all");
        if (key != null && (keys == null || keys.Contains(key) || component)) { remove.Add(value); return true; }
        if (value.Type != 7) return false;
        List<dynamic> children = new();
        // All is false for an empty group, so an empty group is never removed as a whole.
        bool all = value.Shapes.Count > 0;
        for (int i = 1; i <= value.Shapes.Count; i++) all &= Collect(value.Shapes.Item(i), keys, children);
        // An untagged group whose children all match is removed as one shape. Otherwise only the
        // matching children are kept.
        if (all && key == null) remove.Add(value); else remove.AddRange(children);
        return all;
    }
}
