/*
 * Builds an in-game heads-up display in UI Toolkit and keeps it current as the caller pushes game
 * state into it. The constructor creates every widget once, under one root, in a fixed order.
 * Later siblings draw over earlier ones, so the dialog layer, the menu layer and the overlay sit
 * above the board-facing widgets. Callers then feed it through setters for the header, player
 * plates, prompt, buttons, cascade, log and card detail. They must call Tick every frame, because
 * Tick is what expires the banner, carries out a delayed detail hide and pulses the plates. The
 * detail dock has a two-stage hide: HideDetail only arms a deadline, Tick applies it, and
 * ShowDetail or ClearDetail cancel it. All timing uses unscaled time, so a zero time scale does
 * not freeze these effects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Client.Data;
using EltaTia.Client.Presentation;
using EltaTia.Client.Unity.Board;
using EltaTia.Client.Unity.UI;
using EltaTia.Core;
using EltaTia.Core.Data;
using EltaTia.Core.Effects;
using EltaTia.Core.Views;
using UnityEngine;
using UnityEngine.UIElements;

namespace EltaTia.Client.Unity.Game
{
    /// <summary>
    /// The heads-up display during a game: turn and step, whose turn it is, player plates,
    /// the cascade dock, the floating card-detail dock, the sliding battle log, and the current
    /// decision surface (a dialog plus the context action menu). Every widget is built in code
    /// and styled through the stylesheet's classes.
    /// </summary>
    public sealed class Hud
    {
        /// <summary>
        /// Upper bound on lines kept in the log; AppendLog removes the oldest lines beyond it.
        /// </summary>
        public const int MaxLogLines = 300;
        /// <summary>
        /// SetCascade draws at most this many of the newest cascade entries and adds a "more" label
        /// for the rest.
        /// </summary>
        public const int CascadeCards = 5;
        /// <summary>How long the cursor may be off a card before its detail is put away — a beat of grace
        /// for crossing the gap between the cascade and the dock without it blinking.</summary>
        public const float DetailHideDelay = 0.15f;
        /// <summary>
        /// Source of every localized string here; keys are looked up at the time each widget is
        /// built, some with format arguments.
        /// </summary>
        private readonly TextTable _t;
        /// <summary>
        /// Not readonly because SetKeywords can replace it; ShowDetail reads it at call time, so
        /// only details shown after a swap use the new library.
        /// </summary>
        private KeywordLibrary _keywords;

        /// <summary>
        /// Raised by the corner menu button; the null-conditional call means having no subscriber
        /// is harmless.
        /// </summary>
        public event Action MenuRequested;

        public void SetKeywords(KeywordLibrary keywords)
        {
            _keywords = keywords;
        }

        private readonly VisualElement _root;
        private readonly VisualElement _detail;
        private readonly VisualElement _actions;
        private readonly VisualElement _cascade;
        /// <summary>
        /// Render targets for cascade portraits, one per shown slot index; the list grows on
        /// demand, is reused across SetCascade calls and is never shrunk.
        /// </summary>
        private readonly List<CardPortrait> _cascadePortraits = new List<CardPortrait>();
        private readonly VisualElement _overlay;
        private readonly VisualElement _overlayContent;
        private readonly VisualElement _dialogLayer;
        private readonly VisualElement _menuLayer;
        private readonly VisualElement _logPanel;
        private readonly VisualElement _steps;
        private readonly VisualElement _turnHead;
        private readonly Label _turn;
        private readonly Label _stepName;
        private readonly Label _who;
        private readonly Label _prompt;
        private readonly Label _bannerText;
        private readonly VisualElement _banner;
        private readonly ScrollView _log;
        private readonly CardDetailView _detailView;
        private readonly HudPlate _ownPlate;
        private readonly HudPlate _opponentPlate;
        /// <summary>
        /// Backdrop inside the overlay; shown for the handover screen and hidden for the game-over
        /// panel.
        /// </summary>
        private readonly MenuBackdrop _overlayBackdrop;
        /// <summary>
        /// Base portrait width in cascade slots, passed through CardPortrait.ScaledWidth before
        /// use.
        /// </summary>
        private const int CascadeWidth = 192;
        /// <summary>
        /// Unscaled time at which the banner expires; zero means no banner is pending.
        /// </summary>
        private float _bannerUntil;
        /// <summary>
        /// Unscaled time at which the detail dock gets hidden; -1 means no hide is pending.
        /// </summary>
        private float _detailHideAt = -1f;
        private bool _detailRight;
        /// <summary>
        /// Kept so the exact delegate registered on the overlay can be unregistered in EndHandover;
        /// null while no handover is active.
        /// </summary>
        private EventCallback<PointerDownEvent> _handoverClick;

        public Hud(VisualElement root, TextTable text, KeywordLibrary keywords)
        {
            _t = text;
            _keywords = keywords;
            // Everything the HUD owns hangs off this one element, so SetVisible can show or hide
            // all of it at once.
            _root = Ui.Deco("hud", root);
            Ui.Deco("vignette-layer vignette", _root);

            _opponentPlate = new HudPlate(_root, opponent: true, text);
            _ownPlate = new HudPlate(_root, opponent: false, text);

            _cascade = Ui.Deco("cascade", _root);

            _detail = Ui.Deco("detail-float detail-float--hidden", _root);
            _detailView = new CardDetailView(_detail) { Floating = true };

            _turnHead = Ui.Deco("turn-head", _root);
            var corner = Ui.Deco("turn-corner", _root);
            _turn = Ui.Label("", "turn-number", _turnHead);
            _stepName = Ui.Label("", "turn-step-name", _turnHead);
            _steps = Ui.Deco("step-track", _turnHead);
            _who = Ui.Label("", "turn-who", corner);
            // Ignoring picking lets pointer events pass through the label to whatever lies beneath
            // it.
            _who.pickingMode = PickingMode.Ignore;
            _prompt = Ui.Label("", "prompt panel-light", corner);
            _actions = Ui.Deco("turn-buttons", corner);

            Ui.IconButton(_t.Get("hud.menu"), "icon-menu", () => MenuRequested?.Invoke(), "hud-corner-btn hud-menu-btn", _root);
            Ui.IconButton(_t.Get("hud.log"), "icon-log", ToggleLog, "hud-corner-btn hud-log-btn", _root);
            _logPanel = Ui.Panel("log-panel", _root);
            Ui.Label(_t.Get("hud.log"), "log-title", _logPanel);
            Ui.Divider(_logPanel);
            _log = new ScrollView();
            _log.AddToClassList("log");
            _logPanel.Add(_log);
            // The log starts closed, so LogOpen is false and ShowDetail keeps the dock on its
            // default side.
            Ui.Show(_logPanel, false);

            _banner = Ui.Deco("banner banner--hidden", _root);
            _bannerText = Ui.Label("", "banner-text", _banner);
            _bannerText.pickingMode = PickingMode.Ignore;
            Ui.Deco("banner-rule divider", _banner);

            // The dialog and menu layers are separate containers, so HideDialog and HideActionMenu
            // clear only their own layer; the menu layer is added later and draws above dialogs.
            _dialogLayer = Ui.Deco("hud-layer", _root);
            _menuLayer = Ui.Deco("hud-layer", _root);

            _overlay = Ui.Box("overlay", _root);
            _overlayBackdrop = new MenuBackdrop(_overlay);
            _overlayContent = Ui.Deco("hud-layer overlay-content", _overlay);
            // The overlay starts hidden; ShowHandover and ShowGameOver fill its content and show
            // it.
            Ui.Show(_overlay, false);

            // Starts with an empty, hidden detail dock and a blank decision area: no prompt,
            // buttons or cascade.
            ClearDetail();
            ClearDecision();
        }

        public void SetVisible(bool visible)
        {
            Ui.Show(_root, visible);
        }

        /// <summary>
        /// Reads the inline display style, so it reflects the last explicit show or hide rather
        /// than any stylesheet rule.
        /// </summary>
        public bool OverlayOpen => _overlay.style.display == DisplayStyle.Flex;
        /// <summary>
        /// A dialog counts as open while the dialog layer has any child; HideDialog empties it.
        /// </summary>
        public bool DialogOpen => _dialogLayer.childCount > 0;
        public bool ActionMenuOpen => _menuLayer.childCount > 0;

        public bool LogOpen => _logPanel.style.display == DisplayStyle.Flex;

        public void Tick()
        {
            float now = Time.unscaledTime;
            // The zero check keeps an unarmed banner from being cleared again on every frame.
            if (_bannerUntil > 0f && now > _bannerUntil)
            {
                _bannerText.text = "";
                _bannerUntil = 0f;
                _banner.AddToClassList("banner--hidden");
            }

            // Only a deadline armed by HideDetail is acted on; ShowDetail and ClearDetail reset it
            // to -1 first.
            if (_detailHideAt > 0f && now > _detailHideAt)
            {
                _detailHideAt = -1f;
                _detail.AddToClassList("detail-float--hidden");
            }

            // Sine pulse of the player plates, between 0.5 and 1 over a 2.6 second period.
            float level = 0.75f + 0.25f * Mathf.Sin(now * 2f * Mathf.PI / 2.6f);
            // Both plates get the same level each frame, so they pulse in step. For example, at
            // time 0 the level is 0.75, at 0.65 s (a quarter period) it is 1.0, and at 1.95 s it
            // is 0.5.
            _ownPlate.Pulse(level);
            _opponentPlate.Pulse(level);
        }

        public void SetPlayers(PlayerPlate own, PlayerPlate opponent)
        {
            _ownPlate.Set(own);
            _opponentPlate.Set(opponent);
        }

        /// <summary>
        /// Immediate removal, unlike HideDetail: it empties the view, cancels any pending hide and
        /// hides the dock in the same call.
        /// </summary>
        public void ClearDetail()
        {
            _detailView.Clear();
            _detailHideAt = -1f;
            _detail.AddToClassList("detail-float--hidden");
        }

        /// <summary>Hovered card lost. The dock goes after a beat rather than at once, so the cursor
        /// crossing the gap between the cascade and the detail never blinks it.</summary>
        public void HideDetail()
        {
            // Arms a deadline only when none is pending and the dock is visible, so repeated calls
            // never push it later. For example, a call at 10.00 s sets 10.15 s, a second call at
            // 10.05 s leaves 10.15 s, and a ShowDetail at 10.10 s cancels the hide.
            if (_detailHideAt < 0f && !_detail.ClassListContains("detail-float--hidden"))
            {
                _detailHideAt = Time.unscaledTime + DetailHideDelay;
            }
        }

        /// <summary>
        /// Resets the who line, prompt, action buttons and cascade; the dialog and menu layers are
        /// left alone.
        /// </summary>
        public void ClearDecision()
        {
            _who.text = "";
            SetPrompt("");
            _actions.Clear();
            _cascade.Clear();
        }

        // ---------- test accessors ----------

        internal bool DetailIsEmpty => _detailView.IsEmpty;
        /// <summary>The detail may be straddling a screen edge or mid-fade; what matters is that a card
        /// is showing now with no hide still pending.</summary>
        internal bool DetailShown => !_detail.ClassListContains("detail-float--hidden") && _detailHideAt < 0f;
        internal bool DetailOnRight => _detail.ClassListContains("detail-float--right");
        internal CardDetailView DetailViewForTests => _detailView;
        internal int ButtonCount => _actions.childCount;
        internal string PromptText => _prompt.text;
        internal string BannerText => _bannerText.text;
        internal VisualElement RootForTests => _root;
        internal VisualElement LogForTests => _log;
        internal VisualElement CascadeForTests => _cascade;
        internal HudPlate OwnPlateForTests => _ownPlate;
        internal HudPlate OpponentPlateForTests => _opponentPlate;
        /// <summary>
        /// Queries the live tree on each access and returns a new list every time.
        /// </summary>
        internal List<Button> DialogButtonsForTests => _dialogLayer.Query<Button>().ToList();
        internal List<Button> OverlayButtonsForTests => _overlay.Query<Button>().ToList();

        /// <summary>Shows a card's full detail in the floating dock. <paramref name="right"/> puts the
        /// dock on the right side; an open log does the same.</summary>
        public void ShowDetail(CardDefinition def, VisibleCard visible, bool right = false)
        {
            // Cancels a pending hide, so moving from one hovered card to another keeps the dock up
            // without a flicker.
            _detailHideAt = -1f;
            // The right side is also forced while the log is open, matching what ToggleLog does to
            // a dock that is already showing.
            _detailRight = right || LogOpen;
            _detail.EnableInClassList("detail-float--right", _detailRight);
            _detail.RemoveFromClassList("detail-float--hidden");
            // A missing definition means a face-down card: the dock shows only a placeholder text,
            // with no stats, status or reminders.
            if (def == null)
            {
                _detailView.ShowText(_t.Get("detail.faceDown"));
                return;
            }

            var text = CardFormatter.Describe(def, _keywords);
            var data = new CardDetailData
            {
                Name = text.Name,
                TypeLine = text.TypeLine,
                ArtRef = def.ArtRef,
                Attribute = def.Attribute,
                RulesText = text.RulesText,
                Flavor = text.Flavor,
                Face = CardFaceData.From(def, visible),
            };

            // Live stats are used only when the visible card and the printed definition both carry
            // a stat block; otherwise the printed values are shown.
            if (visible != null && visible.Stats.HasValue && def.Stats.HasValue)
            {
                var now = visible.Stats.Value;
                // With a current HP of 3 and a live maximum of 5, this shows "3 / 5"; a negative
                // maximum is shown as 0. Without a current HP it shows just the live HP.
                string hp = visible.CurrentHp.HasValue ? $"{visible.CurrentHp} / {Math.Max(0, now.Hp)}" : now.Hp.ToString();
                data.Stats = new[] { now.Atk.ToString(), now.Def.ToString(), hp };
                // Hurt is set only when a current HP exists and is below the live maximum.
                data.Hurt = visible.CurrentHp.HasValue && visible.CurrentHp.Value < now.Hp;
                // Direction of each stat's change from the printed value.
                var printed = def.Stats.Value;
                // Each entry is -1, 0 or +1, in ATK, DEF, HP order to match Stats. For example,
                // printed 3/2/6 against live 5/2/4 gives +1, 0, -1.
                data.StatChanges = new[] { Math.Sign(now.Atk - printed.Atk), Math.Sign(now.Def - printed.Def), Math.Sign(now.Hp - printed.Hp) };
            }
            else
            {
                // StatValues yields null when the definition has no stat block.
                data.Stats = StatValues(def);
            }

            var status = new List<string>();
            // A face-down card in the soul slot is labelled as captured.
            if (visible != null && visible.Zone == Zone.SoulSlot && !visible.FaceUp)
            {
                status.Add(_t.Get("detail.captured"));
            }

            var attached = visible?.Status;
            if (attached != null)
            {
                // The bonus line appears only when at least one of the three values is non-zero,
                // and all three are signed, for example "+2 ATK, +0 DEF, -1 HP".
                if (attached.Bonus.Atk != 0 || attached.Bonus.Def != 0 || attached.Bonus.Hp != 0)
                {
                    status.Add($"Bonus: {Signed(attached.Bonus.Atk)} ATK, {Signed(attached.Bonus.Def)} DEF, {Signed(attached.Bonus.Hp)} HP");
                }
                foreach (var g in attached.Grants)
                {
                    // The label is chosen in order: the granted keyword, then the cannot-attack
                    // text, then signed ATK/DEF such as "+1/-1" when either is non-zero, and
                    // otherwise a generic effect text.
                    string label = g.Keyword ?? (g.CannotAttack ? _t.Get("detail.cannotAttack") : g.Stats.Atk != 0 || g.Stats.Def != 0 ? Signed(g.Stats.Atk) + "/" + Signed(g.Stats.Def) : _t.Get("detail.effect"));
                    // Each grant line ends with its localized duration.
                    status.Add($"{label} – {Duration(g.Duration)}");
                }
                if (attached.Negated)
                {
                    status.Add(_t.Get("detail.negated"));
                }
            }
            data.Status = status;

            // Reminders: the printed keywords first, then keywords granted by effects that the card
            // does not print.
            var keywords = text.Reminders.Select(r => r.Keyword).ToList();
            // Reminder lines are "Keyword: text", in the same order as the keyword list built
            // above.
            var reminders = text.Reminders.Select(r => $"{r.Keyword}: {r.Text}").ToList();
            if (attached != null)
            {
                // Skips keywords the card already prints, so only keywords that effects have added
                // get an extra reminder.
                foreach (var live in attached.Keywords.Where(k => !keywords.Contains(k)))
                {
                    reminders.Add($"{live}: {CardFormatter.Reminder(_keywords, live)}");
                }
            }
            data.Reminders = reminders;
            _detailView.Show(data);
        }

        /// <summary>ATK / DEF / HP from a card's printed stat block; null for a card that has none.</summary>
        public static string[] StatValues(CardDefinition def)
        {
            // The null-conditional access also covers a null definition, which likewise yields
            // null.
            var stats = def?.Stats;
            if (stats == null)
            {
                return null;
            }

            return new[] { stats.Value.Atk.ToString(), stats.Value.Def.ToString(), stats.Value.Hp.ToString() };
        }

        /// <summary>
        /// Zero and positive values get a plus sign: 0 becomes "+0" and -3 stays "-3".
        /// </summary>
        private static string Signed(int v) => v < 0 ? v.ToString() : "+" + v;

        /// <summary>
        /// Any duration not listed, including ones added to the enum later, falls to the
        /// while-on-field text.
        /// </summary>
        private string Duration(EffectDuration d)
        {
            return d switch
            {
                EffectDuration.ThisTurn => _t.Get("duration.thisTurn"),
                EffectDuration.UntilEndOfOpponentsNextTurn => _t.Get("duration.untilEndOfOpponentsNextTurn"),
                EffectDuration.WhileSourceActive => _t.Get("duration.whileSourceActive"),
                _ => _t.Get("duration.whileOnField"),
            };
        }

        public void ClearLog()
        {
            _log.Clear();
        }

        /// <summary>
        /// Lines starting with an em dash get the turn-separator style.
        /// </summary>
        public void AppendLog(IEnumerable<LogLine> lines)
        {
            foreach (var line in lines)
            {
                var label = Ui.Label(line.Text, "log-line", _log);
                if (line.Text.StartsWith("—"))
                {
                    label.AddToClassList("log-line--turn");
                }
            }

            // Trims from the front, so the newest lines survive. For example, 298 existing lines
            // plus 5 new ones gives 303, and the 3 oldest are removed.
            while (_log.contentContainer.childCount > MaxLogLines)
            {
                _log.contentContainer.RemoveAt(0);
            }

            // Scroll to the newest line once the new lines have been laid out.
            _log.schedule.Execute(() => _log.scrollOffset = new Vector2(0f, float.MaxValue));
        }

        /// <summary>
        /// Closing the log does not move a shown detail back; the next ShowDetail works out its
        /// side again.
        /// </summary>
        public void ToggleLog()
        {
            bool show = !LogOpen;
            Ui.Show(_logPanel, show);
            if (show)
            {
                // Deferred through the scheduler so the scroll applies after the panel has been
                // laid out; the very large offset lands on the newest line.
                _log.schedule.Execute(() => _log.scrollOffset = new Vector2(0f, float.MaxValue));
                // Move a shown detail to the right side while the log is open.
                if (!_detail.ClassListContains("detail-float--hidden"))
                {
                    // Only a visible dock is moved; a hidden one takes its side from ShowDetail
                    // the next time it appears.
                    _detail.AddToClassList("detail-float--right");
                }
            }
        }

        // ---------- turn and step ----------

        public void SetHeader(int turn, Step step, string turnPlayerName, bool viewersTurn, string priorityName)
        {
            // A turn of zero or less hides the turn number altogether.
            _turn.text = turn > 0 ? _t.Get("hud.turn", turn) : "";
            Ui.Show(_turn, turn > 0);

            // Only the three main steps get the step track; setup steps such as mulligan or leader
            // selection show a plain step name instead.
            bool inSteps = step == Step.Preparation || step == Step.Combat || step == Step.Emplacement;
            _steps.Clear();
            if (inSteps)
            {
                foreach (var s in new[] { Step.Preparation, Step.Combat, Step.Emplacement })
                {
                    // All three chips are always drawn, and only the current step gets the active
                    // class and the lit diamond.
                    var chip = Ui.Deco("step" + (s == step ? " step--active" : ""), _steps);
                    Ui.Deco(s == step ? "diamond-on" : "diamond-off", chip);
                    var name = Ui.Label(StepName(s), "step-name", chip);
                    name.pickingMode = PickingMode.Ignore;
                }
            }

            Ui.Show(_steps, inSteps);
            _stepName.text = inSteps ? "" : StepName(step);
            Ui.Show(_stepName, !inSteps);

            // Turn zero leaves the who line empty; otherwise it says whose turn it is, naming the
            // opponent when it is not the viewer's.
            _who.text = turn == 0 ? "" : viewersTurn ? _t.Get("hud.yourTurn") : _t.Get("hud.opponentTurn", turnPlayerName);
            if (priorityName != null)
            {
                // The priority holder is joined with a dot separator only when the turn part is
                // non-empty, so before turn one it stands alone.
                _who.text += (_who.text.Length > 0 ? "  ·  " : "") + _t.Get("hud.priorityHolder", priorityName);
            }

            // An empty who line is hidden rather than left as a blank element.
            Ui.Show(_who, _who.text.Length > 0);
        }

        /// <summary>
        /// Any step without an entry here shows its raw enum name.
        /// </summary>
        public string StepName(Step step)
        {
            return step switch
            {
                Step.Preparation => _t.Get("step.preparation"),
                Step.Combat => _t.Get("step.combat"),
                Step.Emplacement => _t.Get("step.emplacement"),
                Step.LeaderSelection => _t.Get("step.leaderSelection"),
                Step.KeepSelection => _t.Get("step.keepSelection"),
                Step.Mulligan => _t.Get("step.mulligan"),
                Step.SetupRecruit => _t.Get("step.setupRecruit"),
                Step.EscalationChoice => _t.Get("step.escalation"),
                _ => step.ToString(),
            };
        }

        // ---------- prompt, buttons, cascade ----------

        public void SetPrompt(string text)
        {
            // Null is treated as an empty string, so replacing null with "" does not count as a
            // change.
            bool changed = _prompt.text != (text ?? "");
            _prompt.text = text ?? "";
            Ui.Show(_prompt, !string.IsNullOrEmpty(text));
            // The float-in plays only when the prompt changes to non-empty text, so setting the
            // same prompt again does not replay it.
            if (changed && !string.IsNullOrEmpty(text))
            {
                Appear(_prompt);
            }
        }

        /// <summary>
        /// Rebuilds all buttons. Only the first button flagged Primary gets the primary style, and
        /// later ones fall back to small. For example, flags [true, true, false] give primary,
        /// small, small.
        /// </summary>
        public void SetButtons(IEnumerable<HudButton> buttons)
        {
            _actions.Clear();
            bool primarySet = false;
            foreach (var b in buttons)
            {
                // primarySet turns true after the first primary button, which keeps any later ones
                // from taking the style.
                bool primary = b.Primary && !primarySet;
                primarySet |= primary;
                Ui.Button(b.Label, b.OnClick, primary ? "btn btn-primary" : "btn btn-small", _actions);
            }
        }

        /// <summary>
        /// The cascade list is oldest-first, so drawing walks it from the end. For example, with 7
        /// entries, indices 6 to 2 are drawn in slots 0 to 4 and a "more" label counts the
        /// remaining 2.
        /// </summary>
        public void SetCascade(PlayerView view, Func<VisibleCard, string> name, Func<PlayerId, string> playerName, Func<VisibleCard, CardDefinition> definition = null)
        {
            _cascade.Clear();
            // A null cascade counts as empty; an empty one leaves the area blank, without even a
            // title.
            var cascade = view.Cascade ?? Array.Empty<CascadeEntryView>();
            if (cascade.Count == 0)
            {
                return;
            }

            var title = Ui.Label(_t.Get("hud.cascade"), "cascade-title", _cascade);
            title.pickingMode = PickingMode.Ignore;
            for (int shown = 0, i = cascade.Count - 1; i >= 0 && shown < CascadeCards; i--, shown++)
            {
                var entry = cascade[i];
                var card = Ui.Box("cascade-entry", _cascade);
                // Only the newest entry, which is always slot 0, is marked as the top.
                if (i == cascade.Count - 1)
                {
                    card.AddToClassList("cascade-entry--top");
                }

                // A negated entry is styled as such and says so.
                if (entry.Negated)
                {
                    card.AddToClassList("cascade-entry--negated");
                }

                var text = Ui.Deco("cascade-text panel-light", card);
                // The effect name is added after the card name only when the entry carries an
                // effect key.
                var label = Ui.Label(string.IsNullOrEmpty(entry.EffectKey) ? name(entry.Card) : $"{name(entry.Card)} – {CardFormatter.EffectName(entry.EffectKey)}", "cascade-effect", text);
                label.pickingMode = PickingMode.Ignore;
                var who = Ui.Label(playerName(entry.Controller), "cascade-player", text);
                who.pickingMode = PickingMode.Ignore;
                if (entry.Negated)
                {
                    var negated = Ui.Label(_t.Get("cascade.negated"), "cascade-negated", text);
                    negated.pickingMode = PickingMode.Ignore;
                }

                // The card itself, rendered as a portrait over a glow.
                var face = Ui.Deco("cascade-card", card);
                Ui.Deco("cascade-card-glow", face);
                // The definition lookup is optional; without it, or when it returns null, the
                // entry has no portrait and does not open the detail on hover.
                var printed = definition?.Invoke(entry.Card);
                if (printed != null)
                {
                    var portrait = new Image
                    {
                        image = CascadePortrait(shown, printed, entry.Card),
                        scaleMode = ScaleMode.ScaleToFit,
                        pickingMode = PickingMode.Ignore,
                    };
                    portrait.style.width = Length.Percent(100);
                    portrait.style.height = Length.Percent(100);
                    face.Add(portrait);
                    // Hovering the cascade card puts the detail dock up, and leaving it puts the dock away.
                    var hovered = entry.Card;
                    // Hovering shows the printed definition together with this entry's visible
                    // card, so live stats and status appear in the dock.
                    card.RegisterCallback<PointerEnterEvent>(_ => ShowDetail(printed, hovered));
                    card.RegisterCallback<PointerLeaveEvent>(_ => HideDetail());
                    // A card removed from the panel while under the cursor still starts the
                    // delayed hide, so the dock is not left up.
                    card.RegisterCallback<DetachFromPanelEvent>(_ => HideDetail());
                }

                // Entries float in 40 ms apart: slot 0 starts after 16 ms and slot 4 after 176 ms.
                Appear(card, shown * 40);
            }

            if (cascade.Count > CascadeCards)
            {
                var more = Ui.Label(_t.Get("hud.cascadeMore", cascade.Count - CascadeCards), "cascade-more", _cascade);
                more.pickingMode = PickingMode.Ignore;
            }
        }

        /// <summary>
        /// Each slot's render target is created once and then resized and redrawn, so the texture
        /// returned for a slot is the same object on every call.
        /// </summary>
        private Texture CascadePortrait(int index, CardDefinition def, VisibleCard visible)
        {
            // One portrait per shown slot, kept between calls and resized to the current scaled width.
            int width = CardPortrait.ScaledWidth(CascadeWidth);
            while (_cascadePortraits.Count <= index)
            {
                _cascadePortraits.Add(CardPortrait.Create(width));
            }

            _cascadePortraits[index].EnsureWidth(width);
            var face = CardFaceData.From(def, visible);
            // When the face data has no art but the definition names some, the art is loaded from
            // resources instead.
            if (face.Art == null && !string.IsNullOrEmpty(def.ArtRef))
            {
                face.Art = CardDetailView.LoadArtFromResources(def.ArtRef);
            }

            _cascadePortraits[index].Show(face);
            return _cascadePortraits[index].Texture;
        }

        // ---------- overlays ----------

        public void ShowHandover(string playerName, Action onConfirm)
        {
            // The overlay content is rebuilt on every show; any earlier handover or game-over
            // content is discarded.
            _overlayContent.Clear();
            Ui.Show(_overlayBackdrop.Root, true);
            var column = Ui.Box("handover-column", _overlayContent);
            Ui.Label(_t.Get("handover.title", playerName), "handover-title", column);
            Ui.Divider(column);
            Ui.Label(_t.Get("handover.hint", playerName), "handover-hint", column);
            Ui.Button(_t.Get("hud.ok"), onConfirm, "btn btn-primary", column);
            // Registered on the whole overlay, so a pointer press anywhere on it also confirms the
            // handover.
            _handoverClick = _ => onConfirm();
            _overlay.RegisterCallback(_handoverClick);
            _overlay.AddToClassList("overlay--handover");
            Ui.Show(_overlay, true);
            Appear(column);
        }

        public void ShowGameOver(string title, string reason, Action onRematch, Action onMenu, string menuLabel = null)
        {
            _overlayContent.Clear();
            Ui.Show(_overlayBackdrop.Root, false);
            // Ends any handover first, so the overlay-wide confirm click is no longer active under
            // the game-over panel.
            EndHandover();
            var panel = Ui.Panel("dialog game-over", _overlayContent);
            Ui.Label(title, "game-over-title", panel);
            Ui.Divider(panel);
            Ui.Label(reason, "game-over-reason", panel);
            var row = Ui.Box("game-over-buttons", panel);
            // With no rematch action, only the menu button appears.
            if (onRematch != null)
            {
                Ui.Button(_t.Get("gameOver.rematch"), onRematch, "btn btn-primary", row);
            }

            // A caller-given label replaces the default menu text.
            Ui.Button(menuLabel ?? _t.Get("gameOver.menu"), onMenu, "btn", row);
            Ui.Show(_overlay, true);
            Appear(panel);
        }

        public void HideOverlay()
        {
            // Ending the handover unregisters the overlay-wide click; the content stays in place
            // until the next show clears it.
            EndHandover();
            Ui.Show(_overlay, false);
        }

        private void EndHandover()
        {
            if (_handoverClick != null)
            {
                _overlay.UnregisterCallback(_handoverClick);
                _handoverClick = null;
            }

            // The handover class is removed even when no click handler was registered.
            _overlay.RemoveFromClassList("overlay--handover");
        }

        // ---------- options dialog ----------

        public void ShowOptionsDialog(string prompt, IReadOnlyList<HudOption> options, IEnumerable<HudButton> extraButtons = null)
        {
            // Clears any current dialog first, so at most one dialog is open at a time.
            HideDialog();
            var layer = Ui.Box("overlay dialog-layer", _dialogLayer);
            var panel = Ui.Panel("dialog", layer);
            Ui.Label(prompt, "subtitle", panel);
            Ui.Divider(panel);
            if (options.Count > 0)
            {
                var row = Ui.Box("option-row", panel);
                foreach (var o in options)
                {
                    // Label and hover share one button, so a stats card can show both its name and
                    // its live stat rows and still be one clickable option.
                    var button = Ui.Button(o.Sub == null ? o.Label : o.Label + "\n" + o.Sub, o.OnClick, o.Marked ? "btn btn-primary option-card" : "btn option-card", row);
                    // A stats option drops its text and is rebuilt as a name label plus stat rows;
                    // its children ignore picking so every click lands on the button.
                    if (o.Stats != null)
                    {
                        button.text = "";
                        button.AddToClassList("option-card--stats");
                        Ui.Label(o.Label, "option-name", button);
                        StatRows.Build(o.Stats, false, false, button);
                        button.Query<VisualElement>().Where(e => e != button).ForEach(e => e.pickingMode = PickingMode.Ignore);
                    }

                    if (o.OnHover != null)
                    {
                        // The hover action comes from the caller, while leaving or detaching uses
                        // the delayed HideDetail, the same as cascade cards.
                        button.RegisterCallback<PointerEnterEvent>(_ => o.OnHover());
                        button.RegisterCallback<PointerLeaveEvent>(_ => HideDetail());
                        button.RegisterCallback<DetachFromPanelEvent>(_ => HideDetail());
                    }
                }
            }

            if (extraButtons != null)
            {
                var actions = Ui.Box("dialog-buttons", panel);
                foreach (var b in extraButtons)
                {
                    // Unlike SetButtons, every extra button flagged Primary gets the primary
                    // style.
                    Ui.Button(b.Label, b.OnClick, b.Primary ? "btn btn-primary" : "btn", actions);
                }
            }

            Appear(panel);
        }

        /// <summary>
        /// The slider starts at min, and the OK button passes its current value to onPick; the
        /// button does not close the dialog itself.
        /// </summary>
        public void ShowNumberDialog(string prompt, int min, int max, Action<int> onPick)
        {
            HideDialog();
            var layer = Ui.Box("overlay dialog-layer", _dialogLayer);
            var panel = Ui.Panel("dialog", layer);
            Ui.Label(prompt, "subtitle", panel);
            Ui.Divider(panel);
            var slider = new SliderInt(min, max) { value = min, showInputField = true };
            panel.Add(slider);
            Ui.Button(_t.Get("hud.ok"), () => onPick(slider.value), "btn btn-primary", panel);
            Appear(panel);
        }

        public void HideDialog()
        {
            _dialogLayer.Clear();
        }

        // ---------- context action menu (floats at a screen position) ----------

        public void ShowActionMenu(Vector2 screenPos, IReadOnlyList<HudButton> items)
        {
            // Any earlier menu is removed first, so only one context menu exists at a time.
            HideActionMenu();
            var panel = _root.panel;
            // Screen positions count y from the bottom, while panel coordinates count from the
            // top, so y is flipped before conversion; with no panel attached, the menu falls back
            // to the panel origin.
            var local = panel != null ? RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPos.x, Screen.height - screenPos.y)) : Vector2.zero;
            var menu = Ui.Box("action-menu panel-light compact", _menuLayer);
            // The menu sits a little right of and above the click.
            menu.style.left = local.x + 16f;
            // The menu's top-left corner sits 16 units right of the click and 20 units above it.
            menu.style.top = local.y - 20f;
            foreach (var item in items)
            {
                Ui.Button(item.Label, item.OnClick, item.Primary ? "btn btn-small btn-primary" : "btn btn-small", menu);
            }

            // The menu floats in like the dialogs.
            Appear(menu);
        }

        public void HideActionMenu()
        {
            _menuLayer.Clear();
        }

        // ---------- banner ----------

        public void Banner(string text, float seconds)
        {
            // A new banner replaces the current one and restarts its timer.
            _bannerText.text = text;
            // The duration has a floor of 0.3 s; for example, Banner(text, 0) still stays up for
            // 0.3 s.
            _bannerUntil = Time.unscaledTime + Mathf.Max(0.3f, seconds);
            _banner.RemoveFromClassList("banner--hidden");
        }

        /// <summary>Float-in: the element starts in its "appear--from" state and leaves it after
        /// sixteen milliseconds plus the given delay, so the stylesheet's transition plays once.</summary>
        private static void Appear(VisualElement e, long delayMs = 0)
        {
            e.AddToClassList("appear");
            e.AddToClassList("appear--from");
            e.schedule.Execute(() => e.RemoveFromClassList("appear--from")).ExecuteLater(16 + delayMs);
        }
    }
}
