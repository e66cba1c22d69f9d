using System;
using EltaTia.Client.Unity.UI;
using EltaTia.Creator.Session;
using Newtonsoft.Json.Linq;
using UnityEngine.UIElements;

namespace EltaTia.Client.Unity.Creator
{
    /// <summary>Minimal stand-ins the shell-composition pass swaps out: it builds, registers its paths and refreshes.
    /// Kept deliberately trivial so the final shell can replace them without fighting their behaviour.</summary>
    internal sealed class SlotSection : ICreatorSection
    {
        public SlotSection(string titleKey, params string[] paths)
        {
            TitleKey = titleKey;
            // The caller's array is kept as is; an explicit null gets past construction but fails
            // in Build's foreach.
            _paths = paths;
        }

        public string TitleKey { get; }

        public VisualElement Build(CreatorScreenContext ctx)
        {
            var root = Ui.Box("cr-slot");
            Ui.Label(ctx.Text.Get("creator.slotPending"), "text muted", root);
            // Every path maps to this one box, so a lookup of any of them lands here.
            foreach (var path in _paths) ctx.Fields.Register(path, root);
            return root;
        }

        public void Refresh() { }
        private readonly string[] _paths;
    }

    /// <summary>Stand-in for the mode strip's removed Keywords mode: shown in the keywords column of the padded rules panel (§74) —
    /// swapped with KeywordPanel (or the mode's own UI) in the final wiring by the same assembly that replaces the other slots.</summary>
    internal sealed class SlotKeywordPanel : ICreatorKeywordPanel
    {
        public VisualElement Build(CreatorScreenContext ctx)
        {
            var root = Ui.Box("cr-slot cr-keyword-slot");
            Ui.Label(ctx.Text.Get("creator.mode.keywords"), "cr-section-title", root);
            Ui.Label(ctx.Text.Get("creator.slotPending"), "text muted", root);
            return root;
        }

        public void Refresh() { }
        /// <summary>
        /// Any target is ignored.
        /// </summary>
        public void Reveal(RevealTarget target) { }
    }

    /// <summary>Stand-in art row for Basic Data: shows the artRef; replaced by the art shortcut/file
    /// integration pass (§48) — kept trivial on purpose.</summary>
    internal sealed class SlotArtRow : ICreatorArtRow
    {
        public VisualElement Build(CreatorScreenContext ctx)
        {
            _ctx = ctx;
            _value = new Label();
            _value.AddToClassList("cr-value");
            return _value;
        }

        public void Refresh()
        {
            // Refresh must follow Build, because _ctx and _value are only set there. artRef is
            // shown only when it is a JSON string; a missing Card, a missing key or any other
            // token type counts as none.
            var artRef = (_ctx.Card?["artRef"] as JValue)?.Type == JTokenType.String ? (string)(_ctx.Card["artRef"] as JValue) : null;
            _value.text = string.IsNullOrEmpty(artRef) ? _ctx.Text.Get("creator.artNone") : artRef;
        }

        private CreatorScreenContext _ctx;
        private Label _value;
    }
}
