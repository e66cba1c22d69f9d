using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using EltaTia.Client.Data;
using EltaTia.Client.Unity.UI;
using EltaTia.Creator.Documents;
using EltaTia.Creator.Session;
using Newtonsoft.Json.Linq;

namespace EltaTia.Client.Unity.Creator
{
    /// <summary>The Creator's OS modals: one centred box with the content, a button row at the bottom, Enter triggers the primary
    /// button, Esc the cancel button. One modal open at a time (it lives in the UIDocument's modal layer, separate from the
    /// popup layer for the game's own choice modals); opening a new one replaces the old.</summary>
    internal sealed class CreatorDialogs
    {
        /// <summary>
        /// Close clears the layer, so any child means a modal is showing.
        /// </summary>
        public bool IsOpen => _layer.childCount > 0;

        /// <summary>The open dialog's root (for reading content and testing), or null.</summary>
        public VisualElement Current => IsOpen ? _layer.Q(null, "cr-dialog") : null;

        public CreatorDialogs(VisualElement layer, VisualElement tooltipLayer, TextTable text)
        {
            _layer = layer ?? throw new ArgumentNullException(nameof(layer));
            _t = text;
            _tooltip = Ui.Label("", "cr-tooltip", tooltipLayer);
            // The tooltip ignores picking, so it never catches the pointer itself.
            _tooltip.pickingMode = PickingMode.Ignore;
            Ui.Show(_tooltip, false);
            Ui.Show(_layer, false);
        }

        /// <summary>A modal with the given title, body lines, an optional content element and buttons (first one gets Enter).
        /// Returns the dialog box for further additions.</summary>
        public VisualElement Show(string title, IEnumerable<string> lines, VisualElement content = null, params DialogButton[] buttons)
        {
            // Only one modal is open at a time. A tooltip left showing would sit over the new
            // modal.
            Close();
            HideTooltip();
            var box = Ui.Box("dialog cr-dialog", _layer);
            Ui.Label(title, "cr-dialog-title", box);
            foreach (var line in lines ?? Enumerable.Empty<string>())
                Ui.Label(line, "cr-dialog-text", box);
            if (content != null) box.Add(content);
            var row = Ui.Box("cr-dialog-buttons", box);
            foreach (var b in buttons)
            {
                var captured = b;
                // The dialog closes before the handler runs, so a handler that opens another
                // dialog keeps it open.
                Ui.Button(captured.Label, () => { Close(); captured.OnClick?.Invoke(); }, captured.Primary ? "btn btn-primary" : "btn", row);
            }
            // Esc goes to the first button flagged as cancel. With none, Cancel does nothing.
            _cancel = buttons.FirstOrDefault(b => b.IsCancel);
            Ui.Show(_layer, true);
            // Focus is deferred to the box's scheduler, not set during construction. The first
            // text field gets it, and with no field nothing happens.
            box.schedule.Execute(() => box.Q<TextField>()?.Focus());
            return box;
        }

        /// <summary>A plain message modal with an OK button.</summary>
        public void Message(string title, IEnumerable<string> lines, Action onOk = null)
            => Show(title, lines, null, new DialogButton(_t.Get("creator.ok"), onOk, true, true));

        /// <summary>A yes/no confirmation (the second button being the cancel one).</summary>
        public void Confirm(string title, IEnumerable<string> lines, string okLabel, Action onOk)
            => Show(title, lines, null, new DialogButton(okLabel, onOk), new DialogButton(_t.Get("creator.cancel"), null, false, true));

        /// <summary>A modal with its own content — fields, editors — and an OK/cancel pair; Enter in a single-line field triggers OK.</summary>
        public void Form(string title, IEnumerable<string> lines, VisualElement content, string okLabel, Action onOk)
        {
            var ok = new DialogButton(okLabel, onOk);
            Show(title, lines, content, ok, new DialogButton(_t.Get("creator.cancel"), null, false, true));
            // Trickle-down runs this on the content before the target field's own handlers, and
            // StopPropagation keeps the Enter from reaching them.
            content.RegisterCallback<KeyDownEvent>(e =>
            {
                // Only the main Enter and the keypad Enter submit.
                if (e.keyCode != KeyCode.Return && e.keyCode != KeyCode.KeypadEnter) return;
                var field = (e.target as VisualElement)?.GetFirstAncestorOfType<TextField>();
                if (field != null && field.multiline) return; // a help editor's newline, not a submit
                e.StopPropagation();
                Close();
                onOk?.Invoke();
            }, TrickleDown.TrickleDown);
        }

        public void Close()
        {
            _layer.Clear();
            _cancel = null;
            Ui.Show(_layer, false);
        }

        /// <summary>Esc / Back: clicks the cancel button, if the modal has one. Returns whether a modal was open.</summary>
        public bool Cancel()
        {
            // This also returns false when a modal is open but has no cancel button.
            if (!IsOpen || _cancel == null) return false;
            // The button is copied first because Close nulls _cancel.
            var button = _cancel;
            Close();
            button.OnClick?.Invoke();
            return true;
        }

        /// <summary>A labelled single-line text field for modal content.</summary>
        public static TextField AddTextField(VisualElement parent, string label, string value)
        {
            Ui.Label(label, "field-label", parent);
            var field = new TextField { value = value ?? "" };
            field.AddToClassList("text-field");
            field.AddToClassList("cr-input");
            parent.Add(field);
            return field;
        }

        public static DropdownField AddDropdown(VisualElement parent, string label, List<string> choices, int index)
        {
            Ui.Label(label, "field-label", parent);
            // The index is clamped into the choices; an empty list gives 0.
            var dropdown = new DropdownField(choices, Mathf.Clamp(index, 0, Math.Max(0, choices.Count - 1)));
            dropdown.AddToClassList("text-field");
            dropdown.AddToClassList("cr-input");
            parent.Add(dropdown);
            return dropdown;
        }

        /// <summary>Attach the shared hover tooltip to an element: the text appears below on pointer-enter; hidden on leave.</summary>
        public void Tooltip(VisualElement element, Func<string> text)
        {
            element.RegisterCallback<PointerEnterEvent>(_ =>
            {
                var line = text();
                // No tooltip is shown while a modal is open, or for empty text.
                if (string.IsNullOrEmpty(line) || IsOpen) return;
                // The owner is recorded so that a leave event from another element never hides
                // this tooltip.
                _tooltipOwner = element;
                _tooltip.text = line;
                var tip_parent = _tooltip.parent;
                var bound = element.worldBound;
                // The element's bottom-left corner is mapped into the tooltip parent's space. With
                // no parent, the world position is used unchanged.
                var local = tip_parent != null ? tip_parent.WorldToLocal(new Vector2(bound.xMin, bound.yMax)) : bound.position;
                // The tooltip stays at least 4 px from the left edge and sits 6 px below the
                // element.
                _tooltip.style.left = Mathf.Max(4f, local.x);
                _tooltip.style.top = local.y + 6f;
                Ui.Show(_tooltip, true);
            });
            element.RegisterCallback<PointerLeaveEvent>(_ => { if (_tooltipOwner == element) HideTooltip(); });
        }

        public void HideTooltip()
        {
            _tooltipOwner = null;
            Ui.Show(_tooltip, false);
        }

        /// <summary>
        /// This reads display Flex as visible and returns null otherwise.
        /// </summary>
        internal string TooltipText => _tooltip.style.display == DisplayStyle.Flex ? _tooltip.text : null;

        private readonly VisualElement _layer;
        private readonly TextTable _t;
        private readonly Label _tooltip;
        private DialogButton _cancel;
        private VisualElement _tooltipOwner;
    }
}
