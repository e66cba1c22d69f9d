using System;
using EltaTia.Client.Data;
using EltaTia.Client.Unity.UI;
using EltaTia.Creator.Documents;
using EltaTia.Creator.Session;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace EltaTia.Client.Unity.Creator
{
    /// <summary>What the sections need: the session, text, the field registry, the dialog host and the explicit-action layer —
    /// built once by the screen and passed down, no globals.</summary>
    internal sealed class CreatorScreenContext
    {
        public CreatorScreenContext(CreatorSession session, TextTable text, CreatorFieldRegistry fields, CreatorDialogs dialogs, CreatorCardActions actions)
        {
            Session = session;
            Text = text;
            Fields = fields;
            Dialogs = dialogs;
            Actions = actions;
        }

        public CreatorSession Session { get; }
        public TextTable Text { get; }
        public CreatorFieldRegistry Fields { get; }
        public CreatorDialogs Dialogs { get; }

        public CreatorCardActions Actions { get; }
        public Func<string, Texture2D> ArtLoader { get; set; } = CardDetailView.LoadArtFromResources;
        public CreatorArtFiles ArtFiles { get; set; }
        public Action RequestRefresh { get; set; }

        /// <summary>Commits a focused text field's pending (not-yet-blurred) value to the session — for actions that follow it closely
        /// (selection changes, exit, Ctrl+I) and must not lose what was just typed.</summary>
        public Action CommitPending { get; set; }

        /// <summary>Shows a reveal target: workspace switch, breadcrumb cascade, scroll, pulse (wired by the screen; no-op in tests).</summary>
        public Action<RevealTarget> Reveal { get; set; }

        /// <summary>A child context (per card right panel) with its own field registry — the screen refreshes the two independently.</summary>
        public CreatorScreenContext WithOwnFields()
            => new CreatorScreenContext(Session, Text, new CreatorFieldRegistry(), Dialogs, Actions)
            {
                ArtLoader = ArtLoader, ArtFiles = ArtFiles,
                Reveal = target => Reveal?.Invoke(target), RequestRefresh = () => RequestRefresh?.Invoke(), CommitPending = () => CommitPending?.Invoke()
            };

        public bool IsReadOnly => Session.IsReadOnly;

        /// <summary>The path of the selected card within its set's play-doc ("cards/<i>"), or null; sections register paths within this scope.</summary>
        public string CardPath => Session.SelectedCardIndex < 0 ? null : JsonPath.Index("cards", Session.SelectedCardIndex);

        /// <summary>The selected card's JSON object (the model — sections read it at build/refresh time).</summary>
        public JObject Card
        {
            get
            {
                var set = Session.CurrentSet;
                var index = Session.SelectedCardIndex;
                if (set == null || index < 0) return null;
                var cards = Session.Workspace.Get(set).Root?["cards"] as JArray;
                return cards != null && index < cards.Count ? cards[index] as JObject : null;
            }
        }

        /// <summary>Applies a command to the workspace, no-op in read-only mode; on conflict shows the error instead of throwing.</summary>
        public bool Execute(EditCommand command)
        {
            if (command == null || IsReadOnly) return false;
            try
            {
                Session.Execute(command);
                return true;
            }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException)
            {
                // The §32 map: conflict / missing target / wrong order — shown to the designer instead of an exceptional end.
                Dialogs.Message(Text.Get("creator.notPossible"), new[] { Text.Get("creator.actionFailed", e.Message) });
                return false;
            }
        }

        /// <summary>Builds a batch under a human label (§12).</summary>
        public EditCommand Labelled(string label, params EditCommand[] commands) => Edits.Batch(label, commands);
    }
}
