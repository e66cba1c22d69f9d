/*
 * Builds and switches the pre-match UI Toolkit pages (main menu, game setup, settings, message
 * card and an online page) under one host element. The constructor creates every page once and
 * hides them. Each Show method clears its page, rebuilds the children from the TextTable strings
 * and the current settings, then calls Open so that only that page and the host are visible. Setup
 * choices leave through events, most notably StartRequested carrying a GameSetup that the
 * controls' callbacks keep updating, while settings pages write straight into the ClientSettings
 * given to Configure. Configure has to run before ShowSettings, which reads the settings model
 * without a null check, and before the setup buttons, which pass the stored deck list on.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using EltaTia.Bot;
using EltaTia.Client.Data;
using EltaTia.Client.Presentation;
using EltaTia.Client.Unity.App;
using EltaTia.Client.Unity.Board;
using EltaTia.Core.Data;

namespace EltaTia.Client.Unity.UI
{
    /// <summary>The pre-match menus: title, Hotseat setup, and settings.</summary>
    public sealed class MenuScreens
    {
        /// <summary>
        /// Fixed logo width; the height is scaled from the texture's aspect ratio, e.g. a 1280×400
        /// texture gives 640 * 400 / 1280 = 200.
        /// </summary>
        public const float LogoWidth = 640f;

        /// <summary>
        /// Source of every visible string on these pages.
        /// </summary>
        private readonly TextTable _t;
        /// <summary>
        /// Parent of the backdrop and all pages; hiding it hides the whole menu layer at once.
        /// </summary>
        private readonly VisualElement _host;
        /// <summary>
        /// The five pages; Open keeps at most one of them displayed.
        /// </summary>
        private readonly VisualElement _menu, _setup, _settings, _message, _online;
        private readonly MenuBackdrop _backdrop;
        /// <summary>
        /// The last Continue button built, kept so CanContinue can read its visibility back when
        /// the menu is rebuilt.
        /// </summary>
        private Button _continue;

        /// <summary>
        /// Reassigned on every ShowMenu, because the menu's buttons are recreated each time.
        /// </summary>
        internal Button CreatorButton { get; private set; }
        /// <summary>The message-card page, only while it's on screen.</summary>
        internal VisualElement MessageForTests
            => _message.style.display != DisplayStyle.Flex
               || _host.style.display != DisplayStyle.Flex ? null : _message;

        /// <summary>
        /// Exposes the backdrop created in the constructor.
        /// </summary>
        internal MenuBackdrop BackdropForTests => _backdrop;

        /// <summary>The screen host, so a board can mount its game HUD.</summary>
        internal VisualElement HostForTests => _host;

        /// <summary>
        /// Receives the same GameSetup object the setup page's callbacks mutate, so it reflects the
        /// controls as they stand when Start is pressed.
        /// </summary>
        public event System.Action<GameSetup> StartRequested;
        public event System.Action ContinueRequested;
        public event System.Action CreatorRequested;
        public event System.Action OnlineRequested;
        /// <summary>
        /// Raised only by the editor-only project-data toggle, after the setting has been updated.
        /// </summary>
        public event System.Action ProjectDataChanged;
        public event System.Action QuitRequested;

        public MenuScreens(VisualElement root, TextTable text)
        {
            _t = text;
            // The host sits directly under the given root; every page is added beneath it in the
            // steps below.
            _host = Ui.Box("screen", root);
            _backdrop = new MenuBackdrop(_host, 0f);
            _menu = Ui.Box("menu-page menu", _host);
            _setup = Ui.Box("menu-page", _host);
            _settings = Ui.Box("menu-page", _host);
            _message = Ui.Box("menu-page", _host);
            _online = Ui.Box("menu-page", _host);
            // Everything starts hidden until a Show method is called.
            HideAll();
        }

        /// <summary>
        /// Hides every page and the host itself.
        /// </summary>
        public void HideAll()
        {
            foreach (var page in new[] { _menu, _setup, _settings, _message, _online })
                Ui.Show(page, false);
            Ui.Show(_host, false);
        }

        /// <summary>
        /// Shows the given page and hides the rest; an element that isn't one of the five leaves
        /// every page hidden but still shows the host.
        /// </summary>
        private void Open(VisualElement page)
        {
            foreach (var p in new[] { _menu, _setup, _settings, _message, _online })
                Ui.Show(p, p == page);
            Ui.Show(_host, true);
        }

        public void ShowMenu(bool canContinue)
        {
            // The menu is rebuilt from scratch on each call, so clearing first prevents duplicate
            // items.
            _menu.Clear();
            var logo = Ui.Deco("logo menu-logo", _menu);
            var logoTexture = Resources.Load<Texture2D>("EltaTia/UI/logo");
            // Resources.Load returns null when the asset isn't found, which selects the fixed
            // fallback height.
            logo.style.height = logoTexture != null
                ? LogoWidth * logoTexture.height / logoTexture.width
                : 300f;             // fallback when the logo is missing
            var titles = Ui.Box("menu-titles", _menu);
            Ui.Label(_t.Get("menu.subtitle"), "menu-subtitle", titles).pickingMode = PickingMode.Ignore;
            Ui.Label(_t.Get("menu.tagline"), "menu-tagline", titles).pickingMode = PickingMode.Ignore;
            Ui.Divider(_menu);
            var buttons = Ui.Box("menu-buttons", _menu);
            // The lambda reads _lastDecks at click time, so a Configure call made after ShowMenu
            // still takes effect.
            Ui.Button(_t.Get("menu.computer"), () => ShowComputerSetup(_lastDecks), "btn btn-primary", buttons);
            Ui.Button(_t.Get("menu.online"), () => OnlineRequested?.Invoke(), "btn", buttons);
            Ui.Button(_t.Get("menu.hotseat"), () => ShowSetup(_lastDecks), "btn", buttons);
            _continue = Ui.Button(_t.Get("menu.continue"), () => ContinueRequested?.Invoke(), "btn", buttons);
            // Visibility is held in the button's display style, which CanContinue later reads
            // back.
            Ui.Show(_continue, canContinue);
            CreatorButton = Ui.Button(_t.Get("menu.creator"), () => CreatorRequested?.Invoke(),
                "btn", buttons);
            Ui.Button(_t.Get("menu.settings"), ShowSettings, "btn", buttons);
            Ui.Button(_t.Get("menu.quit"), () => QuitRequested?.Invoke(), "btn", buttons);
            // Each item fades in, one after another.
            FadeIn(new VisualElement[] { logo, titles }.Concat(buttons.Children()));
            Open(_menu);
        }

        /// <summary>Reveal the menu's items one after another.</summary>
        private void FadeIn(System.Collections.Generic.IEnumerable<VisualElement> items)
        {
            // The nth item (counting from 0) is revealed at 30 + 60·n ms, e.g. the first at 30 ms
            // and the third at 150 ms.
            int delay = 0;
            foreach (var item in items)
            {
                item.AddToClassList("fade-item");
                // Each item starts in the "out" state; removing that modifier class later is what
                // reveals it.
                item.AddToClassList("fade-item--out");
                var shown = item;
                // The scheduled callback captures the per-item local so each one clears its own
                // class.
                item.schedule.Execute(() => shown.RemoveFromClassList("fade-item--out"))
                    .ExecuteLater(30 + 60 * delay++);
            }
        }

        /// <summary>
        /// False before the first ShowMenu, since no Continue button exists yet.
        /// </summary>
        private bool CanContinue
            => _continue != null && _continue.style.display == DisplayStyle.Flex;

        private System.Collections.Generic.IReadOnlyList<DeckList> _lastDecks;
        private ClientSettings _settingsModel;
        /// <summary>
        /// Stores references only; the settings object is then changed in place by the settings
        /// page and the computer setup.
        /// </summary>
        public void Configure(System.Collections.Generic.IReadOnlyList<DeckList> decks, ClientSettings settings)
        {
            _lastDecks = decks;
            _settingsModel = settings;
        }

        // ---------------- Hotseat setup ----------------

        public void ShowSetup(System.Collections.Generic.IReadOnlyList<DeckList> decks)
        {
            _setup.Clear();
            var panel = Ui.Panel(null, _setup);
            panel.style.width = 780;
            Ui.Heading(_t.Get("setup.title"), panel);

            // A fresh GameSetup per visit; the callbacks below capture it and keep it updated.
            var setup = new GameSetup();
            var deckNames = decks.Select(d => d.Name).ToList();
            for (int p = 0; p < 2; p++)
            {
                // A per-iteration copy, because lambdas capturing p would all see its final value
                // of 2.
                int player = p;
                Ui.Label(_t.Get("setup.defaultName", p + 1), "player-heading " +
                    (p == 0 ? "player-heading--light" : "player-heading--dark"), panel);
                var name = new TextField { value = _t.Get("setup.defaultName", p + 1), maxLength = 20 };
                Row(panel, _t.Get("setup.playerName", p + 1), name);
                // Seeded here because the value-changed callback doesn't fire for the initial
                // value.
                setup.Names[player] = name.value;
                // A blank name falls back to the default for that seat; anything else is stored
                // trimmed.
                name.RegisterValueChangedCallback(e => setup.Names[player] =
                    string.IsNullOrWhiteSpace(e.newValue) ? _t.Get("setup.defaultName", player + 1) : e.newValue.Trim());

                // Player 0 starts on the first deck and player 1 on the second, or on the first as
                // well when only one deck exists.
                var deck = new DropdownField(deckNames, System.Math.Min(p, deckNames.Count - 1));
                Row(panel, _t.Get("setup.deck"), deck);
                // Dropdown indices map to decks by position, so deckNames must stay in the same
                // order as decks.
                setup.Decks[player] = decks[deck.index];
                deck.RegisterValueChangedCallback(_ => setup.Decks[player] = decks[deck.index]);
            }

            var row = Ui.Box("button-row", panel);
            Ui.Button(_t.Get("settings.back"), () => ShowMenu(CanContinue), "btn", row);
            Ui.Button(_t.Get("setup.start"), () => StartRequested?.Invoke(setup), "btn btn-primary", row);

            Open(_setup);
        }

        /// <summary>Solo setup: one human name, the computer's strength, and
        /// the two decks. Player 0 is the human; player 1 is the computer.</summary>
        public void ShowComputerSetup(System.Collections.Generic.IReadOnlyList<DeckList> decks)
        {
            _setup.Clear();
            var panel = Ui.Panel(null, _setup);
            panel.style.width = 780;
            Ui.Heading(_t.Get("setup.computerTitle"), panel);

            // Falls back to Medium when Configure hasn't supplied settings.
            var level = _settingsModel?.ComputerLevel ?? BotLevel.Medium;
            var setup = new GameSetup { Computer = level };
            var deckNames = decks.Select(d => d.Name).ToList();

            var defaultName = _t.Get("setup.defaultName", 1);
            var name = new TextField { value = defaultName, maxLength = 20 };
            Row(panel, _t.Get("setup.yourName"), name);
            // Seeded directly, since only the human's name field has a change callback.
            setup.Names[0] = defaultName;
            setup.Names[1] = _t.Get("player.computer");
            // Same blank-to-default and trim rule as the two-player setup, applied to seat 0 only.
            name.RegisterValueChangedCallback(e => setup.Names[0] =
                string.IsNullOrWhiteSpace(e.newValue) ? defaultName : e.newValue.Trim());

            for (int p = 0; p < 2; p++)
            {
                int player = p;
                // Same deck defaulting as the two-player setup: first deck for the human, second
                // for the computer when there is one.
                var deck = new DropdownField(deckNames, System.Math.Min(p, deckNames.Count - 1));
                Row(panel, _t.Get(p == 0 ? "setup.yourDeck" : "setup.computerDeck"), deck);
                setup.Decks[player] = decks[deck.index];
                deck.RegisterValueChangedCallback(_ => setup.Decks[player] = decks[deck.index]);
            }

            var strengths = new System.Collections.Generic.List<string>
            {
                _t.Get("level.easy"), _t.Get("level.medium"), _t.Get("level.hard")
            };
            // The level's numeric value is used as the dropdown index, so this list's order must
            // match BotLevel's values.
            var strength = new DropdownField(strengths, (int)level);
            strength.RegisterValueChangedCallback(_ =>
            {
                setup.Computer = (BotLevel)strength.index;
                if (_settingsModel != null)
                    _settingsModel.ComputerLevel = (BotLevel)strength.index;     // remembered for next time
            });
            Row(panel, _t.Get("setup.level"), strength);

            var row = Ui.Box("button-row", panel);
            Ui.Button(_t.Get("settings.back"), () => ShowMenu(CanContinue), "btn", row);
            Ui.Button(_t.Get("setup.start"), () => StartRequested?.Invoke(setup), "btn btn-primary", row);

            Open(_setup);
        }

        /// <summary>
        /// Null unless both the setup page and the host are displayed.
        /// </summary>
        internal VisualElement SetupForTests
            => _setup.style.display != DisplayStyle.Flex
               || _host.style.display != DisplayStyle.Flex ? null : _setup;

        // ---------------- Settings ----------------

        private static void Row(VisualElement parent, string label, VisualElement control)
        {
            var row = Ui.Box("setting-row", parent);
            Ui.Label(label, "setting-label", row);
            control.AddToClassList("text-field");
            control.AddToClassList("setting-control");
            row.Add(control);
        }

        /// <summary>One on/off setting laid out like the dropdown rows
        /// (label on the left, control on the right) so the panel reads as
        /// one coherent block.</summary>
        private static Toggle ToggleRow(VisualElement parent, string label, bool value,
            System.Action<bool> changed)
        {
            var row = Ui.Box("setting-row", parent);
            Ui.Label(label, "setting-label", row);
            var toggle = new Toggle { value = value };
            toggle.AddToClassList("setting-toggle");
            toggle.RegisterValueChangedCallback(e => changed(e.newValue));
            row.Add(toggle);
            return toggle;
        }

        public void ShowSettings()
        {
            _settings.Clear();
            var panel = Ui.Panel(null, _settings);
            panel.style.width = 860;
            Ui.Heading(_t.Get("menu.settings"), panel);

            var speedNames = new System.Collections.Generic.List<string>
            {
                _t.Get("settings.speedNormal"), _t.Get("settings.speedFast"), _t.Get("settings.speedInstant")
            };
            // AnimationSpeed's numeric value is used as the index, so the names must follow the
            // enum's order.
            var speed = new DropdownField(speedNames, (int)_settingsModel.Speed);
            speed.RegisterValueChangedCallback(_ => _settingsModel.Speed = (AnimationSpeed)speed.index);
            Row(panel, _t.Get("settings.speed"), speed);

            var viewNames = new System.Collections.Generic.List<string>
            {
                _t.Get("settings.viewTable"), _t.Get("settings.viewTop")
            };
            // Two-way mapping: index 1 means TopDown, and anything else means Table.
            var view = new DropdownField(viewNames, _settingsModel.StartView == CameraView.TopDown ? 1 : 0);
            view.RegisterValueChangedCallback(_ =>
                _settingsModel.StartView = view.index == 1 ? CameraView.TopDown : CameraView.Table);
            Row(panel, _t.Get("settings.view"), view);

            var layouts = CardParts.Shared.Layouts;
            var design = new DropdownField(
                layouts.Select(l => _t.Get(TextKeys.CardLayoutPrefix + l)).ToList(),
                System.Math.Max(0, layouts.ToList().IndexOf(CardParts.Shared.Layout)));
            design.RegisterValueChangedCallback(_ =>
                _settingsModel.CardLayout = layouts[design.index]);
            Row(panel, _t.Get("settings.cardLayout"), design);

            var battlefields = Battlefield.BattlefieldAssets.Catalog.All;
            var current = Battlefield.BattlefieldAssets.Catalog.Get(_settingsModel.Battlefield);
            var field = new DropdownField(
                battlefields.Select(b => _t.Get(b.NameKey)).ToList(),
                System.Math.Max(0, battlefields.ToList().IndexOf(current)));
            field.RegisterValueChangedCallback(_ =>
                _settingsModel.Battlefield = battlefields[field.index].Id);
            Row(panel, _t.Get("settings.battlefield"), field);

            ToggleRow(panel, _t.Get("settings.ambientMotion"), _settingsModel.AmbientMotion,
                v => _settingsModel.AmbientMotion = v);

            ToggleRow(panel, _t.Get("settings.fullscreen"), _settingsModel.Fullscreen,
                v => _settingsModel.Fullscreen = v);

            var native = ClientSettings.NativeSize;
            var sizes = ClientSettings.ResolutionsFor(native);
            // Entry 0 is the native size, labelled with its dimensions; the rest show "width ×
            // height".
            var resolutionNames = sizes.Select((r, i) => i == 0
                ? _t.Get("settings.resolutionNative", r.x, r.y)
                : $"{r.x} × {r.y}").ToList();
            var res = new DropdownField(resolutionNames,
                _settingsModel.Resolution is Vector2Int s ? System.Math.Max(0, sizes.IndexOf(s)) : 0);
            res.RegisterValueChangedCallback(_ =>
                _settingsModel.Resolution = res.index == 0 ? (Vector2Int?)null : sizes[res.index]);
            Row(panel, _t.Get("settings.resolution"), res);

            var graphicsNames = new System.Collections.Generic.List<string>
            {
                _t.Get("settings.graphicsLow"), _t.Get("settings.graphicsMedium"), _t.Get("settings.graphicsHigh")
            };
            // Same enum-as-index mapping as animation speed.
            var graphics = new DropdownField(graphicsNames, (int)_settingsModel.Graphics);
            graphics.RegisterValueChangedCallback(_ => _settingsModel.Graphics = (GraphicsQuality)graphics.index);
            Row(panel, _t.Get("settings.graphics"), graphics);

            var effectNames = new System.Collections.Generic.List<string>
            {
                _t.Get("settings.effectsFull"), _t.Get("settings.effectsSubtle"), _t.Get("settings.effectsOff")
            };
            // Same enum-as-index mapping as animation speed.
            var effects = new DropdownField(effectNames, (int)_settingsModel.Effects);
            effects.RegisterValueChangedCallback(_ => _settingsModel.Effects = (EffectsLevel)effects.index);
            Row(panel, _t.Get("settings.effects"), effects);

            ToggleRow(panel, _t.Get("settings.cameraShake"), _settingsModel.CameraShake,
                v => _settingsModel.CameraShake = v);

            var name = new TextField { value = _settingsModel.PlayerName, maxLength = 20 };
            name.RegisterValueChangedCallback(e =>
            {
                // Keep the old name until a usable one is typed.
                if ((e.newValue ?? "").Trim().Length >= 2) _settingsModel.PlayerName = e.newValue;
            });
            Row(panel, _t.Get("settings.playerName"), name);

            var server = new TextField { value = _settingsModel.Server, maxLength = 200 };
            // Stored verbatim on every keystroke, with no check.
            server.RegisterValueChangedCallback(e => _settingsModel.Server = e.newValue);
            Row(panel, _t.Get("settings.server"), server);

            // Editor-only.
            if (Application.isEditor)
            {
                ToggleRow(panel, _t.Get("settings.projectData"),
                    _settingsModel.UseProjectData, v =>
                {
                    _settingsModel.UseProjectData = v;
                    // The setting is updated before the event fires, so handlers see the new
                    // value.
                    ProjectDataChanged?.Invoke();
                });
            }

            // Returning rebuilds the menu and keeps Continue visible if it was before.
            Ui.Button(_t.Get("settings.back"), () => ShowMenu(CanContinue), "btn btn-primary", panel);
            Open(_settings);
        }

        /// <summary>
        /// The online page's element, so content can be added to it from outside this class.
        /// </summary>
        public VisualElement OnlinePage => _online;

        /// <summary>
        /// Only switches pages; unlike the other Show methods, nothing is cleared or built here.
        /// </summary>
        public void ShowOnline() => Open(_online);

        /// <summary>Any page can put up the centred message card instead.</summary>
        public void ShowMessage(string title, System.Collections.Generic.IEnumerable<string> lines,
            string buttonText, System.Action onButton)
        {
            _message.Clear();
            var panel = Ui.Panel(null, _message);
            // Each line becomes a label inside a scroll view, so long message lists scroll instead
            // of growing the card.
            panel.style.maxWidth = 1000;
            Ui.Label(title, "subtitle", panel);
            Ui.Divider(panel);
            var scroll = new ScrollView();
            scroll.AddToClassList("message-scroll");
            foreach (var line in lines)
                Ui.Label(line, "text", scroll);
            panel.Add(scroll);
            // With a null button text the card gets no button and can only be left by opening
            // another page.
            if (buttonText != null)
                Ui.Button(buttonText, onButton, "btn btn-primary", panel);

            // Replaces whichever page was open.
            Open(_message);
        }
    }
}
