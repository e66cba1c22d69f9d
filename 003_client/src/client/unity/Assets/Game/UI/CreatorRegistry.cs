using System;
using System.Collections.Generic;
using UnityEngine.UIElements;
using EltaTia.Client.Unity.UI;

namespace EltaTia.Client.Unity.Creator
{
    /// <summary>The Creator's two extension points: editor's mode strip builds its sections and keyword panel from it. Inspection/
    /// authoring future is additive — new modes or panels are registered, never patched into the shell. The defaults wire the real
    /// sections; mode slots reserved for a future shell are simply unregistered for now.</summary>
    internal sealed class CreatorRegistry
    {
        public List<Func<ICreatorSection>> Sections { get; } = new List<Func<ICreatorSection>>();
        public Func<ICreatorKeywordPanel> KeywordPanel { get; set; } = () => new KeywordPanel();
        public Func<ICreatorArtRow> ArtRow { get; set; } = () => new CreatorArtRow();

        public static CreatorRegistry CreateDefault()
        {
            var registry = new CreatorRegistry();
            registry.Sections.Add(() => new BasicDataSection(() => registry.ArtRow?.Invoke()));
            registry.Sections.Add(() => new KeywordsSection());
            registry.Sections.Add(() => new EffectsSection());
            registry.Sections.Add(() => new RulesTextSection());
            return registry;
        }
    }
}
