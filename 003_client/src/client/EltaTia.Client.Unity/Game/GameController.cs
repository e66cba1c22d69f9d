/*
 * Drives one match on the Unity side. It starts a hotseat, computer, resumed, online or test
 * session, then drains the session's queued changes into log lines and board animations. Once
 * nothing is animating, it builds the seat's next Interaction and shows its options as highlights,
 * buttons, dialogs and a prompt. Mouse, keyboard and wheel input become Picks through Apply, which
 * either moves the Interaction forward or submits a command and calls ProcessChanges again. In
 * hotseat play, a pending handover hides the board until the next player confirms, then replays
 * what changed since they last looked. Init must run before any start method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Client.Data;
using EltaTia.Client.Input;
using EltaTia.Client.Presentation;
using EltaTia.Client.Session;
using EltaTia.Client.Unity.App;
using EltaTia.Client.Unity.Board;
using EltaTia.Client.Unity.UI;
using EltaTia.Core;
using EltaTia.Core.Commands;
using EltaTia.Core.Data;
using EltaTia.Core.Effects;
using EltaTia.Core.Views;
using EltaTia.Net.Client;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace EltaTia.Client.Unity.Game
{
    /// <summary>
    /// Runs one game: session, decisions, animations and input. The chrome lives in
    /// <see cref="Hud"/>.
    /// </summary>
    public sealed class GameController : MonoBehaviour
    {
        /// <summary>
        /// Seconds the start-notice banner stays up. It is shown from Begin for non-hotseat tables
        /// and from ConfirmHandover for hotseat ones.
        /// </summary>
        public const float StartNoticeSeconds = 6f;
        public const float ComputerPause = 0.6f;

        /// <summary>
        /// Raised by RequestLeave. WorkshopRequested is used during a test game and MenuRequested
        /// otherwise.
        /// </summary>
        public event Action MenuRequested;
        public event Action WorkshopRequested;
        /// <summary>
        /// The engine failed; carries the path of the crash report that was written.
        /// </summary>
        public event Action<string> Failed;

        /// <summary>
        /// True from Begin until Stop. SetContent refuses to swap content while this holds.
        /// </summary>
        public bool Running => _table != null;
        /// <summary>
        /// _test is set only by StartTest and cleared by RestoreRegularContent, so any other kind
        /// of start ends test mode.
        /// </summary>
        public bool IsTestGame => _test != null;

        internal GameSetup SetupForTests => _setup;

        // --- collaborators --------------------------------------------------------

        private LoadedContent _content;
        /// <summary>
        /// Read live: the board gets a delegate for DurationFactor, and Begin re-reads Battlefield,
        /// so settings changed between games take effect.
        /// </summary>
        private ClientSettings _settings;
        private IAutosaveStore _store;
        private Hud _hud;
        private BoardView _board;
        private PresentationPlayer _player;
        private BoardCamera _view;
        private UIDocument _document;

        // --- session state --------------------------------------------------------

        private GameTable _table;
        /// <summary>
        /// The decision the seat is building. It is null whenever the player may not act: after a
        /// Played change, while awaiting an answer, during a handover, at game over or while the
        /// connection is lost. Apply, Press and the HUD buttons all check it first.
        /// </summary>
        private Interaction _interaction;
        /// <summary>
        /// Camera per player, so hotseat players each get back their own framing. Begin seeds both
        /// seats with the start view, AfterChange saves the holder's camera at a handover, and
        /// ConfirmHandover restores it.
        /// </summary>
        private readonly Dictionary<PlayerId, CameraState> _cameras = new();
        /// <summary>
        /// The last view each player saw before handing over. ConfirmHandover syncs the board to it
        /// and then animates the events since, instead of showing the finished state.
        /// </summary>
        private readonly Dictionary<PlayerId, PlayerView> _lastSeen = new();
        /// <summary>
        /// One log list per seat, indexed by PlayerId.Index, so each hotseat player reads only
        /// their own descriptions. Resynced and ConfirmHandover trim it to Hud.MaxLogLines.
        /// </summary>
        private readonly List<LogLine>[] _history = { new(), new() };
        private GameLog _log;
        private GameSetup _setup;
        /// <summary>
        /// While set, ProcessChanges presents nothing, so the next player's changes are not shown
        /// to the player still at the screen.
        /// </summary>
        private bool _waitingForHandover;
        /// <summary>
        /// Frame of the last confirmed handover. Update ignores skip presses on that frame and the
        /// next one, so the Space that confirmed does not also skip the replay. For example, a
        /// confirm on frame 100 allows skipping from frame 102. The initial -10 keeps the check
        /// open from the start.
        /// </summary>
        private int _handoverFrame = -10;
        /// <summary>
        /// Set by every presented change and by each animation's completion callback.
        /// ProcessChanges calls AfterChange only when it is set, so the decision UI is rebuilt once
        /// after the queue drains, not after every change.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Keeps ShowGameOver to one call per game. Begin and a Restarted change clear it.
        /// </summary>
        private bool _gameOverShown;
        /// <summary>
        /// Card whose detail the HUD shows from hovering. It is compared in PointerFrame so the
        /// detail is rebuilt only when the hovered card changes.
        /// </summary>
        private InstanceId? _hovered;
        private TestGameSetup _test;
        /// <summary>
        /// Content to restore when a test game or an online game with negotiated content ends. It
        /// is null while the current content is already the regular one.
        /// </summary>
        private LoadedContent _regular;
        /// <summary>
        /// Banner text for a test game. It is shown once, either in Begin or at the first confirmed
        /// handover, then cleared.
        /// </summary>
        private string _startNotice;
        private string _prompt;
        /// <summary>
        /// unscaledTime when the prompt was last rebuilt. ShowPrompt subtracts the time elapsed
        /// since then from the clock's SecondsLeft, so the countdown moves between server updates.
        /// </summary>
        private float _clockFrom;
        private float _nextClockTick;
        /// <summary>
        /// While set, Update neither processes changes nor reads game input; only the give-up
        /// dialog from SetConnectionLost stays usable.
        /// </summary>
        private bool _connectionLost;
        /// <summary>
        /// Set while the pause or concede dialog is open. Update then only listens for Escape, and
        /// the computer is held.
        /// </summary>
        private bool _pauseOpen;

        // --- dragging and zoom ----------------------------------------------------

        private const float DragLift = 0.15f;
        /// <summary>
        /// A release within 20 pixels of the press counts as a click; a release beyond that counts
        /// as a drop on whatever lies under the pointer.
        /// </summary>
        private const float DragPixels = 20f;
        private CardView _dragging;
        private Vector2 _dragStart;
        /// <summary>
        /// Set when the drag began on the hand card already selected, so releasing without moving
        /// it cancels the selection.
        /// </summary>
        private bool _dragDeselects;
        /// <summary>
        /// The hand card currently lifted by UpdateZoom. StartDrag clears it because a dragged card
        /// is never zoomed.
        /// </summary>
        private CardView _zoomed;

        // --- headless driving (tests) ---------------------------------------------

        private System.Random _autoRandom;
        /// <summary>
        /// Count of commands submitted. AutoPlay and AutoCommand compare it before and after
        /// stepping to tell whether a command went out.
        /// </summary>
        private int _commands;

        /// <summary>
        /// Wires the collaborators and prepares the board and presentation for the initial content.
        /// The Hud's menu request opens the pause screen only when a game is running and neither
        /// the pause screen nor an overlay is already open.
        /// </summary>
        public void Init(LoadedContent content, ClientSettings settings, IAutosaveStore store, Hud hud,
            BoardView board, PresentationPlayer player, BoardCamera view, UIDocument document)
        {
            _content = content;
            _settings = settings;
            _store = store;
            _hud = hud;
            _board = board;
            _player = player;
            _view = view;
            _document = document;
            // Passed as a delegate, so animation speed follows setting changes without another
            // Init.
            _board.SetDurationFactor(() => _settings.DurationFactor);
            _board.SetBattlefield(Battlefield.BattlefieldAssets.Catalog.Get(settings.Battlefield));
            _board.Init(content.Positions, content.Layout, content.Cards, content.Text);
            _board.SetHandParent(view.Hands);
            // The card-name lambda reads _content when it is called, so names follow content
            // swapped in later by ApplyContent.
            _player.Init(board, hud, content.Text,
                Name, hud.StepName, id => _content.Cards.Get(id).Name);
            _player.Camera = view.Camera;
            _player.View = view;
            _view.Configure(content.Positions, settings.StartView);
            _hud.MenuRequested += () =>
            {
                if (_table != null && !_pauseOpen && !_hud.OverlayOpen)
                {
                    OpenPause();
                }
            };
        }

        /// <summary>Swaps the card/action visuals. Refused while a game is running: identity must not
        /// change under an in-flight scene.</summary>
        public bool SetContent(LoadedContent content)
        {
            // The board, player and log all key on the current card definitions, so swapping them
            // in the middle of a game is refused and reported as false.
            if (Running)
            {
                Debug.LogWarning("EltaTia: content cannot be swapped during a running game.");
                return false;
            }
            ApplyContent(content);
            return true;
        }

        /// <summary>
        /// Re-initialises the board, the presentation player, the HUD keywords and the camera
        /// bounds from the given content. SetContent, StartTest, StartOnline and
        /// RestoreRegularContent all route through it.
        /// </summary>
        private void ApplyContent(LoadedContent content)
        {
            _content = content;
            _board.Init(content.Positions, content.Layout, content.Cards, content.Text);
            _player.Init(_board, _hud, content.Text, Name, _hud.StepName, id => _content.Cards.Get(id).Name);
            _hud.SetKeywords(content.Cards.Keywords);
            _view.Configure(content.Positions, _settings.StartView);
        }

        // --- starting -------------------------------------------------------------

        private Net.Protocol.GameData LocalData() => new(_content.Package, _content.Cards, _content.Layout,
            _content.Rules, _content.Decks, _content.DataVersion);

        public void StartNew(GameSetup setup)
        {
            // Drops any leftover test or online content first, so LocalData below is built from
            // the regular content.
            RestoreRegularContent();
            _setup = setup;
            var data = LocalData();
            // Shipped decks travel with the data; assets the player imported sit in the same engine.
            var decks = data.Decks.Concat(setup.Decks.Where(d => data.Decks.All(c => c.Id != d.Id))).ToList();
            var dataWithAssets = new Net.Protocol.GameData(data.Package, data.Cards, data.Layout, data.Rules, decks, data.Version);
            // No computer level in the setup means both seats are human and share this screen.
            GameTable table = setup.Computer is null
                ? HotseatTable.Start(dataWithAssets, setup.Names, setup.Decks[0].Id, setup.Decks[1].Id, _store)
                : ComputerTable.Start(dataWithAssets, setup.Names[0], setup.Names[1],
                                      setup.Decks[0].Id, setup.Decks[1].Id, setup.Computer.Value, _store);
            Begin(table);
        }

        /// <summary>
        /// Parses the save against the local data version and picks the table type from the saved
        /// seats: any seat with a computer makes it a computer table. _setup is then rebuilt from
        /// the save so the game-over restart can call StartNew with the same names and decks.
        /// </summary>
        public void Resume(string saveJson)
        {
            RestoreRegularContent();
            var data = LocalData();
            var save = LocalSave.FromJson(saveJson, data.Version);
            GameTable table = save.Record.Seats.Any(s => s.Computer is not null)
                ? ComputerTable.Resume(data, save, _store)
                : HotseatTable.Resume(data, save, _store);
            _setup = new GameSetup
            {
                Names = save.Record.Seats.Select(s => s.Name).ToArray(),
                Decks = save.Record.Seats.Select(s => DeckById(s.DeckId)).ToArray(),
                Computer = table.Computer?.Level,
            };
            Begin(table);
        }

        /// <summary>Online games: the session arrives already started (identity and resume are
        /// its business, not the controller's), bound to the data snapshot the peers negotiated.</summary>
        public void StartOnline(OnlineTable table, LoadedContent content)
        {
            // Online games set no _setup, because their restart is a rematch request rather than a
            // local StartNew. Content is swapped only when the session brings a different
            // snapshot, and the regular content is parked in _regular until Stop.
            RestoreRegularContent();
            _setup = null;
            if (content != null && content != _content)
            {
                _regular = _content;
                ApplyContent(content);
            }
            Begin(table);
        }

        /// <summary>
        /// An id not found among the content's decks falls back to the first deck.
        /// </summary>
        private DeckList DeckById(string id) => _content.Decks.FirstOrDefault(d => d.Id == id) ?? _content.Decks[0];

        /// <summary>A test game: replaces the cards and decks of <see cref="_content"/> and runs
        /// the same session as ordinary play.</summary>
        public void StartTest(TestGameSetup test)
        {
            // Builds a temporary content from the test's cards and decks, keeping layout,
            // positions, text and rules from the regular content, then starts a hotseat table on
            // it.
            if (test == null)
            {
                throw new ArgumentNullException(nameof(test));
            }
            // Restarting a test game calls StartTest again without restoring first. The ??= keeps
            // the original regular content, rather than the test content, as the one to return to.
            _regular ??= _content;
            // When both seats use decks with the same Id that are separate objects, the second
            // gets "#2" appended so the seats can be told apart. For example, two decks with Id
            // "mono" become "mono" and "mono#2". The same object used twice is left as it is.
            var second = test.Deck2.Id == test.Deck1.Id && !ReferenceEquals(test.Deck1, test.Deck2)
                ? new DeckList(test.Deck2.Id + "#2", test.Deck2.Name, test.Deck2.Cards)
                : test.Deck2;
            ApplyContent(new LoadedContent
            {
                Cards = test.Cards,
                Layout = _regular.Layout,
                Positions = _regular.Positions,
                Text = _regular.Text,
                Decks = new[] { test.Deck1, second },
                Rules = _regular.Rules,
            });
            _test = test;
            _setup = new GameSetup { Names = test.Names.ToArray(), Decks = new[] { test.Deck1, second } };
            // Uses an in-memory autosave store and a fixed seed, so test games reproduce the same
            // shuffle and never write to the player's own saves.
            var table = HotseatTable.Start(LocalData(), test.Names, test.Deck1.Id, second.Id,
                new MemoryAutosaveStore(), () => test.Seed);
            _startNotice = test.StartNotice;
            Begin(table);
        }

        private void RestoreRegularContent()
        {
            // The test and its notice are cleared even when no content swap has to be undone.
            _test = null;
            _startNotice = null;
            if (_regular is null)
            {
                return;
            }
            var regular = _regular;
            _regular = null;
            ApplyContent(regular);
        }

        /// <summary>
        /// Adopts a new table and resets all per-game state: log, histories, last-seen views,
        /// decision UI, board and both cameras. Non-hotseat tables have a fixed viewer, so their
        /// board is shown at once; hotseat boards stay hidden until a handover is confirmed. The
        /// final ProcessChanges presents whatever the table queued while starting.
        /// </summary>
        private void Begin(GameTable table)
        {
            _pauseOpen = false;
            _connectionLost = false;
            // Any previous table is disposed before the new one replaces it, so two sessions never
            // tick at once.
            _table?.Dispose();
            _table = table;
            _table.Failed += OnFailed;
            _log = new GameLog(_content.Text, new[] { table.PlayerName(PlayerId.P1), table.PlayerName(PlayerId.P2) },
                _content.Cards);
            _lastSeen.Clear();
            _history[0].Clear();
            _history[1].Clear();
            _interaction = null;
            _dirty = true;
            _gameOverShown = false;
            _hud.ClearLog();
            ClearDecisionUi(clearDetail: true);
            _hud.SetVisible(true);
            _board.SetBattlefield(Battlefield.BattlefieldAssets.Catalog.Get(_settings.Battlefield));
            _board.Clear();
            // Both seats start from the same camera, so the first handover restores the start
            // view.
            var start = CameraState.For(_settings.StartView, _view.Bounds);
            foreach (var player in PlayerId.Both)
            {
                _cameras[player] = start;
            }
            _view.SetState(start);

            if (table is not HotseatTable)
            {
                _board.gameObject.SetActive(true);
                _board.SetViewer(table.Viewer!.Value);
                if (_startNotice != null)
                {
                    _hud.Banner(_startNotice, StartNoticeSeconds);
                    _startNotice = null;
                }
            }
            ProcessChanges();
        }

        /// <summary>
        /// Saves the engine's failure bundle as a crash report and passes the report path to Failed
        /// listeners.
        /// </summary>
        private void OnFailed(string bundle)
        {
            var report = CrashReports.Save(bundle);
            Debug.LogError("EltaTia: the engine failed; crash report " + report);
            Failed?.Invoke(report);
        }

        /// <summary>
        /// Unsubscribes from Failed before disposing, hides every HUD surface, and returns to the
        /// regular content last, after the board has been cleared.
        /// </summary>
        public void Stop()
        {
            _pauseOpen = false;
            if (_table != null)
            {
                _table.Failed -= OnFailed;
                _table.Dispose();
            }
            _table = null;
            _interaction = null;
            _board.Clear();
            _hud.HideDialog();
            _hud.HideActionMenu();
            _hud.HideOverlay();
            _hud.SetVisible(false);
            RestoreRegularContent();
        }

        /// <summary>
        /// Shows the enum text when no table exists, for example while the presentation player is
        /// set up before a game starts.
        /// </summary>
        private string Name(PlayerId p) => _table is null ? p.ToString() : _table.PlayerName(p);

        private ClientGame Game => _table?.Game;

        private bool Over => Game?.IsOver ?? false;

        // --- the loop -------------------------------------------------------------

        /// <summary>
        /// Presents and settles everything pending. Called whenever something changes:
        /// a command applies, an animation ends, a dialog or an acknowledgement lands.
        /// Only after everything has drained do we look for input that is now possible.
        /// </summary>
        private void ProcessChanges()
        {
            // Does nothing without a table or while a handover is pending, so changes wait in the
            // session until the next player confirms.
            if (_table is null || _waitingForHandover)
            {
                return;
            }
            var game = Game;
            // Takes changes one at a time and stops as soon as one starts an animation. The
            // animation's completion sets _dirty, and the next Update calls this method again to
            // continue the queue.
            while (game is not null && !_player.Busy && game.TryTakeChange(out var change))
            {
                Present(game, change);
            }
            // Reached with the queue empty or an animation running. AfterChange runs only when the
            // queue is empty and at least one change has marked the state dirty since the last
            // run.
            if (_table is null || _player.Busy || !_dirty)
            {
                return;
            }
            _dirty = false;
            AfterChange();
        }

        /// <summary>
        /// Turns one session change into log lines, banners and board updates. Each case either
        /// clears the decision UI or leaves it for AfterChange to rebuild.
        /// </summary>
        private void Present(ClientGame game, GameChange change)
        {
            var viewer = game.Seat;
            // Every change, including a refusal or a banner-only one, leads to one AfterChange
            // once the queue settles.
            _dirty = true;
            switch (change)
            {
                // The decision is dropped before the animation, so no input can act on options
                // from before this command. The animation plan and the log are both built from
                // facts taken from the view that came with the change.
                case Played played:
                    _interaction = null;
                    ClearDecisionUi(clearDetail: false);
                    var facts = CardFacts.From(game.Cards, played.View);
                    var lines = _log.Describe(facts, viewer, played.Events);
                    _history[viewer.Index].AddRange(lines);
                    _hud.AppendLog(lines);
                    _player.Play(PresentationPlanner.Plan(facts, viewer, played.Events),
                        _settings.DurationFactor, () => _dirty = true, played.View);
                    break;

                case Refused refused:
                    Debug.LogWarning("EltaTia: a command was refused: " + refused.Code);
                    // Stale refusals only go to the debug log; every other refusal also shows a
                    // short banner.
                    if (refused.Code != "Stale")
                    {
                        _hud.Banner(_content.Text.Get("hud.commandRejected"), 2f);
                    }
                    break;

                case OpponentChanged:
                    // Three cases: the opponent came back; the opponent dropped with a countdown
                    // of seconds left; or the opponent left with no countdown.
                    var opponentName = Name(viewer.Opponent);
                    if (game.OpponentConnected)
                    {
                        _hud.Banner(_content.Text.Get("online.opponentBack", opponentName), 3f);
                    }
                    else if (game.OpponentSecondsLeft is { } seconds)
                    {
                        _hud.Banner(_content.Text.Get("online.opponentLost", opponentName, seconds), 5f);
                    }
                    else
                    {
                        _hud.Banner(_content.Text.Get("online.opponentLeft", opponentName), 5f);
                    }
                    break;

                case RematchChanged:
                    // A banner appears only when exactly one side wants a rematch. When both or
                    // neither want one, nothing is shown.
                    if (game.RematchWanted[viewer.Opponent.Index] && !game.RematchWanted[viewer.Index])
                    {
                        _hud.Banner(_content.Text.Get("online.rematchOffered", Name(viewer.Opponent)), 6f);
                    }
                    else if (game.RematchWanted[viewer.Index] && !game.RematchWanted[viewer.Opponent.Index])
                    {
                        _hud.Banner(_content.Text.Get("online.rematchWaiting", Name(viewer.Opponent)), 6f);
                    }
                    break;

                // A restart in the same session clears everything Begin would, except the table,
                // the log formatter and the cameras.
                case Restarted:
                    _hud.HideOverlay();
                    _hud.ClearLog();
                    _history[0].Clear();
                    _history[1].Clear();
                    _lastSeen.Clear();
                    _gameOverShown = false;
                    _interaction = null;
                    ClearDecisionUi(clearDetail: true);
                    _board.Clear();
                    break;

                case Resynced resynced:
                    // Rebuild the log from the history that came with the resync, then snap
                    // the board to the current view.
                    _history[viewer.Index].Clear();
                    var acting = CardFacts.From(game.Cards, game.View);
                    foreach (var batch in resynced.History)
                    {
                        _history[viewer.Index].AddRange(_log.Describe(acting, viewer, batch.Events));
                    }
                    // Keeps only the newest lines. For example, if the limit were 200 and 230
                    // lines were rebuilt, the oldest 30 would be dropped.
                    if (_history[viewer.Index].Count > Hud.MaxLogLines)
                    {
                        _history[viewer.Index].RemoveRange(0, _history[viewer.Index].Count - Hud.MaxLogLines);
                    }
                    _hud.ClearLog();
                    _hud.AppendLog(_history[viewer.Index]);
                    _board.gameObject.SetActive(true);
                    _board.SetViewer(viewer);
                    _board.Sync(game.View, null);
                    break;
            }
        }

        /// <summary>
        /// The state is settled and nothing is animating: decide what the player may do
        /// next, or who is holding the machine.
        /// </summary>
        private void AfterChange()
        {
            // Runs once the queue is empty and nothing is animating. In order, it shows the game
            // over, starts a handover, or builds the next Interaction and refreshes the UI.
            if (_table is null)
            {
                return;
            }
            // Any settled change drops the pause flag. RefreshUi below then replaces the open
            // dialog through ShowDialogs.
            _pauseOpen = false;
            var game = Game;
            if (game is not null && game.IsOver)
            {
                if (!_gameOverShown)
                {
                    ShowGameOver();
                }
                return;
            }

            // A handover needs the current player to leave the screen. Their view and camera are
            // saved, the board is cleared and hidden, and the handover overlay waits for
            // ConfirmHandover.
            if (_table.HandoverPending)
            {
                if (_table.Viewer is { } holding && game?.View is not null)
                {
                    // Remember where the player was, so coming back realigns them there.
                    _lastSeen[holding] = game.View;
                    _cameras[holding] = _view.Target;
                }
                _interaction = null;
                EndDragSilently();
                _hud.HideDialog();
                _hud.HideActionMenu();
                ClearDecisionUi(clearDetail: true);
                _board.Clear();
                _board.gameObject.SetActive(false);
                _waitingForHandover = true;
                // The overlay names the player who must decide next.
                _hud.ShowHandover(Name(_table.Decider!.Value), ConfirmHandover);
                return;
            }

            if (game?.View is null)
            {
                return;
            }
            // When the seat is not deciding, or an answer is pending, the Interaction gets no
            // legal commands. An Interaction is still built in the first case so the prompt and
            // highlights describe the waiting state; in the second, no Interaction exists.
            var legal = game.MustDecide && !game.AwaitingAnswer ? game.Legal : Array.Empty<Command>();
            _interaction = game.AwaitingAnswer ? null : Interaction.Create(game.View, legal, game.Seat);
            RefreshUi();
        }

        /// <summary>
        /// Reveals the board to the player now holding the device. Their camera and log are
        /// restored, and the events since they last looked are replayed. Guarded so a second
        /// confirm, from Space or the overlay, does nothing.
        /// </summary>
        private void ConfirmHandover()
        {
            if (!_waitingForHandover || _table is null)
            {
                return;
            }
            _waitingForHandover = false;
            // Recorded so Update ignores skip presses on this frame and the next.
            _handoverFrame = Time.frameCount;
            // Returns the events this viewer has not yet seen. They are described into the log
            // and, when there is a saved view, animated below.
            var events = _table.ConfirmHandover();
            var viewer = _table.Viewer!.Value;
            var game = Game;
            _hud.HideOverlay();
            if (_startNotice != null)
            {
                _hud.Banner(_startNotice, StartNoticeSeconds);
                _startNotice = null;
            }
            ClearDecisionUi(clearDetail: true);
            _board.gameObject.SetActive(true);
            _board.SetViewer(viewer);

            // Each player gets back the camera they left.
            _view.SetState(_cameras.TryGetValue(viewer, out var saved)
                ? saved
                : CameraState.For(_settings.StartView, _view.Bounds));

            // Their own events, or the board would appear already done.
            var viewerFacts = CardFacts.From(game.Cards, game.View);
            // The lines are added to this viewer's own history, which is then trimmed to
            // Hud.MaxLogLines and written to the cleared HUD log.
            var lines = _log.Describe(viewerFacts, viewer, events);
            var log = _history[viewer.Index];
            log.AddRange(lines);
            if (log.Count > Hud.MaxLogLines)
            {
                log.RemoveRange(0, log.Count - Hud.MaxLogLines);
            }
            _hud.ClearLog();
            _hud.AppendLog(log);
            _dirty = true;
            // A replay needs both a saved starting view and something to show. Without them, the
            // _dirty flag lets the next ProcessChanges run AfterChange, which syncs straight to
            // the current view. The replay runs at half speed or faster: a factor of 1 becomes
            // 0.5, while 0.3 stays 0.3.
            if (_lastSeen.TryGetValue(viewer, out var before) && events.Count > 0)
            {
                // `before` is their last applied state: sync to that, then play back
                // whatever happened since.
                _board.Sync(before, null);
                var steps = PresentationPlanner.Plan(viewerFacts, viewer, events);
                _player.Play(steps, Mathf.Min(_settings.DurationFactor, 0.5f), () => _dirty = true, game.View);
            }
        }

        // --- input ----------------------------------------------------------------

        private void Submit(Command command)
        {
            // Clears every decision surface before submitting, so nothing from the old decision
            // stays clickable. ProcessChanges then presents the outcome at once when the table has
            // already queued it.
            _hud.HideDialog();
            _hud.HideActionMenu();
            _interaction = null;
            ClearDecisionUi(clearDetail: false);
            _commands++;
            _table.Submit(command);
            ProcessChanges();
        }

        private void ClearDecisionUi(bool clearDetail)
        {
            // clearDetail also drops the hovered card, so the next hover shows its detail again.
            _hud.ClearDecision();
            if (clearDetail)
            {
                _hud.ClearDetail();
                _hovered = null;
            }
        }

        /// <summary>
        /// Shows the result overlay once per game. The winner and reason come from the final view
        /// when there is one, otherwise from the session's game-over record, and an unknown reason
        /// defaults to Aborted.
        /// </summary>
        private void ShowGameOver()
        {
            _gameOverShown = true;
            _interaction = null;
            EndDragSilently();
            ClearDecisionUi(clearDetail: false);
            var game = Game;
            var view = game.View;
            var winner = view?.Winner ?? game.Over?.Winner;
            var reason = view?.EndReason ?? game.Over?.Reason ?? EndReason.Aborted;
            var loser = winner?.Opponent;
            string reasonText = reason switch
            {
                EndReason.SimultaneousLeaderCapture => _content.Text.Get("end.simultaneousLeaderCapture"),
                EndReason.DeckedOut => _content.Text.Get("end.deckedOut", Name(loser!.Value)),
                EndReason.Conceded => _content.Text.Get("end.conceded", Name(loser!.Value)),
                EndReason.Disconnected => _content.Text.Get(
                    game.Over?.Cause == Net.Protocol.GameOverCause.Absent ? "end.absent" : "end.disconnected",
                    Name(loser!.Value)),
                EndReason.Aborted => _content.Text.Get(AbortKey(game.Over?.Cause)),
                _ => _content.Text.Get("end.leaderCaptured", Name(loser!.Value)),
            };
            // With a viewer and a final view, the board is shown and synced so the end position
            // stays visible behind the overlay.
            var viewer = _table.Viewer;
            if (viewer is not null && view is not null)
            {
                _board.gameObject.SetActive(true);
                _board.Sync(view, null);
            }
            // Captured now because Stop or the next start clears _test, while the restart button
            // must still know which test to run.
            var test = _test;
            var title = winner is null ? _content.Text.Get("gameOver.noWinner") : _content.Text.Get("gameOver.title", Name(winner.Value));
            Action restart = null;
            // Offline games restart locally with the same setup. Online games offer a rematch
            // request unless they were aborted, in which case restart stays null and no restart
            // action is passed to the HUD.
            if (!_table.IsOnline)
            {
                restart = () =>
                {
                    _hud.HideOverlay();
                    if (test != null)
                    {
                        StartTest(test);
                    }
                    else
                    {
                        StartNew(_setup);
                    }
                };
            }
            else if (reason != EndReason.Aborted)
            {
                restart = () => RematchRequested?.Invoke();
            }
            _hud.ShowGameOver(title, reasonText, restart, RequestLeave,
                test != null ? _content.Text.Get("game.backToWorkshop") : null);
        }

        /// <summary>
        /// Picks the text key for an aborted game from the server's cause. Any other cause, or
        /// none, gives the generic aborted text.
        /// </summary>
        private static string AbortKey(Net.Protocol.GameOverCause? cause) => cause switch
        {
            Net.Protocol.GameOverCause.ServerUpdate => "end.serverUpdate",
            Net.Protocol.GameOverCause.Error => "end.error",
            _ => "end.aborted",
        };

        public event Action RematchRequested;

        /// <summary>
        /// Sends a test game back to the workshop and any other game back to the menu.
        /// </summary>
        private void RequestLeave()
        {
            if (IsTestGame)
            {
                WorkshopRequested?.Invoke();
            }
            else
            {
                MenuRequested?.Invoke();
            }
        }

        /// <summary>
        /// Syncs the board with highlights for the current options, then rebuilds the header,
        /// player plates, prompt, cascade, buttons and any dialog. It expects the game and its view
        /// to exist, which AfterChange checks before calling it.
        /// </summary>
        private void RefreshUi()
        {
            var game = Game;
            var viewer = game.Seat;
            var view = game.View;
            _board.Sync(view, Highlights(view));

            // Before the first real turn (turn 0, or the setup recruit step) the header shows turn
            // 0 and the plates mark no turn player.
            var started = view.TurnNumber > 0 && view.Step != Step.SetupRecruit;
            _hud.SetHeader(started ? view.TurnNumber : 0, view.Step,
                Name(view.TurnPlayer), view.TurnPlayer == viewer, view.Window is null ? null : Name(view.Window.Priority));
            var plates = PlayerPlates.For(view, BattlefieldMood.From(view, _content.Layout, id => _content.Cards.TryGet(id, out var d) ? d.Attribute : null),
                started ? view.TurnPlayer : (PlayerId?)null, view.Window?.Priority, Name);
            _hud.SetPlayers(plates.self, plates.opponent);

            // While the computer is to act, a fixed thinking prompt replaces the decision prompt.
            _prompt = _table.ComputerToAct
                ? _content.Text.Get("prompt.computerThinking")
                : Prompts.For(view, viewer, _interaction, _content.Text,
                    new[] { Name(PlayerId.P1), Name(PlayerId.P2) }, _table.Rules);
            // Restarts the local countdown base, since the clock's SecondsLeft is read as of this
            // refresh.
            _clockFrom = Time.unscaledTime;
            ShowPrompt();
            _hud.SetCascade(view, CardName, Name, c => c == null || !_content.Cards.TryGet(c.CardId, out var d) ? null : d);
            _hud.SetButtons(Buttons());
            ShowDialogs(view);
        }

        /// <summary>The prompt with whoever holds the clock and how long they have left.</summary>
        private void ShowPrompt()
        {
            // Without a running clock or a prompt, only the prompt (or an empty string) is shown.
            // Otherwise the seconds left are SecondsLeft minus the whole seconds since _clockFrom,
            // floored at 0. For example, 30 seconds with 2.7 seconds elapsed shows 28.
            var clock = Game?.Clock;
            if (clock?.Running is null || _prompt is null)
            {
                _hud.SetPrompt(_prompt ?? "");
                return;
            }
            var left = Mathf.Max(0, clock.SecondsLeft - (int)(Time.unscaledTime - _clockFrom));
            _hud.SetPrompt(_content.Text.Get("online.clock", _prompt, left));
        }

        /// <summary>While the server is gone there is nothing the player may do; the only
        /// way out is to give the game up.</summary>
        public void SetConnectionLost(bool lost, Action giveUp)
        {
            // Acts only when the state changes and a game exists. Losing the connection drops the
            // decision and shows a dialog whose only button gives the game up. Regaining it hides
            // the dialog and marks the state dirty, so the next ProcessChanges rebuilds the
            // decision.
            if (lost == _connectionLost || _table is null)
            {
                return;
            }
            _connectionLost = lost;
            if (lost)
            {
                _interaction = null;
                _hud.HideActionMenu();
                _hud.ShowOptionsDialog(_content.Text.Get("online.reconnecting"), Array.Empty<HudOption>(),
                    new[] { new HudButton(_content.Text.Get("online.giveUp"), giveUp, cta: false) });
            }
            else
            {
                _hud.HideDialog();
                _dirty = true;
            }
        }

        internal bool ConnectionLostForTests => _connectionLost;

        /// <summary>The card's name, or the face-down text when it is hidden or unknown.</summary>
        private string CardName(VisibleCard card) => card is null || !_content.Cards.TryGet(card.CardId, out var definition)
            ? _content.Text.Get("detail.faceDown") : definition.Name;

        /// <summary>
        /// Resolves an instance through the session's card map. A card unknown there or missing
        /// from the content reads as face-down.
        /// </summary>
        private string CardName(InstanceId id)
        {
            var cardId = Game?.Cards.CardIdOf(id);
            return cardId is not { } known || !_content.Cards.TryGet(known, out var definition)
                ? _content.Text.Get("detail.faceDown") : definition.Name;
        }

        /// <summary>
        /// Maps the Interaction's button-type options to HUD buttons. Trigger uses get a label
        /// built from the offered trigger. Cancel is added when the Interaction can step back, and
        /// Concede goes through a confirmation rather than being applied directly. Without an
        /// Interaction the list is empty.
        /// </summary>
        private IEnumerable<HudButton> Buttons()
        {
            var t = _content.Text;
            var list = new List<HudButton>();
            if (_interaction is null)
            {
                return list;
            }
            foreach (var option in _interaction.Options)
            {
                switch (option)
                {
                    case PickButton { Kind: ButtonKind.EndPhase }:
                        list.Add(new HudButton(t.Get("hud.endPhase"), () => Apply(option), cta: true));
                        break;
                    case PickButton { Kind: ButtonKind.Pass }:
                        list.Add(new HudButton(t.Get("hud.pass"), () => Apply(option), cta: true));
                        break;
                    case PickButton { Kind: ButtonKind.SkipRecruit }:
                        // Skipping recruitment uses the same label as passing.
                        list.Add(new HudButton(t.Get("hud.pass"), () => Apply(option), cta: true));
                        break;
                    case PickButton { Kind: ButtonKind.Done }:
                        list.Add(new HudButton(t.Get("hud.done"), () => Apply(option), cta: true));
                        break;
                    case PickAction { Kind: ActionKind.UseTrigger } a:
                        list.Add(new HudButton(t.Get("action.useTrigger", TriggerLabel(a.Index)), () => Apply(option),
                            cta: false));
                        break;
                }
            }
            if (_interaction.CanCancel)
            {
                list.Add(new HudButton(t.Get("hud.cancel"), Cancel, cta: false));
            }
            if (_interaction.Options.Contains(new PickButton(ButtonKind.Concede)))
            {
                list.Add(new HudButton(t.Get("hud.concede"), AskConcede, cta: false));
            }
            return list;
        }

        internal bool PauseOpen => _pauseOpen;

        /// <summary>
        /// The pause screen over a running game. Refused during a handover or while an
        /// animation plays.
        /// </summary>
        internal void OpenPause()
        {
            // Refused without a game, during a handover or while animating. Online games offer no
            // leave button here, so conceding is the only way out that the pause screen offers for
            // them.
            if (_table is null || _waitingForHandover || _player.Busy)
            {
                return;
            }
            var t = _content.Text;
            _pauseOpen = true;
            _hud.HideActionMenu();
            var buttons = new List<HudButton> { new(t.Get("pause.resume"), ClosePause, cta: true) };
            if (!_table.IsOnline)
            {
                buttons.Add(new HudButton(t.Get(IsTestGame ? "game.backToWorkshop" : "pause.menu"), LeaveToMenu, cta: false));
            }
            // Concede is offered only when the current decision includes it as an option.
            if (_interaction is not null && _interaction.Options.Contains(new PickButton(ButtonKind.Concede)))
            {
                buttons.Add(new HudButton(t.Get("hud.concede"), AskConcede, cta: false));
            }
            _hud.ShowOptionsDialog(t.Get("pause.title"), Array.Empty<HudOption>(), buttons);
        }

        /// <summary>
        /// Hides the pause dialog. If a decision is pending and nothing is animating, it refreshes
        /// the UI so any decision dialog the pause replaced is opened again.
        /// </summary>
        internal void ClosePause()
        {
            if (!_pauseOpen)
            {
                return;
            }
            _pauseOpen = false;
            _hud.HideDialog();
            if (_table is not null && _interaction is not null && !_player.Busy)
            {
                RefreshUi();
            }
        }

        /// <summary>
        /// Clears the pause flag before raising the leave event.
        /// </summary>
        internal void LeaveToMenu()
        {
            _pauseOpen = false;
            RequestLeave();
        }

        private void AskConcede()
        {
            // Needs a seat viewer, since the question names that seat's opponent. Refused while
            // animating or during a handover.
            if (_table is null || _table.Viewer is not { } viewer || _player.Busy || _waitingForHandover)
            {
                return;
            }
            var t = _content.Text;
            // Setting the pause flag holds the computer and lets Escape in Update close this
            // question through ClosePause.
            _pauseOpen = true;
            _hud.HideActionMenu();
            _hud.ShowOptionsDialog(t.Get("concede.confirm", Name(viewer.Opponent)), Array.Empty<HudOption>(), new[]
            {
                new HudButton(t.Get("concede.yes"), () => { _pauseOpen = false; _hud.HideDialog(); Apply(new PickButton(ButtonKind.Concede)); }, cta: false),
                new HudButton(t.Get("hud.cancel"), ClosePause, cta: true),
            });
        }

        /// <summary>
        /// Labels an offered trigger as its keyword name, or its formatted effect name, followed by
        /// the carrier card in parentheses. An index outside the offers, or an offer without an
        /// effect id, gives "?".
        /// </summary>
        private string TriggerLabel(int index)
        {
            var offers = Game?.View?.OfferedTriggers;
            if (offers is null || index < 0 || index >= offers.Count || offers[index].EffectId is null)
            {
                return "?";
            }
            var offer = offers[index];
            var definition = _content.Cards.Effect(offer.EffectId);
            return (definition.KeywordName ?? CardFormatter.EffectName(definition.Key)) + " (" + CardName(offer.Carrier) + ")";
        }

        /// <summary>
        /// Marks the mulligan choice cards at all times. When a decision is pending, it also
        /// highlights each card, slot or target the options point at. The first card picked on the
        /// current path becomes the selected card.
        /// </summary>
        private BoardHighlights Highlights(PlayerView view)
        {
            var h = new BoardHighlights { Focus = BoardFocus.For(view) };
            foreach (var id in view.Self.MulliganChoice.Select(c => c.Id))
            {
                h.Marked.Add(id);
            }
            if (_interaction is null)
            {
                return h;
            }
            var choice = view.PendingChoice;
            foreach (var option in _interaction.Options)
            {
                switch (option)
                {
                    case PickCard pc:
                        h.Cards.Add(pc.Card);
                        break;
                    case PickSlot ps:
                        h.Slots.Add((ps.Player, ps.Slot));
                        break;
                    case PickTarget pt:
                        // A target also lights the card occupying the targeted slot, if any.
                        h.Slots.Add((pt.Target.Player, pt.Target.Slot));
                        var host = CardAt(view, pt.Target.Player, pt.Target.Slot);
                        if (host is not null)
                        {
                            h.Cards.Add(host.Id);
                        }
                        break;
                    // A pending-choice option lights the slot and target it refers to. Indexes
                    // beyond the choice's options are skipped.
                    case PickOption po when choice?.Options is not null && po.Index < choice.Options.Count:
                        var chosen = choice.Options[po.Index];
                        if (chosen.Slot is { } slot && chosen.Player is { } player)
                        {
                            h.Slots.Add((player, slot));
                        }
                        if (chosen.Target is { } target)
                        {
                            h.Slots.Add((target.Player, target.Slot));
                        }
                        break;
                }
            }
            h.Selected = _interaction.Path.OfType<PickCard>().Select(p => (InstanceId?)p.Card).FirstOrDefault();
            return h;
        }

        /// <summary>
        /// Looks on the owner's side, soul slots first and then realm slots. It returns null when
        /// neither holds a card.
        /// </summary>
        private static VisibleCard CardAt(PlayerView view, PlayerId owner, SlotId slot)
        {
            var side = view.Self.Player == owner ? view.Self : view.Opponent;
            return side.SoulSlots.FirstOrDefault(s => s.Slot == slot)?.Soul
                   ?? side.RealmSlots.FirstOrDefault(r => r.Slot == slot)?.Realm;
        }

        /// <summary>
        /// Opens the dialog the current decision needs: a number, a list of options or
        /// the leader pick. One dialog is open at a time.
        /// </summary>
        private void ShowDialogs(PlayerView view)
        {
            // Starts by hiding any dialog, so at most one is open. Only option steps of a choice
            // belonging to this viewer open a number or list dialog. Leader selection opens a list
            // only before anything has been picked.
            _hud.HideDialog();
            if (_interaction is null)
            {
                return;
            }
            var t = _content.Text;
            var choice = view.PendingChoice;
            if (_interaction.Step == InteractionStep.Option && choice?.Options is not null && choice.Player == view.Viewer)
            {
                switch (choice.Kind)
                {
                    case ChoiceKind.ChooseNumber:
                        // Offers the range 1 to the option count, then maps the chosen number back
                        // to the option carrying it. For example, options numbered 1, 2 and 3 with
                        // 2 chosen apply index 1. A number no option carries applies nothing.
                        _hud.ShowNumberDialog(t.Get("prompt.chooseNumber"), 1, choice.Options.Count,
                            n =>
                            {
                                var index = choice.Options.ToList().FindIndex(o => o.Number == n);
                                if (index >= 0)
                                {
                                    Apply(new PickOption(index));
                                }
                            });
                        return;
                    case ChoiceKind.OrderEffects:
                    case ChoiceKind.ChooseCards:
                        var options = new List<HudOption>();
                        for (var i = 0; i < choice.Options.Count; i++)
                        {
                            var index = i;
                            var id = choice.Options[i].Card;
                            // A hidden card is shown by its 1-based position, for example "#3".
                            var label = id is { } known ? CardName(known) : "#" + (i + 1);
                            options.Add(new HudOption
                            {
                                Label = label,
                                OnClick = () => Apply(new PickOption(index)),
                                OnHover = id is { } shown ? (Action)(() => ShowCardDetail(shown)) : null,
                            });
                        }
                        _hud.ShowOptionsDialog(Prompts.For(view, view.Viewer, _interaction, t,
                            new[] { Name(PlayerId.P1), Name(PlayerId.P2) }, _table.Rules), options);
                        return;
                }
            }
            if (view.Step == Step.LeaderSelection && _interaction.Path.Count == 0)
            {
                var options = _interaction.Options.OfType<PickCard>()
                    .Select(pc => new HudOption
                    {
                        Label = CardName(pc.Card),
                        Stats = Definition(pc.Card) is { } leader ? Hud.StatValues(leader) : null,
                        OnClick = () => Apply(pc), OnHover = () => ShowCardDetail(pc.Card),
                    }).ToList();
                // No dialog opens when the leader step offers no cards.
                if (options.Count > 0)
                {
                    _hud.ShowOptionsDialog(t.Get("prompt.chooseLeader"), options);
                }
            }
        }

        /// <summary>
        /// The definition for an instance, or null when the session does not know its card or the
        /// content lacks it.
        /// </summary>
        private CardDefinition Definition(InstanceId id)
        {
            var cardId = Game?.Cards.CardIdOf(id);
            return cardId is not { } known || !_content.Cards.TryGet(known, out var definition) ? null : definition;
        }

        private void ShowCardDetail(InstanceId id)
        {
            if (Definition(id) is { } definition)
            {
                _hud.ShowDetail(definition, null, false);
            }
        }

        // --- seams for tests ------------------------------------------------------

        internal GameTable Session => _table;
        internal LoadedContent ContentForTests => _content;
        internal TestGameSetup TestForTests => _test;

        internal void RaiseFailedForTests(string reportPath)
        {
            Failed?.Invoke(reportPath);
        }
        internal Hud HudForTests => _hud;
        internal void ShowCardDetailForTests(InstanceId id) => ShowCardDetail(id);

        internal Interaction CurrentInteraction => _interaction;
        internal bool Animating => _player.Busy;
        internal bool WaitingForHandover => _waitingForHandover;
        internal void ConfirmHandoverForTests() => ConfirmHandover();
        internal void ApplyForTests(Pick pick) => Apply(pick);
        internal BoardCamera ViewForTests => _view;
        internal BoardView BoardForTests => _board;
        internal PresentationPlayer PlayerForTests => _player;
        internal (CardView, SlotView) PickAtForTests(Vector2 screen) => PickAt(screen);

        internal void PointerForTests(Vector2 screen, bool pressed, bool released) =>
            PointerFrame(screen, pressed, released, over: false);

        internal void ScrollForTests(Vector2 screen, int notches, bool tilt) => Scroll(screen, notches, tilt);
        internal void ToggleViewForTests() => ToggleView();
        internal CardView DraggingForTests => _dragging;

        // --- headless driving (tests) ----------------------------------------------

        internal void AutoStep(int seed)
        {
            // One headless step. In priority order: skip a running animation, confirm a pending
            // handover, or apply one random offered option other than Concede. It does nothing
            // while the computer acts or an answer is pending.
            if (_table is null || Over)
            {
                return;
            }
            _autoRandom ??= new System.Random(seed);
            if (_player.Busy)
            {
                _player.Skip();
                return;
            }
            if (_waitingForHandover)
            {
                ConfirmHandover();
                return;
            }
            if (_interaction is null || _table.ComputerToAct || (Game?.AwaitingAnswer ?? false))
            {
                return;
            }
            var allowed = _interaction.Options.Where(o => o is not PickButton { Kind: ButtonKind.Concede }).ToList();
            if (allowed.Count == 0)
            {
                return;
            }
            // Now and then prefers a button, so phases and turns move on.
            var choices = allowed.Where(o => o is PickButton).ToList();
            // When buttons are on offer, there is a 35 in 100 chance that one of them is picked.
            // Otherwise any allowed option is picked with equal chance.
            var pick = choices.Count > 0 && _autoRandom.Next(100) < 35
                ? choices[_autoRandom.Next(choices.Count)] : allowed[_autoRandom.Next(allowed.Count)];
            Apply(pick);
        }

        /// <summary>
        /// Stops every coroutine running on this behaviour before starting the drive.
        /// </summary>
        internal void AutoPlay(int commands)
        {
            StopAllCoroutines();
            StartCoroutine(AutoPlayRoutine(commands));
        }

        private System.Collections.IEnumerator AutoPlayRoutine(int commands)
        {
            // The target counts from the commands already submitted, so a call asks for that many
            // more commands.
            var target = _commands + commands;
            while (_table is not null && !Over && _commands < target)
            {
                // The seed matters only if no AutoStep has run yet in this controller.
                AutoStep(17);
                yield return null; // let animations and the computer think
            }
        }

        /// <summary>
        /// Advances until a command was actually submitted, a handover was confirmed or the
        /// game is over, taking at most 30 steps.
        /// </summary>
        internal void AutoCommand(int seed)
        {
            // Also returns early when a handover that was pending at the start has been confirmed.
            // After 30 steps it gives up even if nothing happened.
            var before = _commands;
            var wasHandover = _waitingForHandover;
            for (var i = 0; i < 30 && _table is not null && !Over; i++)
            {
                AutoStep(seed);
                if (_commands != before || (wasHandover && !_waitingForHandover))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Ignores picks the current Interaction does not offer, and any pick while animating. A
        /// pick that completes a command submits it. Otherwise the Interaction advances and the UI
        /// is refreshed, and an action step opens the action menu.
        /// </summary>
        private void Apply(Pick pick)
        {
            if (_interaction is null || _player.Busy || !_interaction.Options.Contains(pick))
            {
                return;
            }
            var outcome = _interaction.Pick(pick);
            if (outcome.Command is not null)
            {
                Submit(outcome.Command);
            }
            else
            {
                _interaction = outcome.Next;
                RefreshUi();
                if (_interaction.Step == InteractionStep.Action)
                {
                    ShowActionMenu();
                }
            }
        }

        /// <summary>
        /// A drag in progress is cancelled first, without stepping the Interaction back. Otherwise
        /// the Interaction steps back one pick if it can.
        /// </summary>
        private void Cancel()
        {
            if (_player.Busy)
            {
                return;
            }
            if (_dragging != null)
            {
                EndDragSilently();
                RefreshUi();
                return;
            }
            if (_interaction is null || !_interaction.CanCancel)
            {
                return;
            }
            _hud.HideActionMenu();
            _interaction = _interaction.Cancel();
            RefreshUi();
        }

        /// <summary>
        /// Lists each offered action plus Cancel. The menu opens at the mouse position, or at the
        /// screen centre when there is no mouse.
        /// </summary>
        private void ShowActionMenu()
        {
            var t = _content.Text;
            var buttons = new List<HudButton>();
            foreach (var pa in _interaction.Options.OfType<PickAction>())
            {
                var label = pa.Kind switch
                {
                    ActionKind.Attack => t.Get("action.attack"),
                    ActionKind.Activate => t.Get("action.activate", CardFormatter.EffectName(pa.EffectKey)),
                    ActionKind.SetOff => t.Get("action.setOff"),
                    ActionKind.Recruit => t.Get("action.recruit"),
                    ActionKind.Cast => t.Get("action.cast"),
                    ActionKind.Equip => t.Get("action.equip"),
                    ActionKind.LayAmbush => t.Get("action.layAmbush"),
                    ActionKind.Invoke => t.Get("action.invoke"),
                    _ => pa.Kind.ToString(),
                };
                var pick = pa;
                buttons.Add(new HudButton(label, () => Apply(pick), cta: false));
            }
            buttons.Add(new HudButton(t.Get("hud.cancel"), Cancel, cta: false));
            // No mouse device, for example in headless runs, puts the menu at the screen centre.
            var anchor = Mouse.current is not null
                ? Mouse.current.position.ReadValue()
                : new Vector2(Screen.width / 2f, Screen.height / 2f);
            _hud.ShowActionMenu(anchor, buttons);
        }

        // --- world input (mouse down, hover, click/drag) --------------------------

        private void Update()
        {
            // Per frame, in order: hold or release the computer, tick the table, present changes,
            // refresh the clock prompt, read camera input, then route game input. Pause, handover,
            // animation and game-over checks each stop the frame before pointer handling.
            _hud?.Tick();
            if (_table is null)
            {
                return;
            }
            // The computer waits while anything is still to be seen or answered, so it does not
            // act while its previous move is still animating or queued.
            _table.HoldComputer(_player.Busy || _pauseOpen || _waitingForHandover
                || (Game?.PendingChanges ?? 0) > 0, _settings.DurationFactor);
            _table.Tick();
            if (!_connectionLost)
            {
                ProcessChanges();
            }
            if (_table is null)
            {
                return; // Failed handler dismantled the game
            }
            // Refresh the clock in the prompt four times a second while a clock is running.
            if (Time.unscaledTime >= _nextClockTick && (Game?.Clock?.Running is not null) && !_player.Busy)
            {
                _nextClockTick = Time.unscaledTime + 0.25f;
                ShowPrompt();
            }
            if (_connectionLost)
            {
                return;
            }
            var mouse = Mouse.current;
            var keyboard = Keyboard.current;
            var click = mouse != null && mouse.leftButton.wasPressedThisFrame;
            var space = keyboard != null && keyboard.spaceKey.wasPressedThisFrame;

            if (keyboard != null && keyboard.vKey.wasPressedThisFrame)
            {
                ToggleView();
            }
            if (mouse is not null)
            {
                var wheel = mouse.scroll.ReadValue();
                // The dominant scroll axis is used. Shift switches from zoom to tilt, and
                // switching mode resets the accumulator so a partial notch does not carry over.
                // Notches are counted in whole detents of WheelDetent.
                var request = Mathf.Abs(wheel.y) >= Mathf.Abs(wheel.x) ? wheel.y : wheel.x;
                var tilt = keyboard != null && keyboard.shiftKey.isPressed;
                if (tilt != _wheelTilts)
                {
                    _wheel.Reset();
                    _wheelTilts = tilt;
                }
                var notches = _wheel.Add(request / WheelDetent);
                if (notches != 0)
                {
                    Scroll(mouse.position.ReadValue(), notches, tilt);
                }
            }

            if (_player.Busy)
            {
                // A click or Space skips the running animation, except on the frame of a handover
                // confirm and the frame after.
                if ((click || space) && Time.frameCount > _handoverFrame + 1)
                {
                    _player.Skip();
                }
                return;
            }
            if (_waitingForHandover)
            {
                if (space)
                {
                    ConfirmHandover();
                }
                return;
            }
            if (Over)
            {
                return;
            }
            var escape = keyboard != null && keyboard.escapeKey.wasPressedThisFrame;
            if (_pauseOpen)
            {
                if (escape)
                {
                    ClosePause();
                }
                return;
            }
            if (keyboard != null && keyboard.f1Key.wasPressedThisFrame)
            {
                _hud.ToggleLog();
            }
            if (escape)
            {
                // Escape first cancels a drag or a cancellable step; only when there is nothing to
                // cancel does it open the pause screen.
                if (_dragging != null || (_interaction is not null && _interaction.CanCancel))
                {
                    Cancel();
                }
                else
                {
                    OpenPause();
                }
                return;
            }
            var rightClick = mouse != null && mouse.rightButton.wasPressedThisFrame;
            if (rightClick)
            {
                Cancel();
            }
            if (space)
            {
                PressPrimary();
            }
            if (mouse is null)
            {
                return;
            }
            var screen = mouse.position.ReadValue();
            // The pointer counts as over UI when an overlay is open or the UI document is under
            // it. That blocks hover and drops a drag without applying it.
            PointerFrame(screen, click, mouse.leftButton.wasReleasedThisFrame,
                _hud.OverlayOpen || Ui.IsPointerOverUi(_document, screen));
        }

        /// <summary>Camera input is blocked while a dialog, a menu, an overlay or a decision owns it.</summary>
        private bool CameraInputAllowed => _table is not null && !_waitingForHandover && !_pauseOpen
            && !_hud.OverlayOpen && !_hud.DialogOpen && !_hud.ActionMenuOpen && !Over;

        private void Scroll(Vector2 screen, int notches, bool tilt)
        {
            // Wheel input over the UI, or while a dialog, menu or decision owns input, does not
            // move the camera.
            if (!CameraInputAllowed || Ui.IsPointerOverUi(_document, screen))
            {
                return;
            }
            if (tilt)
            {
                _view.TiltBy(notches);
            }
            else
            {
                _view.ZoomAt(screen, notches);
            }
        }

        private void ToggleView()
        {
            if (CameraInputAllowed)
            {
                _view.Toggle();
            }
        }

        /// <summary>
        /// The scroll amount of one wheel detent: 1 when the Input System makes scrolling
        /// uniform across platforms, otherwise 120.
        /// </summary>
        private static float WheelDetent =>
            InputSystem.settings.scrollDeltaBehavior == InputSettings.ScrollDeltaBehavior.UniformAcrossAllPlatforms
                ? 1f : 120f;

        /// <summary>
        /// Collects fractional wheel deltas until they make whole notches.
        /// </summary>
        private readonly WheelAccumulator _wheel = new();
        private bool _wheelTilts;

        /// <summary>
        /// Handles one frame of the pointer. A drag in progress takes the pointer entirely;
        /// otherwise hover updates the detail and the hand zoom, and a press goes to Press.
        /// </summary>
        private void PointerFrame(Vector2 screen, bool pressed, bool released, bool over)
        {
            // --- dragging owns the pointer -------------------------------------
            if (_dragging != null)
            {
                if (_view.ScreenToPlane(screen, -DragLift, out var ray))
                {
                    var t = _dragging.transform;
                    // A hand card sits under the scaled, rotated hand parent; move it under
                    // the board so the world position lands under the pointer.
                    if (t.parent != _board.transform)
                    {
                        // Reparenting keeps the local transform, which is reset below anyway, so
                        // the card ends up flat and unscaled under the pointer.
                        t.SetParent(_board.transform, worldPositionStays: false);
                    }
                    t.position = ray;
                    t.localRotation = Quaternion.identity;
                    t.localScale = Vector3.one;
                }
                if (released)
                {
                    // Releasing over UI drops the card without applying anything and refreshes the
                    // UI.
                    if (over)
                    {
                        EndDragSilently();
                        RefreshUi();
                    }
                    else
                    {
                        EndDrag(screen);
                    }
                }
                return;
            }

            // --- hover detail ---------------------------------------------------
            if (over)
            {
                if (_hovered is not null)
                {
                    _hovered = null;
                    _hud.HideDetail();
                }
                return;
            }
            var (card, slot) = PickAt(screen);
            if (card != null && card.Definition is not null)
            {
                if (card.Id != _hovered)
                {
                    _hovered = card.Id;
                    // Passes whether the pointer is in the left half of the screen.
                    _hud.ShowDetail(card.Definition, card.Visible,
                        screen.x < Screen.width / 2f);
                }
            }
            else if (_hovered is not null)
            {
                _hovered = null;
                _hud.HideDetail();
            }
            UpdateZoom(card);

            if (pressed)
            {
                Press(card, slot, screen);
            }
        }

        /// <summary>
        /// Presses either start a drag (toward the effect and its target selection) or,
        /// when nothing is pending, are ignored. A selectable card gets both: a short
        /// click selects (second click steps forward), a drag achieves the same thing
        /// faster.
        /// </summary>
        private void Press(CardView card, SlotView slot, Vector2 screen)
        {
            // A press does nothing without a pending decision. Pressing the selected hand card
            // starts a drag that deselects it on a plain click. Pressing another own hand card
            // first steps back when that reaches the card. The press is then applied as a world
            // click, and a drag starts if the pick began a selection.
            if (_interaction is null)
            {
                return;
            }
            var mine = card is { Id: { } id } && card.Visible is { Zone: Zone.Hand } && card.Visible.Owner == _board.Viewer;

            // A card in the hand takes after the one already being built. If the old pick
            // does not fit the attempted card, step back rather than edging sideways (or
            // not at all): a grab at a third card should reach that card.
            if (mine && SelectedHandCard is { } current && card.Id == current)
            {
                StartDrag(card.Id.Value, screen, deselectOnClick: true);
                return;
            }
            // Steps back one pick only if the stepped Interaction offers the pressed card.
            // Otherwise the current Interaction is kept.
            if (mine && _interaction.CanCancel && !_interaction.Options.Contains(new PickCard(card.Id.Value))
                && _interaction.Cancel() is var stepped && stepped.Options.Contains(new PickCard(card.Id.Value)))
            {
                _hud.HideActionMenu();
                _interaction = stepped;
            }
            var selectable = mine && _interaction.Options.Contains(new PickCard(card.Id.Value));

            // A press that matches no option cancels one step when possible, so clicking empty
            // board backs out of a partial selection.
            if (!OnWorldClick(card, slot))
            {
                if (_interaction.CanCancel)
                {
                    Cancel();
                }
                return;
            }
            // The drag begins only once the pick has started a path, so a card that completed a
            // command at once is not dragged.
            if (selectable && _interaction is not null && _interaction.Path.Count > 0)
            {
                StartDrag(card.Id.Value, screen, deselectOnClick: false);
            }
        }

        /// <summary>The hand card the player has built toward, if it is still in their hand.</summary>
        private InstanceId? SelectedHandCard =>
            _interaction is { Path: { Count: > 0 } } && _interaction.Path[0] is PickCard { Card: var id }
                && _board.Find(id) is { Visible: { Zone: Zone.Hand } }
                ? id
                : null;

        /// <summary>
        /// Draws the dragged card above the rest with order 300. Does nothing if the board has no
        /// view for the card.
        /// </summary>
        private void StartDrag(InstanceId id, Vector2 screen, bool deselectOnClick)
        {
            var view = _board.Find(id);
            if (view == null)
            {
                return;
            }
            _dragging = view;
            // A dragged card is never zoomed.
            _dragging.SetZoom(false, 0f);
            _zoomed = null;
            _dragStart = screen;
            _dragDeselects = deselectOnClick;
            _dragging.SetOrder(300);
        }

        private void EndDragSilently()
        {
            // Leaves the card where it is. The RefreshUi that callers run afterwards syncs it back
            // into place.
            _dragging = null;
        }

        /// <summary>
        /// Hovering one of your own hand cards lifts it so it can be read in full above
        /// the bottom edge of the screen.
        /// </summary>
        private void UpdateZoom(CardView hovered)
        {
            // Only face-up cards in the viewer's own hand are zoomed. A different hovered card, or
            // a card whose zoom was dropped elsewhere, first unzooms the previous one.
            var wanted = hovered != null && !hovered.IsBack &&
                hovered.Visible is {Zone: Zone.Hand} &&
                hovered.Visible.Owner == _board.Viewer
                ? hovered
                : null;
            if (_zoomed != null && (_zoomed != wanted || !_zoomed.Zoomed))
            {
                if (_zoomed.Zoomed)
                {
                    _zoomed.SetZoom(false, 0f);
                }
                _zoomed = null;
            }
            if (wanted == null || _zoomed != null)
            {
                return;
            }
            const float margin = 0.08f; // keep the artwork clear of the battlefield wallpaper's lower edge
            // Places the zoomed card's lower edge a margin above the bottom of the hand area. The
            // lift is that target minus the card's current local y, floored at 0. For example,
            // with a half-height of 1, a card height of 1 and a zoom scale of 2, the target is
            // 0.08, so a card at -0.5 rises by 0.58.
            var target = -BoardCamera.HandHalfHeight + margin + CardView.Size.y * CardView.ZoomScale / 2f;
            wanted.SetZoom(true, Mathf.Max(0f, target - wanted.transform.localPosition.y));
            _zoomed = wanted;
        }

        /// <summary>
        /// A move beyond DragPixels drops the card on what lies under the pointer. A short release
        /// on the already-selected card deselects it. Any other short release leaves the new
        /// selection as the press made it.
        /// </summary>
        private void EndDrag(Vector2 screen)
        {
            var dragged = _dragging!.gameObject;
            _dragging = null;
            var moved = Vector2.Distance(screen, _dragStart) > DragPixels;
            // Hide the dragged card so the pick finds what lies beneath it.
            dragged.SetActive(false);
            // The dragged card is hidden only for this pick, so the hit test finds what lies
            // beneath it.
            var (card, slot) = PickAt(screen);
            dragged.SetActive(true);
            if (moved)
            {
                OnWorldClick(card, slot);
            }
            else if (_dragDeselects && _interaction is not null && _interaction.CanCancel)
            {
                // A click on the selected hand card deselects it.
                Cancel();
                return;
            }
            if (_table is not null && !_player.Busy && !_waitingForHandover && _interaction is not null)
            {
                RefreshUi();
            }
        }

        /// <summary>
        /// Space applies the first offered button, in the order Done, Pass, SkipRecruit, EndPhase.
        /// </summary>
        private void PressPrimary()
        {
            if (_interaction is null)
            {
                return;
            }
            foreach (var kind in new[] { ButtonKind.Done, ButtonKind.Pass, ButtonKind.SkipRecruit, ButtonKind.EndPhase })
            {
                var button = new PickButton(kind);
                if (_interaction.Options.Contains(button))
                {
                    Apply(button);
                    return;
                }
            }
        }

        // --- picking ---------------------------------------------------------------

        private (CardView card, SlotView slot) PickAt(Vector2 screen)
        {
            // Hand cards live under their own parent and are hit-tested by footprint;
            // the topmost one wins.
            if (_board.HandParent != _board.transform)
            {
                // The hand is hit-tested only when it has its own parent. The hit card with the
                // highest order wins, so overlapping cards resolve to the one drawn on top.
                var plane = BoardCamera.ScreenToHands(screen);
                CardView hand = null;
                foreach (var card in _board.Cards)
                {
                    if (card.transform.parent == _board.HandParent && card.gameObject.activeInHierarchy
                        && card.FootprintContains(plane) && (hand == null || card.Order > hand.Order))
                    {
                        hand = card;
                    }
                }
                if (hand != null)
                {
                    return (hand, null);
                }
            }
            // Table hits come from all 2D colliders at the point. The card with the highest order
            // wins; of the slots, the last one found is kept.
            if (!_view.ScreenToTable(screen, out var point))
            {
                return (null, null);
            }
            CardView topCard = null;
            SlotView slot = null;
            var best = int.MinValue;
            foreach (var collider in Physics2D.OverlapPointAll(point))
            {
                if (collider.TryGetComponent<CardView>(out var c))
                {
                    // Topmost card wins: pieces render above their slot art, and the one
                    // being dragged above everything.
                    if (c.Order > best)
                    {
                        best = c.Order;
                        topCard = c;
                    }
                }
                else if (collider.TryGetComponent<SlotView>(out var s))
                {
                    slot = s;
                }
            }
            return (topCard, slot);
        }

        /// <summary>True when the click took part in a selection; false when it matched
        /// nothing actionable.</summary>
        private bool OnWorldClick(CardView card, SlotView slot)
        {
            // The first option, in the Interaction's order, that matches the clicked card or slot
            // is applied and true is returned; false means nothing matched.
            if (_interaction is null)
            {
                return false;
            }
            _hud.HideActionMenu();
            var options = _interaction.Options;
            // A card on a soul or realm slot stands for its slot; otherwise the slot itself.
            var choice = Game?.View?.PendingChoice;
            PlayerId? player = null;
            SlotId? slotId = null;
            // A card on a soul or realm slot stands for its slot, so clicking a piece selects the
            // slot it occupies.
            if (card?.Visible is { Slot: { } } visible
                && (visible.Zone == Zone.SoulSlot || visible.Zone == Zone.RealmSlot))
            {
                player = visible.Controller;
                slotId = visible.Slot;
            }
            else if (slot != null)
            {
                player = slot.Owner;
                slotId = slot.Slot;
            }

            foreach (var option in options)
            {
                switch (option)
                {
                    case PickCard pc when card?.Id == pc.Card:
                        Apply(option);
                        return true;
                    case PickSlot ps when player == ps.Player && slotId == ps.Slot:
                        Apply(option);
                        return true;
                    case PickTarget pt when player == pt.Target.Player && slotId == pt.Target.Slot:
                        Apply(option);
                        return true;
                    // A pending-choice option matches when its slot, its target or its card is the
                    // one clicked.
                    case PickOption po when choice?.Options is not null && po.Index < choice.Options.Count:
                        var chosen = choice.Options[po.Index];
                        var atSlot = chosen.Slot is not null && chosen.Player == player && chosen.Slot == slotId;
                        var atTarget = chosen.Target is { } targetRef
                            && player == targetRef.Player && slotId == targetRef.Slot;
                        if (atSlot || atTarget || (chosen.Card is { } optionCard && card?.Id == optionCard))
                        {
                            Apply(option);
                            return true;
                        }
                        break;
                }
            }
            return false;
        }
    }
}
