using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using EltaTia.Client.Presentation;
using EltaTia.Client.Unity.UI;
using EltaTia.Creator.Catalog;
using EltaTia.Creator.Documents;
using EltaTia.Client.Unity.Creator.Blocks;
using UnityEngine.UIElements;

namespace EltaTia.Client.Unity.Creator
{
    /// <summary>The card's <c>keywords</c> as block tasks: one card task per entry, with the
    /// parameters inline.</summary>
    internal sealed class KeywordsSection : ICreatorSection, IBlockEditorHost
    {
        private CreatorScreenContext _ctx;
        private BlockEditor _editor;

        public string TitleKey => "creator.section.keywords";

        //  The block editor - the harness reaches in once to read facts (step IDs, a
        //  keyword's reminder), never to drive clicks.
        internal BlockEditor Editor => _editor;

        public IEnumerable<BlockEditor> BlockEditors =>
            _editor != null ? new[] { _editor } : Enumerable.Empty<BlockEditor>();

        public VisualElement Build(CreatorScreenContext ctx)
        {
            _ctx = ctx;
            var root = Ui.Box("cr-keywords");

            var env = new BlockEditorEnv(ctx,
                () => ctx.Session.CurrentSet,
                () => ctx.CardPath ?? "",
                () => ctx.Session.Workspace.Keywords.Root)
            { BlockNote = Reminder };
            _editor = new BlockEditor(env) { RequestRefresh = Refresh };
            root.Add(_editor.Root);

            ctx.Fields.Register("keywords", root);
            return root;
        }

        public void Refresh()
        {
            if (_ctx.Card == null) return;
            _editor.Show(JsonPath.Property(_ctx.CardPath, "keywords"), FieldType.CardKeywords);
        }

        /// <summary>The keyword's reminder text, for the keyword card task's line: the registry
        /// entry's text with the card's level or parameter filled in. <c>null</c> when there is
        /// none - the task then shows just its name.</summary>
        private string Reminder(BlockRead read)
        {
            if (read.Block?.Category != BlockCategory.KeywordUse
                || read.Node is not JObject task) return null;
            var name = task["keyword"] is JValue { Type: JTokenType.String } n ? (string)n : null;
            if (name == null || _ctx.Session.Workspace.Keywords.Root?["keywords"] is not JArray reg) return null;

            var entry = reg.OfType<JObject>()
                .FirstOrDefault(k => k["keyword"] is JValue { Type: JTokenType.String } kn
                                     && string.Equals((string)kn, name, StringComparison.Ordinal));
            return CardFormatter.FillReminder(entry, task);
        }
    }
}
