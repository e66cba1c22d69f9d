using System;
using EltaTia.Client.Data;
using EltaTia.Creator.Catalog;
using EltaTia.Creator.Documents;
using EltaTia.Creator.Storage;
using Newtonsoft.Json.Linq;
using UnityEngine.UIElements;

namespace EltaTia.Client.Unity.Creator.Blocks;

/// <summary>
/// Where a block editor works: the screen context it edits through, the file it edits, the path its
/// findings are reported relative to (the card or the keyword definition), and the keyword library
/// that keyword uses are read against. The host's hooks ride along.
/// </summary>
internal sealed class BlockEditorEnv
{
    private readonly Func<FileRef> _file;
    private readonly Func<string> _scope;
    private readonly Func<JObject> _keywordLibrary;

    /// <param name="keywordLibrary">The keyword library; null when the file edited is the library itself.</param>
    public BlockEditorEnv(CreatorScreenContext context, Func<FileRef> file, Func<string> scope, Func<JObject> keywordLibrary)
    {
        Context = context ?? throw new ArgumentNullException(nameof(context));
        _file = file ?? throw new ArgumentNullException(nameof(file));
        _scope = scope ?? (() => "");
        _keywordLibrary = keywordLibrary;
    }

    public CreatorScreenContext Context { get; }
    public TextTable Text => Context.Text;
    public bool IsReadOnly => Context.IsReadOnly;

    /// <summary>A line shown under a block (a keyword's reminder, say); null for none.</summary>
    public Func<BlockRead, string> BlockNote { get; set; }

    /// <summary>Draws a <c>$name</c> parameter in a keyword definition; null draws a plain chip.</summary>
    public Func<BlockPlaceholder, VisualElement> PlaceholderRenderer { get; set; }

    /// <summary>Whether places that a parameter of the definition fits offer to insert one.</summary>
    public bool OfferParameters { get; set; }

    /// <summary>The file edited, or null.</summary>
    public FileRef File => _file();

    /// <summary>The path findings are shown relative to.</summary>
    public string Scope => _scope() ?? "";

    /// <summary>The edited file's document; null when there is none or it could not be read.</summary>
    public JObject Document => File == null ? null : Context.Session.Workspace.TryGet(File)?.Root;

    /// <summary>The keyword library keyword uses are read against.</summary>
    public JObject Library => _keywordLibrary != null ? _keywordLibrary() : File?.Kind == FileKind.Keywords ? Document : null;

    /// <summary>What the catalog allows at <paramref name="path"/> of the edited document.</summary>
    public BlockContext ContextAt(string path) => ContextScope.At(Document, File.Kind, path, Library);

    /// <summary>Applies the commands as one labelled undo step; false when nothing was applied.</summary>
    public bool Execute(string label, params EditCommand[] commands) =>
        Context.Execute(Context.Labelled(label, commands));
}
