/*
 * Renders card details into a caller-supplied container, with CardDetailData as the payload. Show
 * takes one of two paths. When the data carries a Face and art isn't hidden, a reused CardPortrait
 * draws the face to a texture shown through a single reused Image, followed by hints, stats,
 * status and reminders. Otherwise ShowAsText builds labels and an art box. Clear, ShowText and
 * Show each empty the container first; floating mode wraps groups in boxes and makes the whole
 * tree ignore pointer input.
 */
using System.Collections.Generic;
using EltaTia.Client.Presentation;
using EltaTia.Client.Unity.Board;
using EltaTia.Core.Data;
using UnityEngine;
using UnityEngine.UIElements;

namespace EltaTia.Client.Unity.UI
{
    // 卡片详情的载荷：游戏里把卡身与动态值拼好后交给它；图鉴则只填卡身。
    public sealed class CardDetailData
    {
        public string ArtRef;
        public CardAttribute Attribute;
        public string Name = "";
        public string TypeLine = "";
        /// <summary>
        /// May be null or empty; both mean no stat rows.
        /// </summary>
        public IReadOnlyList<string> Stats;
        public bool Hurt;
        public IReadOnlyList<string> Status = new string[0];
        public string RulesText = "";
        public bool RulesTextIsSuggestion;
        public string SuggestionMarker;
        public IReadOnlyList<string> Reminders = new string[0];
        public string Flavor;
        public bool HideArt;
        public IReadOnlyList<int> StatChanges;                // 比基础数值真实变化的项
        public CardFaceData Face;                             // 纯渲染值；有了它详情就走实时卡面
        public string OverflowHint;                           // 放不下时提示看大图
    }

    // 全站统一的卡片详情面板。只负责渲染，不碰规则/状态机。
    public sealed class CardDetailView : System.IDisposable
    {
        public const string EmptyText = "—";
        /// <summary>
        /// Base width passed through CardPortrait.ScaledWidth before the portrait is created or
        /// resized.
        /// </summary>
        public const int PortraitWidth = 600;

        /// <summary>
        /// Supplied by the caller; every display method clears and refills it.
        /// </summary>
        private readonly VisualElement _container;

        // 实时绘制的卡面，详情头部用它。
        private CardPortrait _portrait;
        /// <summary>
        /// Created on the first face render and reused by later Shows.
        /// </summary>
        private Image _image;
        // 原版大图；为空则无图（测试或资源缺失时）。
        public System.Func<string, Texture2D> ArtLoader { get; set; } = LoadArtFromResources;

        public CardDetailView(VisualElement container)
        {
            _container = container ?? throw new System.ArgumentNullException(nameof(container));
        }

        public VisualElement Container => _container;

        // 浮层布局：面板内所有元素都不接收点击。
        public bool Floating { get; set; }

        public CardPortrait Portrait => _portrait;

        // 上一次 Show 的卡面文字是否放不下。
        public bool TextOverflow { get; private set; }

        // 当前挂在容器里的卡图；不在容器里则为空。
        public Image CardImage =>
            _image != null && _image.parent == _container ? _image : null;

        // 全站统一从这里取原版大图；图鉴与详情走同一路径。
        public static Texture2D LoadArtFromResources(string artRef)
        {
            // Looks up artRef under the Resources path "EltaTia/Art/"; a null or empty reference
            // returns null without a lookup.
            return string.IsNullOrEmpty(artRef) ? null : Resources.Load<Texture2D>("EltaTia/Art/" + artRef);
        }

        /// <summary>
        /// True only when the container holds just one label whose text is the placeholder that
        /// Clear adds.
        /// </summary>
        public bool IsEmpty => _container.childCount == 1
                               && _container[0] is Label { text: EmptyText };

        public void Clear()
        {
            _container.Clear();
            TextOverflow = false;
            Ui.Label(EmptyText, "detail-text muted", _container);
        }

        // 只显示一行文字；先清空容器。
        public void ShowText(string text)
        {
            _container.Clear();
            TextOverflow = false;
            // In floating mode the label sits inside a light panel box instead of directly in the
            // container.
            Ui.Label(text, "detail-name", Floating ? Ui.Box("panel-light", _container) : _container);
            if (Floating) Passive(_container);
        }

        // 每次调用先清空容器再重建。
        public void Show(CardDetailData d)
        {
            _container.Clear();
            TextOverflow = false;
            // A missing face, or hidden art, falls back to the label layout.
            if (d.Face == null || d.HideArt)
            {
                ShowAsText(d);
                return;
            }

            // 卡面没带插画时按引用补上。
            var f = d.Face;
            if (f.Art == null && !string.IsNullOrEmpty(d.ArtRef))
                f.Art = ArtLoader?.Invoke(d.ArtRef);

            var width = CardPortrait.ScaledWidth(PortraitWidth);
            if (_portrait == null)
                _portrait = CardPortrait.Create(width);
            _portrait.EnsureWidth(width);
            _portrait.Show(f);
            // Read from the portrait after it renders, so the overflow hint below reflects this
            // card.
            TextOverflow = _portrait.Face.TextOverflow;
            // Re-adds the shared Image, which the Clear above detached.
            _container.Add(CardImageFor(d.Name));

            // Floating mode groups everything under the image into one info box; otherwise items
            // go straight into the container.
            var info = Floating ? Ui.Box("detail-float-info", _container) : _container;

            // 文字放不下时先给出提示，排在其他内容之前。
            if (TextOverflow && !string.IsNullOrEmpty(d.OverflowHint))
                Ui.Label(d.OverflowHint, "detail-overflow", info);

            // 规则文字只是建议值时在这里打标。
            if (d.RulesTextIsSuggestion && !string.IsNullOrEmpty(d.SuggestionMarker))
                Ui.Label(d.SuggestionMarker, "detail-suggestion-marker", info);

            if (HasStats(d) || d.Status.Count > 0)
            {
                // When floating, stat rows and status lines share one panel.
                var values = Floating ? Ui.Box("panel-light detail-values", info) : info;
                if (HasStats(d))
                    StatRows.Build(d.Stats, true, d.Hurt, values, d.StatChanges).AddToClassList("detail-stats");
                foreach (var s in d.Status) Ui.Label(s, "detail-status", values);
            }
            foreach (var r in d.Reminders) Reminder(r, Floating ? Ui.Box("panel-light", info) : info);
            // Runs last so the boxes added above are covered too.
            if (Floating) Passive(_container);
        }

        private static void Reminder(string text, VisualElement parent)
        {
            // 「关键词：解释」；冒号前是认得的关键词时配图标，
            // 认不得的留作普通行。
            var head = text.IndexOf(':');
            var icon = head > 0 ? CardParts.Shared.KeywordIcon(KeywordBadges.IconId(text.Substring(0, head))) : null;
            if (icon == null)
            {
                Ui.Label(text, "detail-reminder", parent);
                return;
            }

            var row = Ui.Box("detail-reminder-row", parent);
            Ui.Box("detail-reminder-icon", row).style.backgroundImage = new StyleBackground(icon);
            Ui.Label(text, "detail-reminder", row);
        }

        private static bool HasStats(CardDetailData d)
        {
            return d.Stats != null && d.Stats.Count > 0;
        }

        private static void Passive(VisualElement root)
        {
            // Sets picking to Ignore on every element the query returns, so pointer events pass
            // through the panel.
            root.Query().ForEach(e => e.pickingMode = PickingMode.Ignore);
        }

        // 卡图只配置一次，之后复用；每次只换纹理与悬浮名。
        private Image CardImageFor(string name)
        {
            if (_image == null)
            {
                // Configured on first use only, so the geometry callback is registered once.
                _image = new Image { scaleMode = ScaleMode.ScaleToFit };
                _image.AddToClassList("detail-card");
                _image.RegisterCallback<GeometryChangedEvent>(_ =>
                {
                    var w = _image.resolvedStyle.width;
                    var t = _image.image;
                    if (t != null && w > 0 && !float.IsNaN(w))
                        _image.style.height = w * t.height / t.width;
                });
            }
            _image.image = _portrait.Texture;
            _image.tooltip = name ?? "";
            // 换完纹理标脏，确保重绘。
            _image.MarkDirtyRepaint();
            return _image;
        }

        // 卡面一并释放。
        public void Dispose()
        {
            if (_portrait == null) return;
            // Destroy only works in play mode; in edit mode the object must be removed with
            // DestroyImmediate.
            if (Application.isPlaying) Object.Destroy(_portrait.gameObject);
            else Object.DestroyImmediate(_portrait.gameObject);
            // Cleared so the next Show creates a fresh portrait.
            _portrait = null;
        }

        private void ShowAsText(CardDetailData d)
        {
            Ui.Label(d.Name ?? "", "detail-name", _container);
            Ui.Label(d.TypeLine ?? "", "detail-type", _container);

            // 不隐藏插画时画插画，缺图则画属性占位。
            if (!d.HideArt) Art(d);

            if (HasStats(d))
                StatRows.Build(d.Stats, true, d.Hurt, _container, d.StatChanges).AddToClassList("detail-stats");
            foreach (var s in d.Status) Ui.Label(s, "detail-status", _container);

            if (!string.IsNullOrEmpty(d.RulesText))
            {
                // The marker goes before the rules text; a suggestion also gets a modifier class
                // on the rules label even without a marker.
                if (d.RulesTextIsSuggestion && !string.IsNullOrEmpty(d.SuggestionMarker))
                    Ui.Label(d.SuggestionMarker, "detail-suggestion-marker", _container);
                var rules = Ui.Label(d.RulesText, "detail-text", _container);
                if (d.RulesTextIsSuggestion) rules.AddToClassList("detail-text--suggestion");
            }
            foreach (var r in d.Reminders) Reminder(r, _container);
            if (!string.IsNullOrEmpty(d.Flavor))
                Ui.Label("„" + d.Flavor + "“", "detail-reminder muted", _container);
        }

        private void Art(CardDetailData d)
        {
            var box = Ui.Box("detail-art", _container);
            // A missing reference or a null loader leads to the placeholder.
            var tex = string.IsNullOrEmpty(d.ArtRef) ? null : ArtLoader?.Invoke(d.ArtRef);
            if (tex != null)
            {
                box.style.backgroundImage = tex;
                return;
            }

            box.AddToClassList("detail-art--placeholder");
            // The placeholder letter is "L" for Light and "D" for every other attribute, tinted
            // gold or purple at 35% alpha.
            var symbol = Ui.Label(d.Attribute == CardAttribute.Light ? "L" : "D",
                "detail-art-symbol", box);
            symbol.style.color = d.Attribute == CardAttribute.Light
                ? new Color(1f, 0.85f, 0.45f, 0.35f)
                : new Color(0.7f, 0.55f, 1f, 0.35f);
        }
    }
}
