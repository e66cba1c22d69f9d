namespace EltaTia.Client.Unity.Creator
{
    using System;
    using System.Collections.Generic;
    using EltaTia.Client.Unity.UI;
    using UnityEngine.UIElements;
    /// <summary>Form controls that commit a value only once per edit.
    /// <para>A <see cref="TextField"/> fires <c>ChangeEvent</c> on every keystroke; wiring that
    /// straight into the session would re-render the whole screen per key, and on multiline
    /// fields would also retype the very text being edited under the caret. So the bind model
    /// is <c>SetValueWithoutNotify</c> while typing, then exactly one commit when the edit ends
    /// — on Enter, focus loss (incl. Tab), or Escape (which discards). Discrete controls
    /// (dropdown, toggle) commit immediately.</para></summary>
    internal static class CreatorInputs
    {
        /// <summary>A text input. <paramref name="multiline"/> for keyword bodies and prompts.
        /// Besides the delayed change, a commit hook lets the typed text be committed on demand.</summary>
        public static TextField Text(Action<string> commit, bool multiline = false)
        {
            var field = new TextField { isDelayed = true, multiline = multiline };
            field.AddToClassList("cr-input");
            if (multiline)
                field.AddToClassList("cr-input--multiline");
            field.RegisterValueChangedCallback(evt => commit(evt.newValue ?? ""));
            OnCommit(field, () =>
            {
                if (field.text == field.value)
                    return;
                // Freeze the typed value as the field's own, so a refresh triggered by the
                // commit finds the field already agreeing.
                string typed = field.text ?? "";
                field.SetValueWithoutNotify(typed);
                commit(typed);
            });
            return field;
        }

        /// <summary>An integer input committed on the same delayed edit.</summary>
        public static IntegerField Integer(Action<int> commit)
        {
            var field = new IntegerField { isDelayed = true };
            field.AddToClassList("cr-input");
            field.AddToClassList("cr-input--number");
            field.RegisterValueChangedCallback(evt => commit(evt.newValue));
            // Unparseable text (mid-typing) has nothing yet to commit.
            OnCommit(field, () =>
            {
                if (int.TryParse(field.text, out int n) && n != field.value)
                {
                    field.SetValueWithoutNotify(n);
                    commit(n);
                }
            });
            return field;
        }

        /// <summary>A dropdown over optional choices; commit receives the index and the label.</summary>
        public static DropdownField Dropdown(List<string> choices, Action<int, string> commit)
        {
            var field = new DropdownField(choices, -1);
            field.AddToClassList("cr-input");
            field.RegisterValueChangedCallback(evt => commit(field.index, evt.newValue));
            return field;
        }

        /// <summary>Refresh an input without disturbing the user: while it is being edited its own
        /// text stands; everything else follows the model. Toggles/dropdowns have no caret, so
        /// they always follow.</summary>
        public static void SetQuietly<T>(BaseField<T> field, T value)
        {
            if (field is TextField || field is IntegerField)
            {
                if (HasFocus(field))
                    return;
            }
            if (!Equals(field.value, value))
                field.SetValueWithoutNotify(value);
        }

        public static bool HasFocus(VisualElement element)
        {
            for (var e = element?.panel?.focusController?.focusedElement as VisualElement; e != null; e = e.parent)
            {
                if (ReferenceEquals(e, element))
                    return true;
            }
            return false;
        }

        public static bool IsTextInput(Focusable focused)
        {
            // The focused element may be the inner input of a field, so walk up like
            // HasFocus/DiscardTyping do.
            for (var e = focused as VisualElement; e != null; e = e.parent)
            {
                if (e is TextField || e is IntegerField)
                    return true;
            }
            return false;
        }

        /// <summary>Attach the action that commits this field's typed text.</summary>
        public static void OnCommit(VisualElement field, Action commit) => field.userData = new CommitHook { Commit = commit };

        /// <summary>Commit the typed text of the focused input immediately, e.g. before a shortcut
        /// acts on the value although Enter was never pressed.</summary>
        public static void CommitFocused(VisualElement root)
        {
            for (var e = root?.panel?.focusController?.focusedElement as VisualElement; e != null; e = e.parent)
            {
                if (e.userData is CommitHook hook && (e is TextField || e is IntegerField))
                {
                    hook.Commit();
                    return;
                }
                if (e is TextField text)
                {
                    if (text.text != text.value)
                        text.value = text.text;
                    return;
                }
                if (e is IntegerField number)
                {
                    if (int.TryParse(number.text, out int n) && n != number.value)
                        number.value = n;
                    return;
                }
            }
        }

        public static void DiscardTyping(VisualElement focused)
        {
            for (var e = focused; e != null; e = e.parent)
            {
                if (e is TextField text) { text.SetValueWithoutNotify(text.value); return; }
                if (e is IntegerField number) { number.SetValueWithoutNotify(number.value); return; }
            }
        }

        /// <summary>Labelled form row: returns the row.</summary>
        public static VisualElement Row(VisualElement parent, string label, VisualElement control)
        {
            var row = Ui.Box("cr-field", parent);
            Ui.Label(label, "cr-field-label", row);
            if (control != null)
                row.Add(control);
            return row;
        }

        private sealed class CommitHook
        {
            public Action Commit;
        }
    }
}
