/*
 * Draws the online menu pages into one container and turns the player's clicks into events,
 * leaving every real action to whoever subscribes. Render is called every frame: it folds
 * everything a page depends on into one text key and rebuilds only when that key differs from the
 * last one drawn. A rebuild clears the container and builds the page the session state calls for.
 * ShowName draws the name prompt outside that cycle, and Invalidate forces the next Render to
 * rebuild. The deck pick, time limit and join code live in fields, so a rebuild puts back what the
 * player chose or typed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Client.Data;
using EltaTia.Client.Session;
using EltaTia.Core.Data;
using EltaTia.Net.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace EltaTia.Client.Unity.UI
{
    /// <summary>
    /// The online pages on the menu's online page: the name prompt, then whatever the session
    /// stands at: connecting, failed, taking a lost seat back, the server's home (open a match,
    /// join one by its code, host on this PC, continue a match) and the waiting room. It only
    /// shows and asks; what is asked for goes out through its events. <see cref="Render"/> runs
    /// every frame and rebuilds only when what it shows has changed.
    /// </summary>
    public sealed class OnlineScreens
    {
        private readonly VisualElement _page;
        private readonly TextTable _t;
        /// <summary>
        /// What the page now shows: the marker "name" after ShowName, Render's key after a build,
        /// or null to force a rebuild. A Render key is joined with "|" separators, so it never
        /// equals "name".
        /// </summary>
        private string _shown;

        // What the player picked on the home page, kept while the page is rebuilt.
        private string _code = "";
        /// <summary>
        /// Index into the deck list last passed to Render; Home pulls it back into range when the
        /// list shrinks, and the deck dropdown writes it back on change.
        /// </summary>
        private int _deck;
        /// <summary>
        /// The time dropdown in Home maps this to a list index by its integer value, with the list
        /// ordered Off then Normal, so those two enum values must be 0 and 1 in that order.
        /// </summary>
        private TimeLimit _timeLimit = TimeLimit.Normal;

        /// <summary>
        /// None of the buttons act themselves: each raises one of these with a null-conditional
        /// call, so an event nobody subscribes to makes its button do nothing.
        /// </summary>
        public event Action<string> NameChosen;
        /// <summary>
        /// Carries the chosen deck's id and the settings from the home page, read when the button
        /// is clicked.
        /// </summary>
        public event Action<string, MatchSettings> CreateRequested;
        /// <summary>
        /// Carries the trimmed match code first, then the chosen deck's id.
        /// </summary>
        public event Action<string, string> JoinRequested;
        public event Action HostRequested;
        public event Action ResumeRequested;
        public event Action RetryRequested;
        public event Action<bool> ReadyChanged;
        public event Action LeaveRequested;
        public event Action BackRequested;

        public OnlineScreens(VisualElement page, TextTable text)
        {
            _page = page;
            _t = text;
        }

        /// <summary>Asks for the name other players see, offering <paramref name="suggestion"/>.</summary>
        public void ShowName(string suggestion)
        {
            // Taking over the page here means the next Render sees a different key and redraws
            // whatever the session stands at.
            _shown = "name";
            var panel = Page(_t.Get("online.name.title"));
            Ui.Label(_t.Get("online.name.hint"), "text", panel);
            // A null suggestion starts the field empty; the field stops accepting input past 20
            // characters.
            var name = new TextField { value = suggestion ?? "", maxLength = 20 };
            name.AddToClassList("text-field");
            panel.Add(name);
            var row = Ui.Box("button-row", panel);
            Ui.Button(_t.Get("settings.back"), () => BackRequested?.Invoke(), "btn", row);
            Ui.Button(_t.Get("online.name.ok"), () =>
            {
                // The name is trimmed and must keep at least two characters, so "  a " is ignored
                // and the button then does nothing.
                var chosen = (name.value ?? "").Trim();
                if (chosen.Length >= 2) NameChosen?.Invoke(chosen);
            }, "btn btn-primary", row);
        }

        /// <summary>The next <see cref="Render"/> rebuilds the page.</summary>
        public void Invalidate() => _shown = null;

        /// <param name="decks">The decks of the data the server plays with.</param>
        /// <param name="server">The address connected to.</param>
        /// <param name="addresses">Where others reach a match hosted on this PC; null when none is.</param>
        /// <param name="hostError">Why hosting on this PC failed, or null.</param>
        public void Render(OnlineSession session, IReadOnlyList<DeckList> decks, string server,
            IReadOnlyList<string> addresses, string hostError)
        {
            var connection = session.Connection;
            var lobby = connection?.Lobby;
            // Every input the pages depend on goes into this key: session state and error, server,
            // host error, host addresses, the number of decks, the held seat, whether a welcome
            // arrived, the last refusal's hash code, and the lobby's code, own seat, time limit
            // and each seat's name, ready and connected flags. Anything left out, such as deck
            // names while their count stays the same, changes nothing on screen until something in
            // the key changes.
            var key = string.Join("|", session.State, session.Error, server, hostError,
                addresses == null ? "" : string.Join(",", addresses), decks.Count, session.HoldsSeat,
                connection?.Welcome != null, connection?.LastRefusal?.GetHashCode(),
                lobby == null ? "" : lobby.Code + lobby.You + lobby.Settings?.TimeLimit
                    + string.Concat(lobby.Seats.Select(s => s.Name + s.Ready + s.Connected)));
            // An unchanged key keeps the built elements, so text fields keep their focus and
            // whatever is being typed between frames.
            if (key == _shown)
            {
                return;
            }
            _shown = key;

            // The order of the cases matters: a live session with a lobby shows the waiting room
            // before the home page, and a live session with neither lobby nor welcome falls to the
            // connecting notice.
            switch (session.State)
            {
                case OnlineState.Live when lobby != null:
                    Lobby(lobby, addresses);
                    break;
                case OnlineState.Live when connection?.Welcome != null:
                    Home(session, decks, server, addresses, hostError);
                    break;
                case OnlineState.Failed:
                case OnlineState.Closed:
                    Failed(session, server, hostError);
                    break;
                case OnlineState.Interrupted:
                    // While reconnecting, the player may give up with leave; the plain connecting
                    // notice gets a null leave and only offers back.
                    Notice(_t.Get("online.reconnecting"), server, () => LeaveRequested?.Invoke());
                    break;
                default:
                    Notice(_t.Get("online.connecting"), server, null);
                    break;
            }
        }

        private VisualElement Page(string title)
        {
            // Clearing first means each builder starts from an empty page; every element of the
            // old page is removed.
            _page.Clear();
            var panel = Ui.Panel(null, _page);
            panel.style.width = 780;
            Ui.Heading(title, panel);
            return panel;
        }

        private void ServerLine(VisualElement parent, string server)
        {
            Ui.Label(_t.Get("online.server") + ": " + server, "text muted", parent);
        }

        /// <summary>A line on the way (connecting, reconnecting), with a way out.</summary>
        private void Notice(string text, string server, Action leave)
        {
            var panel = Page(_t.Get("online.title"));
            ServerLine(panel, server);
            Ui.Label(text, "text", panel);
            var row = Ui.Box("button-row", panel);
            if (leave != null) Ui.Button(_t.Get("online.leave"), leave, "btn", row);
            Ui.Button(_t.Get("settings.back"), () => BackRequested?.Invoke(), "btn", row);
        }

        private void Failed(OnlineSession session, string server, string hostError)
        {
            var panel = Page(_t.Get("online.title"));
            ServerLine(panel, server);
            // The main message comes from FailureKey; the raw error text follows in a muted line
            // when there is one.
            Ui.Label(_t.Get(FailureKey(session)), "text", panel);
            if (!string.IsNullOrEmpty(session.Error)) Ui.Label(session.Error, "text muted", panel);
            if (hostError != null) Ui.Label(_t.Get("online.hostFailed") + " " + hostError, "text", panel);
            var row = Ui.Box("button-row", panel);
            Ui.Button(_t.Get("settings.back"), () => BackRequested?.Invoke(), "btn", row);
            Ui.Button(_t.Get("online.retry"), () => RetryRequested?.Invoke(), "btn btn-primary", row);
            // Hosting on this PC stays on offer after a failure, next to retrying the same server.
            Ui.Button(_t.Get("online.hostHere"), () => HostRequested?.Invoke(), "btn", row);
        }

        /// <summary>What a failure means to the player: a refusal by the server by its reason, else a lost or unreachable server.</summary>
        private static string FailureKey(OnlineSession session)
        {
            // The first space-separated word of the error is read as a RejectReason name, so an
            // error "ServerFull ..." gives online.rejected.full. A null error gives a null word,
            // which does not parse.
            var first = session.Error?.Split(' ')[0];
            if (!Enum.TryParse(first, out RejectReason reason))
            {
                // No reason in the error: a closed session reads as closed, a failed one as
                // unreachable.
                return session.State == OnlineState.Closed ? "online.closed" : "online.unreachable";
            }
            // Any parsed reason other than the three named here is shown as a refused name.
            return reason switch
            {
                RejectReason.VersionMismatch => "online.update.text",
                RejectReason.ServerFull => "online.rejected.full",
                RejectReason.Maintenance => "online.rejected.maintenance",
                _ => "online.rejected.name",
            };
        }

        private void Home(OnlineSession session, IReadOnlyList<DeckList> decks, string server,
            IReadOnlyList<string> addresses, string hostError)
        {
            var panel = Page(_t.Get("online.title"));
            ServerLine(panel, server);
            if (session.HoldsSeat)
            {
                // Offered only while the session still holds a seat in a match.
                Ui.Button(_t.Get("menu.onlineContinue"), () => ResumeRequested?.Invoke(), "btn btn-primary", panel);
            }
            var refusal = session.Connection.LastRefusal;
            if (refusal != null)
            {
                // The refusal's error picks the text key; a key missing from the table falls back
                // to online.refused.other.
                var refusedKey = "online.refused." + refusal.Error;
                Ui.Label(_t.Get(_t.Has(refusedKey) ? refusedKey : "online.refused.other"), "text", panel);
            }

            // Pulls a remembered pick back into the current list, so pick 4 with three decks
            // becomes 2; it never raises the pick.
            _deck = Math.Min(_deck, decks.Count - 1);
            var deck = new DropdownField(decks.Select(d => d.Name).ToList(), _deck);
            deck.RegisterValueChangedCallback(_ => _deck = deck.index);
            Row(panel, _t.Get("setup.deck"), deck);

            var limits = new List<string> { _t.Get("online.timeOff"), _t.Get("online.timeNormal") };
            // Built from the remembered limit, so a rebuild keeps it; the enum value is used
            // directly as the list index.
            var limit = new DropdownField(limits, (int)_timeLimit);
            limit.RegisterValueChangedCallback(_ => _timeLimit = (TimeLimit)limit.index);
            Row(panel, _t.Get("online.timeLimit"), limit);
            // The deck and time limit are read from the fields when the button is clicked, not
            // when the page was built.
            Ui.Button(_t.Get("online.create"),
                () => CreateRequested?.Invoke(decks[_deck].Id, new MatchSettings { TimeLimit = _timeLimit }),
                "btn btn-primary", panel);

            Ui.Divider(panel);
            var code = new TextField { value = _code, maxLength = 12 };
            // The code is kept as typed, so a rebuild, which follows any key change, refills the
            // field.
            code.RegisterValueChangedCallback(e => _code = e.newValue ?? "");
            Row(panel, _t.Get("online.code"), code);
            Ui.Button(_t.Get("online.join"), () =>
            {
                // A blank code sends nothing; otherwise the trimmed code goes out with the chosen
                // deck.
                if (_code.Trim().Length > 0) JoinRequested?.Invoke(_code.Trim(), decks[_deck].Id);
            }, "btn", panel);

            Ui.Divider(panel);
            // No addresses means nothing is hosted here yet, so hosting is offered; otherwise the
            // addresses others can use are listed instead.
            if (addresses == null)
            {
                Ui.Button(_t.Get("online.hostHere"), () => HostRequested?.Invoke(), "btn", panel);
            }
            else
            {
                Addresses(panel, addresses);
            }
            if (hostError != null) Ui.Label(_t.Get("online.hostFailed") + " " + hostError, "text", panel);
            Ui.Button(_t.Get("settings.back"), () => BackRequested?.Invoke(), "btn", panel);
        }

        private void Lobby(Lobby lobby, IReadOnlyList<string> addresses)
        {
            var panel = Page(_t.Get("online.lobbyTitle"));
            var codeRow = Ui.Box("setting-row", panel);
            Ui.Label(_t.Get("online.lobbyCode"), "setting-label", codeRow);
            Ui.Label(lobby.Code, "lobby-code", codeRow);
            // Puts the match code on the system clipboard.
            Ui.Button(_t.Get("online.copy"), () => GUIUtility.systemCopyBuffer = lobby.Code, "btn btn-small", codeRow);
            // Only Off shows the off text; Normal, or a lobby without settings, shows the normal
            // one.
            Ui.Label(_t.Get("online.timeLimit") + ": "
                + _t.Get(lobby.Settings?.TimeLimit == TimeLimit.Off ? "online.timeOff" : "online.timeNormal"), "text", panel);

            foreach (var seat in lobby.Seats)
            {
                var row = Ui.Box("setting-row lobby-seat", panel);
                Ui.Label(seat.Name, "setting-label", row);
                Ui.Label(_t.Get(seat.Ready ? "online.seatReady" : "online.seatWaiting"), "text", row);
            }
            // With fewer than two seats taken, the room is still waiting for an opponent.
            if (lobby.Seats.Count < 2)
            {
                Ui.Label(_t.Get("online.waiting"), "text muted", panel);
            }
            if (addresses != null) Addresses(panel, addresses);

            // The player's own seat, found by the index You; an index outside the seat list, such
            // as -1, leaves no seat, and the ready toggle starts off.
            var own = lobby.You >= 0 && lobby.You < lobby.Seats.Count ? lobby.Seats[lobby.You] : null;
            var ready = new Toggle { value = own?.Ready ?? false, text = _t.Get("online.ready") };
            // The toggle only reports the wish; each seat's ready flag is part of Render's key, so
            // the lobby redraws when the server's answer changes it.
            ready.RegisterValueChangedCallback(e => ReadyChanged?.Invoke(e.newValue));
            Row(panel, _t.Get("online.ready"), ready);
            Ui.Button(_t.Get("online.leave"), () => LeaveRequested?.Invoke(), "btn", panel);
        }

        private void Addresses(VisualElement parent, IReadOnlyList<string> addresses)
        {
            Ui.Label(_t.Get("online.hostAddresses"), "text", parent);
            foreach (var address in addresses) Ui.Label(address, "text lobby-address", parent);
        }

        private static void Row(VisualElement parent, string label, VisualElement control)
        {
            var row = Ui.Box("setting-row", parent);
            Ui.Label(label, "setting-label", row);
            control.AddToClassList("setting-control");
            row.Add(control);
        }
    }
}
