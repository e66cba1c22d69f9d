using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace EltaTia.Client.Unity.UI
{
    /// <summary>
    /// The building blocks every screen is made of. Each takes the stylesheet classes it wears
    /// (space separated) and the parent it joins; the look comes from the classes alone.
    /// </summary>
    public static class Ui
    {
        /// <summary>The panel settings asset that carries the game's theme and stylesheet.</summary>
        public const string PanelSettingsPath = "EltaTia/UI/PanelSettings";

        /// <summary>The document all screens are built into, on its own object below <paramref name="parent"/>.</summary>
        public static UIDocument CreateDocument(Transform parent)
        {
            var go = new GameObject("UI");
            go.transform.SetParent(parent, false);
            var document = go.AddComponent<UIDocument>();
            var settings = Resources.Load<PanelSettings>(PanelSettingsPath);
            document.panelSettings = settings != null ? settings : ScriptableObject.CreateInstance<PanelSettings>();
            document.rootVisualElement.AddToClassList("root");
            return document;
        }

        /// <summary>A plain container.</summary>
        public static VisualElement Box(string cls, VisualElement parent = null)
        {
            return Join(new VisualElement(), cls, parent);
        }

        /// <summary>A container that only decorates: the pointer passes through it.</summary>
        public static VisualElement Deco(string cls, VisualElement parent)
        {
            var e = Box(cls, parent);
            e.pickingMode = PickingMode.Ignore;
            return e;
        }

        public static Label Label(string text, string cls, VisualElement parent)
        {
            return Join(new Label(text ?? ""), cls, parent);
        }

        public static Button Button(string text, Action onClick, string cls, VisualElement parent)
        {
            return Join(new Button(onClick) { text = text ?? "" }, cls, parent);
        }

        /// <summary>A button with an icon before its text; the text is its tooltip too.</summary>
        public static Button IconButton(string text, string iconCls, Action onClick, string cls, VisualElement parent)
        {
            var button = Button(text, onClick, cls, parent);
            button.tooltip = text ?? "";
            button.Insert(0, Deco("icon " + iconCls, null));
            return button;
        }

        /// <summary>A framed panel; <paramref name="cls"/> may add classes or be null.</summary>
        public static VisualElement Panel(string cls, VisualElement parent)
        {
            return Box(string.IsNullOrEmpty(cls) ? "panel" : "panel " + cls, parent);
        }

        public static Label Heading(string text, VisualElement parent)
        {
            return Label(text, "title", parent);
        }

        /// <summary>The ornamental rule between a panel's head and its body.</summary>
        public static VisualElement Divider(VisualElement parent)
        {
            return Deco("divider", parent);
        }

        /// <summary>Shows or hides an element; hidden elements take no room.</summary>
        public static void Show(VisualElement e, bool show)
        {
            e.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Whether the pointer at a screen position (origin bottom left) is over an element of the
        /// document that takes the pointer, so the board under it must not.
        /// </summary>
        public static bool IsPointerOverUi(UIDocument document, Vector2 screen)
        {
            var root = document != null ? document.rootVisualElement : null;
            var panel = root?.panel;
            if (panel == null)
            {
                return false;
            }
            var picked = panel.Pick(RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y)));
            return picked != null && picked != root && picked != panel.visualTree;
        }

        private static T Join<T>(T e, string cls, VisualElement parent) where T : VisualElement
        {
            if (!string.IsNullOrEmpty(cls))
            {
                foreach (var c in cls.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    e.AddToClassList(c);
                }
            }
            parent?.Add(e);
            return e;
        }
    }
}
