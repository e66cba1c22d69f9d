/*
 * Holds one dialog button's label, click callback and two flags, set once in the constructor and
 * exposed through read-only properties.
 */
using System;

namespace EltaTia.Client.Unity.Creator
{
    /// <summary>A button of a creator dialog.</summary>
    internal sealed class DialogButton
    {
        /// <summary>
        /// Both flags default to false; null label or callback is stored without a check.
        /// </summary>
        public DialogButton(string label, Action onClick, bool primary = false, bool isCancel = false)
        {
            Label = label;
            OnClick = onClick;
            Primary = primary;
            IsCancel = isCancel;
        }

        public string Label { get; }
        public Action OnClick { get; }
        public bool Primary { get; }
        public bool IsCancel { get; }
    }
}
