/*
 * Builds and runs the whole client from Awake: settings, autosave store, official data cache,
 * camera, light, UI document and content, then wires the game controller, menus, workshop and
 * online screens together through their events. Content comes from the project files, from a
 * cached official package for the configured server, or from the built-in asset. Two content sets
 * are kept: _content is the player's own data, and _onlineContent is the data the connected server
 * plays with. Each frame, Update ticks the in-process host, a background data sync session and the
 * online session, and switches between the online page, a running online game and error messages.
 * If content fails to load at startup, only an error message is shown, and the game, online and
 * sync fields stay null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EltaTia.Bot;
using EltaTia.Client.Data;
using EltaTia.Client.Session;
using EltaTia.Client.Unity.Content;
using EltaTia.Client.Unity.Creator;
using EltaTia.Client.Unity.Board;
using EltaTia.Client.Unity.Game;
using EltaTia.Client.Unity.UI;
using EltaTia.Core.Data;
using EltaTia.Creator;
using EltaTia.Creator.Session;
using EltaTia.Creator.Storage;
using EltaTia.Creator.Testing;
using EltaTia.Net.Client;
using EltaTia.Net.Protocol;
using EltaTia.Net.Transport;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;

namespace EltaTia.Client.Unity.App
{
    /// <summary>
    /// Awake adds GameController and CreatorScreen to this same GameObject and puts the board under
    /// a child, so this component owns and wires every part of the client.
    /// </summary>
    public sealed class AppRoot : MonoBehaviour
    {
        public const float CameraSize = 7.1f;

        /// <summary>
        /// Stays null when startup loading fails. Afterwards it is replaced only by ReloadContent,
        /// and only once the game controller has accepted the new content.
        /// </summary>
        private LoadedContent _content;
        private ClientSettings _settings;
        private FileAutosaveStore _store;
        private MenuScreens _menus;

        private OnlineSession _online;
        private OnlineScreens _onlineScreens;
        /// <summary>
        /// True while the online page is showing. Update follows server data and renders the online
        /// screens only while this is set. It is cleared when an online game starts, when the page
        /// is closed, and when the server address is bad.
        /// </summary>
        private bool _onlineMenuOpen;
        private GameController _game;
        private TextTable _text;
        private GameContent _asset;
        private CreatorScreen _creator;

        /// <summary>
        /// Goes to FileAutosaveStore, and when set it also stops StartDataSync from running.
        /// </summary>
        internal static string AutosaveDirectoryOverride;
        // Test support only. Production uses the asset that is built into the runtime.
        internal static string CoreDataRootOverride;
        /// <summary>
        /// Makes CreatorStore build its store from the content asset even when a data folder is
        /// known, so the workshop writes no files.
        /// </summary>
        internal static bool CreatorReadOnlyForTests;
        /// <summary>
        /// Replaces the persistent data path as the parent of the "data" cache folder, and when set
        /// it disables the background data sync.
        /// </summary>
        internal static string OfficialDataDirectoryOverride;
        internal static string ArtRootOverride;
        /// <summary>
        /// When null, HostOnThisPc uses PcHost.DefaultPort.
        /// </summary>
        internal static int? PcHostPortOverride;

        // The game data of the connection that is open. The online table is built only from this data, while the
        // player's own data stays in _content.
        private PcHost _pcHost;
        /// <summary>
        /// The message from a failed HostOnThisPc, shown through Render. ConnectOnline clears it on
        /// every attempt.
        /// </summary>
        private string _hostError;
        /// <summary>
        /// Null until FollowServerData picks the data for the server. Decks and rules fall back to
        /// _content while it is null.
        /// </summary>
        private LoadedContent _onlineContent;
        /// <summary>
        /// A second session used only to fetch official data in the background. FollowDataSync
        /// drops it as soon as it leaves Connecting.
        /// </summary>
        private OnlineSession _sync;
        /// <summary>
        /// Set by StoreSilently when a package was cached, so FollowDataSync knows to reload.
        /// </summary>
        private bool _syncGotData;

        public OnlineSession Online => _online;

        internal OnlineScreens OnlineScreensForTests => _onlineScreens;
        internal PcHost PcHostForTests => _pcHost;

        private OfficialDataCache _cache;

        public GameController Game => _game;
        public MenuScreens Menus => _menus;
        public CreatorScreen Creator => _creator;
        public string CoreDataRoot { get; private set; }
        public string ArtRoot { get; private set; }

        /// <summary>
        /// Order of preference: project files when the settings ask for them, then the newest
        /// cached package for the configured server, then files or the built-in asset. For example,
        /// in the editor with UseProjectData off and a cached package that fails to load, a warning
        /// is logged and the editor's Data folder is loaded instead. The errors returned are those
        /// of the last attempt.
        /// </summary>
        private LoadedContent LoadContent(out List<string> errors)
        {
            if (CoreDataRoot != null && _settings.UseProjectData)
            {
                return ContentLoader.FromFiles(CoreDataRoot, _asset, out errors);
            }
            var theirs = _settings.ServerUri != null ? _cache?.Newest(OfficialDataCache.ServerKey(_settings.ServerUri)) : null;
            // The asset is required because FromPackage takes the positions and the German text
            // from it.
            if (theirs != null && _asset != null)
            {
                var loaded = FromPackage(theirs, out errors);
                if (loaded != null)
                {
                    return loaded;
                }
                Debug.LogWarning("EltaTia: the official data in the cache does not load: " + string.Join("; ", errors));
            }
            return CoreDataRoot != null
                ? ContentLoader.FromFiles(CoreDataRoot, _asset, out errors)
                : ContentLoader.FromAsset(_asset, out errors);
        }

        /// <summary>
        /// The package supplies the game data, while the positions and German text always come from
        /// the built-in asset.
        /// </summary>
        private LoadedContent FromPackage(DataPackage package, out List<string> errors)
        {
            return EltaTia.Client.Data.GameDataLoader.Load(
                GameDataLoader.FromPackage(package, _asset.positions.text, _asset.german.text), out errors);
        }

        /// <summary>
        /// Returns messages for the caller to show, and an empty list on success. The workshop, the
        /// project data toggle and the data sync call it. A running game blocks the reload, and so
        /// does a refusal from SetContent. Only after SetContent accepts are _content and the menu
        /// decks replaced, so the menus never list decks the game does not have.
        /// </summary>
        public IReadOnlyList<string> ReloadContent()
        {
            if (_content == null || _game == null)
            {
                return new[] { _text.Get("creator.reloadNotLoaded") };
            }
            if (_game.Running)
            {
                Debug.LogWarning("EltaTia: content reload ignored while a game is running.");
                return new[] { _text.Get("creator.reloadGameRunning") };
            }

            var loaded = LoadContent(out var loadErrors);
            if (loaded == null)
            {
                return loadErrors;
            }
            if (!_game.SetContent(loaded))
            {
                return new[] { _text.Get("creator.reloadGameRunning") };
            }
            _content = loaded;
            _menus.Configure(loaded.Decks, _settings);
            return Array.Empty<string>();
        }

        /// <summary>
        /// The order matters. _cache, CoreDataRoot and ArtRoot must be set before LoadContent and
        /// the workshop's Init read them, and _text must exist before the menus are built.
        /// SetupOnline needs _game and _menus. On a failed load it returns after the message,
        /// leaving everything else unwired.
        /// </summary>
        private void Awake()
        {
            _settings = new ClientSettings();
            _settings.ApplyScreen();
            _settings.ApplyCardLayout();
            _settings.ApplyAmbientMotion();
            _settings.ApplyEffects();
            _store = new FileAutosaveStore(AutosaveDirectoryOverride);
            _cache = new OfficialDataCache(System.IO.Path.Combine(OfficialDataDirectoryOverride ?? Application.persistentDataPath, "data"));
            var camera = SetupCamera();
            _settings.ApplyGraphics();
            EnsureGlobalLight();

            var document = Ui.CreateDocument(transform);
            _asset = Resources.Load<GameContent>("EltaTia/GameContent");
            // The override wins. In a player build without it, CoreDataRoot stays null, so content
            // comes from the cache or the asset, and the workshop uses the asset store.
            if (CoreDataRootOverride != null)
            {
                CoreDataRoot = CoreDataRootOverride;
            }
            else if (Application.isEditor)
            {
                // Local development only: the workshop may overwrite the file next to the project. Player builds must
                // not probe for this path. The packaged core definitions live in this repository's Data/.
                CoreDataRoot = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                    Application.dataPath, "..", "Packages", "com.eltatia.core", "Data"));
            }
            if (ArtRootOverride != null)
            {
                ArtRoot = ArtRootOverride;
            }
            else if (Application.isEditor)
            {
                ArtRoot = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                    Application.dataPath, "..", "Packages", "com.eltatia.client", "Runtime", "Unity",
                    "Resources", "EltaTia", "Art"));
            }
            _content = LoadContent(out var errors);
            // The fallback table holds only the two keys that the startup error message below
            // needs.
            _text = _content?.Text ?? FallbackText();
            _menus = new MenuScreens(document.rootVisualElement, _text);

            if (_content == null)
            {
                _menus.ShowMessage(_text.Get("startupError.title"), errors, _text.Get("menu.quit"), Quit);
                return;
            }

            var hud = new Hud(document.rootVisualElement, _content.Text, _content.Cards.Keywords);
            hud.SetVisible(false);

            var boardHolder = new GameObject("Board");
            boardHolder.transform.SetParent(transform, false);
            var view = boardHolder.AddComponent<BoardView>();
            var presentation = boardHolder.AddComponent<PresentationPlayer>();

            _game = gameObject.AddComponent<GameController>();
            _game.Init(_content, _settings, _store, hud, view, presentation, camera, document);
            _game.MenuRequested += ShowMenu;
            _game.WorkshopRequested += ReturnToWorkshop;
            _game.Failed += ShowEngineError;

            _menus.Configure(_content.Decks, _settings);
            _menus.StartRequested += StartNew;
            _menus.ContinueRequested += Continue;
            _menus.CreatorRequested += OpenCreator;
            _creator = gameObject.AddComponent<CreatorScreen>();
            // The lambda reads _content on each call, so the workshop sees the layout and rules of
            // the latest reload.
            _creator.Init(document.rootVisualElement, _content.Text, ReloadContent, ImportSavedFiles,
                () => (_content.Layout, _content.Rules), ArtRoot);
            _creator.Closed += ShowMenu;
            _creator.TestRequested += StartTestGame;
            _menus.QuitRequested += Quit;
            _menus.OnlineRequested += OpenOnline;
            // The messages returned by the reload are discarded here.
            _menus.ProjectDataChanged += () => ReloadContent();
            SetupOnline();
            ShowMenu();
            // Runs after the menu is showing, so the official data is fetched in the background
            // while the player is in the menu.
            StartDataSync();
        }

        /// <summary>
        /// ContinueWith casts the connection to IConnection. If the connect task failed, reading
        /// t.Result throws, so the returned task faults as well.
        /// </summary>
        private static System.Threading.Tasks.Task<IConnection> ConnectWebSocket(Uri uri, TimeSpan timeout)
        {
            return WebSocketConnection
                .ConnectAsync(uri, 8 * 1024 * 1024, timeout)
                .ContinueWith(t => (IConnection)t.Result);
        }

        /// <summary>
        /// The identity and rules lambdas are evaluated on each call, so they follow the current
        /// server and whichever content was picked for it.
        /// </summary>
        private void SetupOnline()
        {
            _online = new OnlineSession(
                ConnectWebSocket,
                StoreOnlineData,
                _settings.OnlineMemory,
                () => Identity(_online?.Server),
                () => (_onlineContent ?? _content).Rules);
            _onlineScreens = new OnlineScreens(_menus.OnlinePage, _text);
            // The chosen name is saved before connecting, because Identity reads it from the
            // settings.
            _onlineScreens.NameChosen += name => { _settings.PlayerName = name; ConnectOnline(); };
            _onlineScreens.CreateRequested += (deck, settings) => _online.CreateMatch(deck, settings);
            _onlineScreens.JoinRequested += (code, deck) => _online.JoinMatch(code, deck);
            _onlineScreens.HostRequested += HostOnThisPc;
            _onlineScreens.ResumeRequested += () => _online.Resume();
            _onlineScreens.RetryRequested += ConnectOnline;
            _onlineScreens.ReadyChanged += ready => _online.SetReady(ready);
            // Leaving reconnects at once, so the player stays on the online page with a fresh
            // connection.
            _onlineScreens.LeaveRequested += () => { _online.Leave(); ConnectOnline(); };
            _onlineScreens.BackRequested += () => { CloseOnline(); ShowMenu(); };
            _game.RematchRequested += () => _online.Rematch(true);
        }

        /// <summary>
        /// A name shorter than two characters is sent as "EltaTia", so "A" becomes "EltaTia". The
        /// data version and hash come from the newest cached package for that server, and from the
        /// player's own content when none is cached.
        /// </summary>
        private ClientIdentity Identity(Uri server)
        {
            var theirs = server != null ? _cache.Newest(OfficialDataCache.ServerKey(server)) : null;
            var name = _settings.PlayerName;
            return new ClientIdentity
            {
                Name = name.Length >= 2 ? name : "EltaTia",
                Build = Application.version,
                DataVersion = theirs?.Version ?? _content.DataVersion,
                DataHash = theirs?.Hash ?? _content.Package?.Hash
            };
        }

        /// <summary>
        /// Stores the package under the key of the current server. File errors are logged and
        /// reported as false, and any other exception passes through.
        /// </summary>
        private bool StoreOnlineData(DataPackage package)
        {
            try
            {
                _cache.Store(OfficialDataCache.ServerKey(_online.Server), package);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogError("EltaTia: the data of the server could not be stored: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// A name shorter than two characters opens the name page, prefilled with the system user
        /// name. NameChosen then saves the name and connects.
        /// </summary>
        internal void OpenOnline()
        {
            _game?.Stop();
            _onlineMenuOpen = true;
            _menus.ShowOnline();
            if (_settings.PlayerName.Length < 2)
            {
                _onlineScreens.ShowName(Environment.UserName);
                return;
            }
            ConnectOnline();
        }

        private void ConnectOnline()
        {
            // Resetting the online content makes FollowServerData choose data again for the new
            // connection.
            _hostError = null;
            _onlineContent = null;
            _onlineScreens.Invalidate();
            // A host in this process takes precedence over the configured server.
            var uri = _pcHost != null ? _pcHost.Local : _settings.ServerUri;
            if (uri == null)
            {
                // Back to the main menu rather than onto the online page.
                _onlineMenuOpen = false;
                _menus.ShowMessage(_text.Get("online.title"), new[] { _text.Get("online.badServer", _settings.Server) }, _text.Get("error.back"), ShowMenu);
                return;
            }
            _online.Connect(uri);
        }

        // The server runs in this process. The connection is still made the normal way, so everything the
        // application does online is the same online as on any other server.
        private void HostOnThisPc()
        {
            // Any earlier host is disposed first, so at most one runs at a time.
            StopPcHost();
            try
            {
                // The host serves the player's own content, which is why ContentForServer returns
                // _content while it runs.
                _pcHost = new PcHost(new GameData(_content.Package, _content.Cards, _content.Layout,
                    _content.Rules, _content.Decks, _content.DataVersion), PcHostPortOverride ?? PcHost.DefaultPort);
            }
            catch (Exception e) when (e is System.Net.Sockets.SocketException || e is InvalidOperationException || e is ArgumentException)
            {
                // No connection is tried. The error appears on the online page at the next render.
                _hostError = e.Message;
                _onlineScreens.Invalidate();
                return;
            }
            ConnectOnline();
        }

        private void StopPcHost()
        {
            _pcHost?.Dispose();
            _pcHost = null;
        }

        /// <summary>
        /// Also drops the online content, so the next connection picks its data afresh.
        /// </summary>
        private void CloseOnline()
        {
            _onlineMenuOpen = false;
            // The connection must not be left open behind the menu.
            _online.Close();
            StopPcHost();
            _onlineContent = null;
        }

        // The decks of the data the connection plays with, not the ones the player has locally.
        private IReadOnlyList<DeckList> OnlineDecks() => (_onlineContent ?? _content).Decks;

        /// <summary>
        /// Waits until a welcome has arrived and the session is no longer connecting. It does
        /// nothing while the current online content already has the welcome's hash. When no data
        /// fits the server, it falls back to the player's content.
        /// </summary>
        private void FollowServerData()
        {
            var welcome = _online.Connection?.Welcome;
            if (welcome == null || _online.State == OnlineState.Connecting)
            {
                return;
            }
            if (_onlineContent != null && _onlineContent.Package?.Hash == welcome.DataHash)
            {
                return;
            }
            _onlineContent = ContentForServer(welcome.DataVersion, welcome.DataHash) ?? _content;
            _onlineScreens.Invalidate();
        }

        // The player's own data if the hashes match, otherwise the official copy from the cache. A server
        // that runs in this process plays with the player's own data.
        private LoadedContent ContentForServer(int version, string hash)
        {
            // Data matches by hash, or by version alone when the server sends no hash. For
            // example, a null hash with equal versions returns the player's content.
            if (_content.Package?.Hash == hash || (hash == null && _content.DataVersion == version))
            {
                return _content;
            }
            if (_pcHost != null)
            {
                return _content;
            }
            // Looked up by server key, version and hash. A null result means nothing fitting is
            // cached, and the callers fall back to other content.
            var theirs = _cache.Get(OfficialDataCache.ServerKey(_online.Server), version, hash);
            if (theirs == null)
            {
                return null;
            }
            var loaded = FromPackage(theirs, out var errors);
            // A package that fails to load is logged and gives null, so callers fall back as if
            // nothing was cached.
            if (loaded == null)
            {
                Debug.LogWarning("EltaTia: the server's data does not load here: " + string.Join("; ", errors));
            }
            return loaded;
        }

        private void StartOnlineGame()
        {
            var game = _online.Connection.Game;
            // The online content is kept when its version equals the game's. Otherwise the data is
            // looked up by version only. For example, online content at version 3 and a game at
            // version 4 calls ContentForServer(4, null), then falls back to the online content and
            // then to the player's own.
            var content = _onlineContent != null && _onlineContent.DataVersion == game.DataVersion
                ? _onlineContent
                : ContentForServer(game.DataVersion, null) ?? _onlineContent ?? _content;
            _onlineMenuOpen = false;
            _menus.HideAll();
            _game.StartOnline(_online.Table, content);
        }

        /// <summary>
        /// Offered to the game as the way out while the connection is interrupted.
        /// </summary>
        private void GiveUpOnline()
        {
            _online.Leave();
            StopPcHost();
            ShowMenu();
        }

        private void Update()
        {
            var now = DateTime.UtcNow;
            // The host and the data sync are ticked even when startup failed, because
            // FollowDataSync handles a missing sync itself.
            _pcHost?.Tick();
            FollowDataSync(now);
            // Both are null when the startup content failed to load.
            if (_online == null || _game == null)
            {
                return;
            }
            _online.Tick(now);
            // While an online game runs, the session state alone decides. Offline, Failed and
            // Closed end the game with a message, Interrupted shows the lost-connection notice,
            // and Live clears it. The return keeps the online page logic out of a running game.
            if (_game.Running && _game.Session is OnlineTable)
            {
                switch (_online.State)
                {
                    case OnlineState.Offline:
                    case OnlineState.Failed:
                    case OnlineState.Closed:
                        _game.Stop();
                        StopPcHost();
                        _menus.ShowMessage(_text.Get("online.title"),
                            new [] { _text.Get("online.lost") }, _text.Get("error.back"), ShowMenu);
                        // The session is closed after the message is shown, so this branch does
                        // not run again once the game has stopped.
                        _online.Close();
                        break;
                    case OnlineState.Interrupted:
                        _game.SetConnectionLost(true, GiveUpOnline);
                        break;
                    case OnlineState.Live:
                        _game.SetConnectionLost(false, null);
                        break;
                }
                return;
            }
            if (!_onlineMenuOpen)
            {
                return;
            }
            FollowServerData();
            // A live session with a game view means the match has begun, so the game starts
            // instead of rendering the page.
            if (_online.State == OnlineState.Live && _online.Connection?.Game?.View != null)
            {
                StartOnlineGame();
                return;
            }
            // In the offline state the page is not rendered again and keeps its last look.
            if (_online.State != OnlineState.Offline)
            {
                _onlineScreens.Render(_online, OnlineDecks(),
                    (_pcHost != null ? _pcHost.Local : _settings.ServerUri)?.ToString() ?? _settings.Server, _pcHost?.Addresses(), _hostError);
            }
        }

        // The official data the player does not have yet is made ready while they are still in the menu,
        // so that joining a server is as fast as ever.
        private void StartDataSync()
        {
            // Skipped with project data, with either directory override, and in batch mode, so
            // tests and headless runs open no extra connection.
            if (_settings.UseProjectData || OfficialDataDirectoryOverride != null || AutosaveDirectoryOverride != null
                || Application.isBatchMode)
            {
                return;
            }
            var uri = _settings.ServerUri;
            if (uri == null)
            {
                return;
            }
            var key = OfficialDataCache.ServerKey(uri);
            // Memory-only online memory keeps this session away from the player's stored online
            // memory.
            _sync = new OnlineSession(ConnectWebSocket, StoreSilently, new MemoryOnlineMemory(),
                () => Identity(uri));

            // Captures the key of the startup server, so data is stored under that server even if
            // the settings change meanwhile. Failures stay silent because the player did not ask
            // for this.
            bool StoreSilently(DataPackage package)
            {
                try
                {
                    _cache.Store(key, package);
                    _syncGotData = true;
                    return true;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    return false;
                }
            }
            _sync.Connect(uri);
        }

        /// <summary>
        /// The sync session lives only while Connecting. Any other state, whether success or
        /// failure, closes it.
        /// </summary>
        private void FollowDataSync(DateTime now)
        {
            if (_sync == null)
            {
                return;
            }
            _sync.Tick(now);
            if (_sync.State == OnlineState.Connecting)
            {
                return;
            }
            _sync.Close();
            _sync = null;
            // The reload happens only when new data arrived, no game is running and the workshop
            // is not open. Otherwise the data stays cached and is used the next time content
            // loads. _game is set whenever a sync exists, because StartDataSync runs only after a
            // full Awake.
            if (_syncGotData && !_game.Running && (_creator == null || !_creator.IsOpen))
            {
                ReloadContent();
            }
        }

        /// <summary>
        /// Reuses the main camera or creates a tagged one. The mask clears the portrait layer's
        /// bit; for layer 8 that removes 256 from the mask.
        /// </summary>
        private BoardCamera SetupCamera()
        {
            var camera = Camera.main;
            if (camera == null)
            {
                var go = new GameObject("Main Camera");
                go.tag = "MainCamera";
                camera = go.AddComponent<Camera>();
            }
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Palette.Background;
            camera.cullingMask &= ~(1 << CardPortrait.Layer);
            GraphicsSetup.Install(camera, transform);
            return BoardCamera.Create(camera);
        }

        /// <summary>
        /// A light is added only when no Light2D exists anywhere in the scene.
        /// </summary>
        private void EnsureGlobalLight()
        {
            if (FindAnyObjectByType<Light2D>() != null)
            {
                return;
            }
            var go = new GameObject("Global Light 2D");
            go.transform.SetParent(transform, false);
            var light = go.AddComponent<Light2D>();
            light.lightType = Light2D.LightType.Global;
            light.intensity = 1;
        }

        /// <summary>
        /// Contains only the keys used by the startup error message in Awake.
        /// </summary>
        private static TextTable FallbackText()
        {
            return TextTable.Load(
                "{ \"schemaVersion\": 1, \"language\": \"de\", " +
                "\"texts\": { \"startupError.title\": \"Die Spieldaten enthalten Fehler\", \"menu.quit\": \"Beenden\" } }");
        }

        /// <summary>
        /// The second deck is index 1, or index 0 when there is only one deck: with one deck,
        /// Min(1, 0) gives 0 and both players use it. With a bot level, the second name is the
        /// computer's.
        /// </summary>
        internal void StartQuickGame(BotLevel? computer = null)
        {
            var setup = new GameSetup
            {
                Names = new[] { _text.Get("setup.defaultName", 1), computer.HasValue ? _text.Get("player.computer") : _text.Get("setup.defaultName", 2) },
                Decks = new[] { _content.Decks[0], _content.Decks[Mathf.Min(1, _content.Decks.Count - 1)] },
                Computer = computer
            };
            _menus.HideAll();
            _game.StartNew(setup);
        }

        public void ShowMenu()
        {
            // Checked before the game goes, while its session still tells whether it was an online one.
            if (_game != null && _game.Running && _game.Session is OnlineTable)
            {
                _online.Leave();
                StopPcHost();
            }
            _game?.Stop();
            // Opened from inside a game the workshop is only covering it, so it is taken down here — otherwise a
            // Resume would return to it instead of the game.
            if (_creator != null && _creator.IsOpen)
            {
                _creator.Close();
            }
            // The flag tells the menu whether an autosave exists to continue.
            _menus.ShowMenu(_store.Exists);
        }

        internal void OpenCreator()
        {
            _game?.Stop();
            _menus.HideAll();
            // The same scheduler is given to both the session and the workshop screen.
            var scheduler = new UnityValidationScheduler();
            CreatorSession session;
            try
            {
                session = new CreatorSession(CreatorStore(), scheduler);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException
                || e is InvalidOperationException || e is JsonException)
            {
                Debug.LogWarning("EltaTia: the card workshop could not load the data: " + e.Message);
                _menus.ShowMessage(_text.Get("creator.openFailed"), new[] { e.Message }, _text.Get("error.back"), ShowMenu);
                return;
            }
            _creator.Open(session, scheduler);
        }

        /// <summary>
        /// The workshop is only hidden, not closed, so ReturnToWorkshop and ShowEngineError can
        /// lead back to it. Any failure returns there and shows the message in the workshop's own
        /// dialog.
        /// </summary>
        internal void StartTestGame(TestGamePlan plan)
        {
            _creator.Hide();
            _menus.HideAll();
            try
            {
                _game.StartTest(new TestGameSetup
                {
                    Cards = plan.Cards,
                    Deck1 = plan.Deck1,
                    Deck2 = plan.Deck2,
                    Seed = plan.Seed,
                    Names = new[] { _text.Get("setup.defaultName", 1), _text.Get("setup.defaultName", 2) },
                    StartNotice = plan.SeedFound ? null : _text.Get("creator.test.noSeed")
                });
            }
            catch (Exception e)
            {
                Debug.LogWarning("EltaTia: the test game could not start: " + e);
                ReturnToWorkshop();
                _creator.Dialogs.Message(_text.Get("creator.test.failed"), new[] { e.Message }, null);
            }
        }

        /// <summary>
        /// If the workshop was closed in the meantime, the player lands on the main menu.
        /// </summary>
        private void ReturnToWorkshop()
        {
            _game.Stop();
            _menus.HideAll();
            if (_creator.IsOpen)
            {
                _creator.Show();
            }
            else
            {
                ShowMenu();
            }
        }

        /// <summary>
        /// With a data folder the workshop edits the files there. Otherwise, or in tests, its store
        /// is built from the built-in asset.
        /// </summary>
        private ICardStore CreatorStore()
        {
            if (CoreDataRoot == null || CreatorReadOnlyForTests)
            {
                return CreatorStores.FromContentAsset(_asset);
            }
            return new FileCardStore(CoreDataRoot);
        }

        private void ImportSavedFiles(IReadOnlyList<string> paths)
        {
            // Only without the test override and with at least one path. The bridge instance may
            // be absent, and then nothing happens.
            if (CoreDataRootOverride == null && paths.Count > 0)
            {
                CreatorEditorBridge.Instance?.ImportDataFiles(paths);
            }
        }

        /// <summary>
        /// Only InvalidOperationException is caught and shown; other exceptions pass through.
        /// </summary>
        private void StartNew(GameSetup setup)
        {
            _menus.HideAll();
            try
            {
                _game.StartNew(setup);
            }
            catch (InvalidOperationException e)
            {
                Debug.LogWarning("EltaTia: the game could not start: " + e.Message);
                _menus.ShowMessage(_text.Get("error.title"), new[] { e.Message }, _text.Get("error.back"), ShowMenu);
            }
        }

        internal void ContinueForTests() => Continue();
        internal bool HasAutosave => _store.Exists;

        /// <summary>
        /// A save that cannot be restored is deleted, so the menu shown afterwards no longer offers
        /// Continue for it.
        /// </summary>
        private void Continue()
        {
            try
            {
                _menus.HideAll();
                _game.Resume(_store.Load());
            }
            catch (Exception e) when (e is SaveGameException || e is ArgumentException || e is FormatException
                || e is InvalidCastException || e is IOException || e is JsonException)
            {
                Debug.LogWarning("EltaTia: autosave could not be restored: " + e.Message);
                _store.Delete();
                _game.Stop();
                _menus.ShowMessage(_text.Get("autosave.broken"), new[] { e.Message },
                    _text.Get("error.back"), ShowMenu);
            }
        }

        private void ShowEngineError(string reportPath)
        {
            // A test game started from the open workshop leads back to it.
            var fromWorkshop = _game.IsTestGame && _creator.IsOpen;
            _game.Stop();
            // The button's label and its action both follow fromWorkshop.
            _menus.ShowMessage(_text.Get("error.title"), new[] { _text.Get("error.saved", reportPath) },
                _text.Get(fromWorkshop ? "game.backToWorkshop" : "error.back"), fromWorkshop ? ReturnToWorkshop : ShowMenu);
        }

        /// <summary>
        /// Used both as the startup error action and as the menu's quit handler.
        /// </summary>
        private static void Quit()
        {
            Application.Quit();
        }
    }
}
