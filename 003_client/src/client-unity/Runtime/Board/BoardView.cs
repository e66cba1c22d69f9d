using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Client.Data;
using EltaTia.Client.Presentation;
using EltaTia.Client.Unity.Battlefield;
using EltaTia.Core;
using EltaTia.Core.Data;
using EltaTia.Core.Views;
using UnityEngine;

namespace EltaTia.Client.Unity.Board;

/// <summary>The card board: both players' slots, zone frames, piles and hands, kept in step with
/// the player's view of the game.</summary>
public sealed class BoardView : MonoBehaviour
{
    private readonly Dictionary<string, CardView> _cards = new();
    private readonly Dictionary<(PlayerId, SlotId), SlotView> _slots = new();
    private readonly List<GameObject> _zoneFrames = new();
    private Func<float> _durationFactor = () => 1f;
    private BoardPositions? _positions;
    private BoardLayout? _layout;
    private CardDatabase? _db;
    private TextTable? _text;
    private PlayerId _viewer;
    private Transform? _hands;
    private BattlefieldView? _battlefield;
    private BattlefieldDefinition? _battlefieldDef;
    private bool _synced;

    public IEnumerable<CardView> Cards => _cards.Values;
    public PlayerId Viewer => _viewer;

    // the card scales, shared by every HandPos/Spawn caller
    public const float HandScale = 1.4f;
    public const float HandSpacing = 1.3391304f; // the widest step between the viewer's hand cards
    public const float OpponentHandScale = 0.8f;
    public const float AttachmentScale = 0.35f;

    /// <summary>Where the cards a PLAYER holds show. Unset, they show on the board itself (the
    /// test board, and rendering that is presented without a hand of its own). The game's
    /// BoardNode routes them into the player's width-fitted hands above and below the board, so
    /// his hand stays on screen whatever the camera is.</summary>
    public Transform HandParent => _hands == null ? transform : _hands;

    /// <summary>Set where a hand is laid out (the game's <c>BoardNode</c>), before
    /// <see cref="SetViewer"/>. The panel is shown and hidden together with the board.</summary>
    public void SetHandParent(Transform hands)
    {
        _hands = hands;
        if (_hands != null)
        {
            _hands.gameObject.SetActive(isActiveAndEnabled);
        }
    }

    private void OnEnable()
    {
        if (_hands != null)
        {
            _hands.gameObject.SetActive(true);
        }
    }

    private void OnDisable()
    {
        if (_hands != null)
        {
            _hands.gameObject.SetActive(false);
        }
    }

    public float HandCardScale(PlayerId owner) =>
        owner == _viewer ? HandScale : OpponentHandScale;

    public void Init(BoardPositions positions, BoardLayout layout, CardDatabase db, TextTable? text = null)
    {
        var rebuild = _battlefield == null || positions != _positions || layout != _layout;
        _positions = positions;
        _layout = layout;
        _db = db;
        _text = text;
        if (rebuild)
        {
            BuildBattlefield();
        }
    }

    /// <summary>The battlefield scene under this board (once built).</summary>
    public BattlefieldView? Battlefield => _battlefield;

    /// <summary>Use this battlefield dressing for the board. Call before <see cref="SetViewer"/>
    /// (before play); a different battlefield rebuilds. Before the board is initialized it is only
    /// remembered; a null selection keeps the current battlefield.</summary>
    public void SetBattlefield(BattlefieldDefinition? battlefield)
    {
        if (battlefield == null || battlefield == _battlefieldDef)
        {
            return;
        }
        _battlefieldDef = battlefield;
        if (_positions != null)
        {
            BuildBattlefield();
        }
    }

    /// <summary>How fast the battlefield's own animation should run, passed on to the battlefield.
    /// Null means a steady factor of 1.</summary>
    public void SetDurationFactor(Func<float>? durationFactor)
    {
        _durationFactor = durationFactor ?? (() => 1f);
        _battlefield?.SetDurationFactor(_durationFactor);
    }

    private void BuildBattlefield()
    {
        if (_battlefield != null)
        {
            Clear();
            Destroy(_battlefield.gameObject);
        }
        _battlefieldDef ??= BattlefieldAssets.Catalog.Default;
        _battlefield = BattlefieldView.Create(transform, _battlefieldDef, _positions!, _layout!, _viewer);
        _battlefield.SetDurationFactor(_durationFactor);
    }

    public void SetViewer(PlayerId viewer)
    {
        if (_slots.Count > 0 && _viewer == viewer)
        {
            return;
        }
        _viewer = viewer;
        Clear();
        _battlefield!.SetViewer(viewer);
        foreach (var p in PlayerId.Both)
        {
            foreach (var s in _layout!.SoulSlots)
            {
                var side = s;
                _slots[(p, s.Id)] = SlotView.Create(transform, p, s.Id, s.MaxRank, false, Pos(p, s.Id),
                    t => _battlefield!.CreateSlotLook(t, p, side.Id, side.MaxRank, false, side.IsLeaderSlot));
            }
            foreach (var r in _layout.RealmSlots)
            {
                var side = r;
                _slots[(p, r.Id)] = SlotView.Create(transform, p, r.Id, r.MaxRank, true, Pos(p, r.Id),
                    t => _battlefield!.CreateSlotLook(t, p, side.Id, side.MaxRank, true, false));
            }
            foreach (var z in new[] { ClientZone.Deck, ClientZone.EventSlot, ClientZone.Elysium, ClientZone.Exile })
            {
                _zoneFrames.Add(ZoneFrame(p, z));
            }
        }
    }

    /// <summary>Forgets all spawned pieces: zone frames, cards (hands included) and slots, and the
    /// battlefield's looks with them. Slots and zone frames come back on <see cref="SetViewer"/>,
    /// cards on the next <see cref="Sync"/>.</summary>
    public void Clear()
    {
        foreach (var frame in _zoneFrames)
        {
            Destroy(frame);
        }
        _zoneFrames.Clear();
        foreach (var card in _cards.Values)
        {
            Destroy(card.gameObject);
        }
        _cards.Clear();
        foreach (var slot in _slots.Values)
        {
            Destroy(slot.gameObject);
        }
        _slots.Clear();
        _battlefield?.ClearLooks();
        _synced = false;
    }

    private GameObject ZoneFrame(PlayerId p, ClientZone zone)
    {
        var go = new GameObject($"Zone {p}.{zone}");
        go.transform.SetParent(transform, false);
        go.transform.localPosition = Pos(p, zone);
        _battlefield!.CreateZoneLook(go.transform, p, zone, _text == null ? zone.ToString() : _text.Get(ZoneKey(zone)));
        return go;
    }

    private static string ZoneKey(ClientZone zone) => zone switch
    {
        ClientZone.Deck => "zone.deck",
        ClientZone.Elysium => "zone.elysium",
        ClientZone.Exile => "zone.exile",
        _ => "zone.event",
    };

    // board positions are seen from the viewer's side
    public Vector3 Pos(PlayerId owner, SlotId slot)
    {
        var at = _positions!.For(owner, _viewer, slot);
        return new Vector3(at.X, at.Y, 0);
    }

    public Vector3 Pos(PlayerId owner, ClientZone zone)
    {
        if (zone == ClientZone.Hand)
        {
            // the hand rests at the camera's edge, so its height follows the screen
            var viewer = owner == _viewer;
            var cameraHalfH = EltaTia.Client.Unity.App.CameraFit.SizeFor(Screen.width, Screen.height);
            return new Vector3(0, EltaTia.Client.Unity.App.CameraFit.HandRestY(viewer, cameraHalfH,
                _positions!.CardSize.Y * (viewer ? HandScale : OpponentHandScale)), 0);
        }
        var at = _positions!.For(owner, _viewer, zone);
        return new Vector3(at.X, at.Y, 0);
    }

    /// <summary>Where a zone-or-slot place sits on the board.</summary>
    public Vector3 Pos(PlayerId owner, BoardPlace place) =>
        place.Slot is { } slot ? Pos(owner, slot) : Pos(owner, place.ZoneValue!.Value);

    /// <summary>Where the index-th of count cards in a player's hand sits, spread evenly around
    /// the hand's center.</summary>
    public Vector3 HandPos(PlayerId owner, int index, int count)
    {
        // the viewer's hand fits a fixed width, its step capped at HandSpacing; the opponent's
        // fits a narrower one with a smaller cap. Max(1, ...) keeps a single card from dividing by 0
        var spacing = owner == _viewer
            ? Mathf.Min(HandSpacing, 12.4f / Mathf.Max(1, count - 1))
            : Mathf.Min(0.7f, 9f / Mathf.Max(1, count));
        return Pos(owner, ClientZone.Hand) + new Vector3((index - (count - 1) / 2f) * spacing, 0, 0);
    }

    /// <summary>The card shown at an opponent's hand index, if any.</summary>
    public CardView? OpponentHandCard(PlayerId owner, int index) =>
        _cards.TryGetValue(OpponentHandKey(owner, index), out var card) ? card : null;

    private static string OpponentHandKey(PlayerId owner, int index) => $"hand:{owner}:{index}";

    /// <summary>A card that just drew itself, entering from its owner's deck (facedown; <paramref name="id"/>
    /// null if the server didn't say which card it drew). Anonymous draws take the "hand:Owner:index" key
    /// the next snapshot's opposing hand card comes in at. If the key is already taken, the card gets a
    /// key of its own.</summary>
    /// <param name="handIndex">where the card will sit once the hand settles; it names the key of an
    /// anonymous draw</param>
    public CardView SpawnDrawn(PlayerId owner, InstanceId? id, int handIndex)
    {
        var key = id is { } i ? IdKey(i) : OpponentHandKey(owner, handIndex);
        if (_cards.ContainsKey(key))
        {
            key = "tmp:" + Guid.NewGuid().ToString("N");
        }
        var card = CardView.Create(transform, key);
        card.Show(null, null);
        card.SetPickable(false);
        card.transform.localPosition = Pos(owner, ClientZone.Deck);
        card.SetOrder(200);
        _cards[key] = card;
        return card;
    }

    internal void RemoveForTests(InstanceId id)
    {
        if (!_cards.TryGetValue(IdKey(id), out var card))
        {
            return;
        }
        _cards.Remove(IdKey(id));
        DestroyImmediate(card.gameObject);
    }

    public void ShowFace(CardView card, VisibleCard? visible)
    {
        card.Show(visible, visible != null && _db!.TryGet(visible.CardId, out var def) ? def : null);
    }

    /// <summary>A card's catalog entry — null when it isn't in the catalog (or the board is
    /// headless).</summary>
    public CardDefinition? DefinitionOf(CardId id) =>
        _db != null && _db.TryGet(id, out var def) ? def : null;

    /// <summary>Whether a slot is the layout's leader slot.</summary>
    public bool IsLeaderSlot(SlotId slot) => _layout != null && _layout.LeaderSlot == slot;

    public CardView? Find(InstanceId id) => _cards.TryGetValue(IdKey(id), out var c) ? c : null;

    public SlotView? FindSlot(PlayerId p, SlotId slot) => _slots.TryGetValue((p, slot), out var s) ? s : null;

    // cards with an instance id are keyed apart from piles and hidden cards
    private static string IdKey(InstanceId id) => $"id:{id.Value}";

    /// <summary>A spare card back under the given parent. It is kept among the board's cards, so
    /// the next <see cref="Sync"/> removes it.</summary>
    public CardView SpawnTemporaryBack(Transform parent, Vector3 at, float scale = 1f)
    {
        var key = "tmp:" + Guid.NewGuid().ToString("N");
        var card = CardView.Create(parent, key);
        card.Show(null, null);
        card.SetPickable(false);
        card.transform.localPosition = at;
        card.transform.localScale = Vector3.one * scale;
        card.SetOrder(200);
        _cards[key] = card;
        return card;
    }

    public void Sync(PlayerView view, BoardHighlights? highlights)
    {
        // Where the focused effect points: targets wear the target colour, the attacker and the
        // source wear the source colour, each with its caption.
        var focus = FocusMarks(view, highlights?.Focus);

        var seen = new HashSet<string>();
        void Card(string key, VisibleCard? visible, Vector3 pos, float scale, int order, int pile = -1, bool inHand = false)
        {
            // a hand card goes under the hand panel; without one it stays on the board
            var parent = inHand ? HandParent : transform;
            if (!_cards.TryGetValue(key, out var card))
            {
                _cards[key] = card = CardView.Create(parent, key);
            }
            if (card.transform.parent != parent)
            {
                // a card that changed zone moves to its new parent at once
                card.transform.SetParent(parent, false);
            }
            card.SetPickable(parent == transform); // the hand's cards pick themselves (their suits handle the drag)
            card.transform.localRotation = Quaternion.identity; // in case a flip was interrupted
            var def = visible != null && _db!.TryGet(visible.CardId, out var d) ? d : null;
            if (pile >= 0)
            {
                card.ShowPile(pile, visible, def);
            }
            else
            {
                card.Show(visible, def);
            }
            card.ForgetZoom();
            card.transform.localPosition = pos;
            card.transform.localScale = Vector3.one * scale;
            card.SetOrder(order);
            card.SetHighlight(visible != null && highlights != null && highlights.Cards.Contains(visible.Id));
            // selected or marked cards wear the selection wash
            card.SetSelected(visible != null && highlights != null &&
                (highlights.Selected == visible.Id || highlights.Marked.Contains(visible.Id)));
            if (visible != null && focus.TryGetValue(visible.Id, out var accent))
            {
                card.SetFocus(accent.Color, accent.Label);
            }
            else
            {
                card.SetFocus(null);
            }
            seen.Add(key);
        }

        foreach (var side in new[] { view.Self, view.Opponent })
        {
            var player = side.Player;
            var mine = player == view.Viewer;
            foreach (var s in side.SoulSlots)
            {
                // slots were seated in SetViewer; a missing one is skipped
                var slot = FindSlot(player, s.Slot);
                if (slot != null)
                {
                    slot.SetFrontLine(s.FrontLine, mine);
                    slot.SetProactive(s.Proactive);
                    slot.SetHighlight(highlights != null && highlights.Slots.Contains((player, s.Slot)));
                    slot.SetFocus(null);
                    // the slot's grants read as their keywords; grants without one are skipped
                    slot.SetSpotText(string.Join(" ", (s.SpotGrants ?? Array.Empty<GrantView>())
                        .Select(g => g.Keyword ?? "").Where(k => k.Length > 0)));
                }
                // the soul sits on the slot; its armament and ambushes below it
                var pos = Pos(player, s.Slot);
                if (s.Soul != null)
                {
                    Card(IdKey(s.Soul.Id), s.Soul, pos, 1f, 30);
                }
                if (s.Armament != null)
                {
                    Card(IdKey(s.Armament.Id), s.Armament, pos + new Vector3(0.38f, -0.5f, 0), AttachmentScale, 50);
                }
                var a = 0;
                foreach (var ambush in s.Ambushes)
                {
                    Card(IdKey(ambush.Id), ambush, pos + new Vector3(-0.38f + 0.1f * a++, -0.5f, 0), AttachmentScale, 52);
                }
                for (var i = 0; i < s.HiddenAmbushCount; i++)
                {
                    Card($"amb:{player}:{s.Slot.Value}:{i}", null, pos + new Vector3(-0.38f + 0.1f * a++, -0.5f, 0), AttachmentScale, 52);
                }
            }
            foreach (var r in side.RealmSlots)
            {
                var slot = FindSlot(player, r.Slot);
                slot?.SetHighlight(highlights != null && highlights.Slots.Contains((player, r.Slot)));
                slot?.SetFocus(null);
                if (r.Realm != null)
                {
                    Card(IdKey(r.Realm.Id), r.Realm, Pos(player, r.Slot), 1f, 30);
                }
            }

            if (side.EventSlot != null)
            {
                Card(IdKey(side.EventSlot.Id), side.EventSlot, Pos(player, ClientZone.EventSlot), 1f, 30);
            }
            // piles show their count; the deck face down, the other piles their top card
            Card($"pile:{player}:deck", null, Pos(player, ClientZone.Deck), 1f, 25, pile: side.DeckCount);
            if (side.Elysium.Count > 0)
            {
                Card($"pile:{player}:elysium", side.Elysium[^1], Pos(player, ClientZone.Elysium), 1f, 25, pile: side.Elysium.Count);
            }
            if (side.Exile.Count > 0)
            {
                Card($"pile:{player}:exile", side.Exile[^1], Pos(player, ClientZone.Exile), 1f, 25, pile: side.Exile.Count);
            }
            if (mine)
            {
                // marked hand cards lift a little
                var hand = side.Hand;
                for (var i = 0; i < hand.Count; i++)
                {
                    var lift = highlights != null && highlights.Marked.Contains(hand[i].Id) ? AttachmentScale : 0f;
                    Card(IdKey(hand[i].Id), hand[i], HandPos(player, i, hand.Count) + new Vector3(0, lift, 0), HandScale, 60 + i * 2, inHand: true);
                }
            }
            else
            {
                for (var i = 0; i < side.HandCount; i++)
                {
                    Card(OpponentHandKey(player, i), null, HandPos(player, i, side.HandCount), OpponentHandScale, 60 + i * 2, inHand: true);
                }
            }
        }

        // a target still empty has no card to carry the mark: its slot gets the colour and a
        // caption instead, so a mark whose card is not on the table is never mute
        if (highlights?.Focus is { } stood)
        {
            foreach (var (tp, tslot) in stood.Targets)
            {
                if (CardAt(view, tp, tslot) == null)
                {
                    FindSlot(tp, tslot)?.SetFocus(Palette.FocusTarget, Label("focus.target"));
                }
            }
        }

        // sacrificed / returned cards: the server no longer lists them, so retire the look
        foreach (var key in _cards.Keys.ToList())
        {
            if (!seen.Contains(key))
            {
                Destroy(_cards[key].gameObject);
                _cards.Remove(key);
            }
        }

        _battlefield?.Apply(BattlefieldMood.From(view, _layout,
                id => _db!.TryGet(id, out var def) ? def.Attribute : null),
            animate: _synced);
        _synced = true;
    }

    // the focus captions; without a text table they read as empty and the mark goes mute —
    // the colour still carries it
    private string Label(string key) => _text?.Get(key) ?? "";

    private Dictionary<InstanceId, (Color Color, string Label)> FocusMarks(PlayerView view, BoardFocus? focus)
    {
        var map = new Dictionary<InstanceId, (Color Color, string Label)>();
        if (focus == null)
        {
            return map;
        }
        foreach (var (tp, tslot) in focus.Targets)
        {
            if (CardAt(view, tp, tslot) is { } card)
            {
                map[card.Id] = (Palette.FocusTarget, Label("focus.target"));
            }
        }
        if (focus.Defender is { } defender)
        {
            map[defender] = (Palette.FocusTarget, Label("focus.defender"));
        }
        if (focus.Attacker is { } attacker)
        {
            map[attacker] = (Palette.FocusSource, Label("focus.attacker"));
        }
        if (focus.Source is { } source)
        {
            map[source] = (Palette.FocusSource, Label("focus.source"));
        }
        return map;
    }

    private static VisibleCard? CardAt(PlayerView view, PlayerId owner, SlotId slot)
    {
        var side = view.Self.Player == owner ? view.Self : view.Opponent;
        var soul = side.SoulSlots.FirstOrDefault(s => s.Slot == slot);
        return soul != null ? soul.Soul : side.RealmSlots.FirstOrDefault(r => r.Slot == slot)?.Realm;
    }
}
