using System;
using System.Collections.Generic;

namespace EltaTia.Client.Unity.Game
{
    public sealed class HudButton
    {
        public string Label;
        public Action OnClick;
        public bool Primary;
        /// <summary>
        /// The cta argument is stored in Primary and defaults to false, so buttons built without it
        /// are not primary.
        /// </summary>
        public HudButton(string label, Action onClick, bool cta = false)
        {
            Label = label; OnClick = onClick; Primary = cta;
        }
    }

    /// <summary>
    /// No field has an initializer, so Sub, Stats and both actions stay null until the creator sets
    /// them.
    /// </summary>
    public sealed class HudOption
    {
        public string Label;
        public string Sub;
        public IReadOnlyList<string> Stats;
        public Action OnClick;
        public Action OnHover;
        public bool Marked;
    }

}
