using System;
using EltaTia.Creator.Storage;
using Newtonsoft.Json.Linq;

namespace EltaTia.Creator.Catalog;

/// <summary>One place where the context at a path of a document is read.</summary>
public static class ContextScope
{
    /// <summary>
    /// The context at <paramref name="path"/> of the document, or the context the walk produced when it
    /// reached no slot there.
    /// </summary>
    public static BlockContext At(JObject documentRoot, FileKind kind, string path, JObject keywordLibrary = null)
    {
        if (documentRoot == null) throw new ArgumentNullException(nameof(documentRoot));
        if (path == null) throw new ArgumentNullException(nameof(path));
        Slot slot = CatalogWalker.Walk(documentRoot, kind, path, keywordLibrary, out BlockContext reached);
        return slot == null ? reached : CatalogWalker.Interpret(slot).Context;
    }
}
