using System;
using System.Collections.Generic;
using System.Linq;
using EltaTia.Client.Data;
using EltaTia.Client.Unity.UI;
using EltaTia.Core;
using EltaTia.Core.Data;
using EltaTia.Creator.Session;
using EltaTia.Creator.Testing;
using EltaTia.Creator.Validation;
using Newtonsoft.Json;
using UnityEngine.UIElements;

namespace EltaTia.Client.Unity.Creator;

/// <summary>
/// Test Play for the editor: pick the tested card (and opponent deck /
/// both-player mode) from the current workspace snapshot and start a mini-match. Validation
/// failures block the run and point at the problems; exception paths never touch the live
/// match.
/// </summary>
internal sealed class CreatorTestPlay
{
    private readonly CreatorScreenContext _ctx;
    private readonly Func<(BoardLayout, RulesConfig)> _rules;
    private readonly Action<TestGamePlan> _start;

    /// <summary>The last plan built (null until a run builds one).</summary>
    public TestGamePlan LastPlan { get; private set; }

    /// <summary>The options behind <see cref="LastPlan"/> (Start fills it before
    /// building, so exception paths keep it).</summary>
    public TestGameOptions LastOptions { get; private set; }

    private TextTable T => _ctx.Text;

    public CreatorTestPlay(CreatorScreenContext ctx, Func<(BoardLayout, RulesConfig)> rules,
                           Action<TestGamePlan> start)
    {
        _ctx = ctx;
        _rules = rules;
        _start = start;
    }

    /// <summary>Opens the setup dialog for the selected card; no-op without a selection.</summary>
    public void Open()
    {
        CreatorSession session = _ctx.Session;
        if (session.SelectedCardId == null)
        {
            return;
        }
        CardId tested = new CardId(session.SelectedCardId);
        WorkspaceSnapshot snapshot = session.Workspace.CreateSnapshot();
        List<DeckList> decks = LoadDecks(snapshot);
        CardDatabase cards;
        TestGameOptions options;
        try
        {
            (cards, _) = TestGameBuilder.LoadCards(snapshot);
        }
        catch (InvalidOperationException e)
        {
            Fail(new[] { e.Message });
            return;
        }
        if (decks.Count == 0)
        {
            Fail(new[] { T.Get("creator.test.noDecks") });
            return;
        }
        options = TestGameBuilder.DefaultOptions(cards, decks, tested);
        List<string> labels = DeckLabels(decks);
        VisualElement form = Ui.Box("cr-test-form");
        DropdownField deck1 = CreatorDialogs.AddDropdown(form, T.Get("creator.test.deck1"), labels, decks.IndexOf(options.Deck1));
        DropdownField deck2 = CreatorDialogs.AddDropdown(form, T.Get("creator.test.deck2"), labels, decks.IndexOf(options.Deck2));
        Toggle both = new Toggle { text = T.Get("creator.test.both"), value = options.BothPlayers };
        both.AddToClassList("cr-toggle");
        both.AddToClassList("cr-test-both");
        form.Add(both);
        string cardName = cards.TryGet(tested, out CardDefinition card) ? card.Name : tested.Value;
        _ctx.Dialogs.Form(T.Get("creator.test.title"),
            new[] { T.Get("creator.test.card", cardName) }, form, T.Get("creator.test.start"), () =>
            {
                Start(snapshot, new TestGameOptions
                {
                    TestedCard = tested,
                    Deck1 = decks[Math.Max(0, deck1.index)],
                    Deck2 = decks[Math.Max(0, deck2.index)],
                    BothPlayers = both.value
                });
            });
    }

    private void Start(WorkspaceSnapshot snapshot, TestGameOptions options)
    {
        LastOptions = options;
        TestGamePlan plan;
        try
        {
            (BoardLayout board, RulesConfig rules) = _rules();
            plan = TestGameBuilder.Plan(snapshot, board, rules, options);
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or DataValidationException)
        {
            LastPlan = null;
            Fail(new[] { e.Message });
            return;
        }
        LastPlan = plan;
        if (plan.Problems.Count > 0)
        {
            Fail(plan.Problems);
            return;
        }
        _start?.Invoke(plan);
    }

    private void Fail(IEnumerable<string> lines)
    {
        _ctx.Dialogs.Message(T.Get("creator.test.failed"), lines);
    }

    /// <summary>Every deck shipped in the snapshot (broken files excluded).</summary>
    internal static List<DeckList> LoadDecks(WorkspaceSnapshot snapshot)
    {
        List<DeckList> decks = new List<DeckList>();
        foreach (SnapshotFile file in snapshot.Decks)
        {
            if (file.IsBroken)
            {
                continue;
            }
            try
            {
                decks.Add(DeckListLoader.Load(file.Root.ToString(Formatting.None)));
            }
            catch (Exception e) when (e is DataValidationException or JsonException
                                          or ArgumentException or FormatException)
            {
                // A broken deck is the validation screen's problem, not Test Play's.
            }
        }
        return decks;
    }

    private static List<string> DeckLabels(IReadOnlyList<DeckList> decks)
    {
        return decks.Select(d => decks.Count(o => o.Name == d.Name) > 1 ? $"{d.Name} ({d.Id})" : d.Name).ToList();
    }
}
