using EltaTia.Client.Data;
using EltaTia.Client.Presentation;
using EltaTia.Client.Unity.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace EltaTia.Client.Unity.Game
{
    // One of the two seats' plates: a frame, the half's sigil in a medallion, the name
    // and the hand count below it, and a glow tinted by the half's light at the seat
    // whose turn it is or that holds priority. It follows PlayerPlate (the pure VM).
    public sealed class HudPlate
    {
        readonly TextTable _t;
        readonly VisualElement _box;
        readonly VisualElement _glow;
        readonly VisualElement _sigil;
        readonly Label _name, _sub;
        PlayerPlate _data;

        public HudPlate(VisualElement parent, bool opponent, TextTable text)
        {
            _t = text;
            _box = Ui.Deco("plate-box " + (opponent ? "plate-box--top" : "plate-box--bottom"), parent);
            _glow = Ui.Deco("plate-glow", _box);
            Ui.Deco("plate", _box);
            var medallion = Ui.Deco("medallion", _box);
            _sigil = Ui.Deco("plate-sigil", medallion);
            var texts = Ui.Deco("plate-text", _box);
            _name = Ui.Label("", "plate-name", texts);
            _sub = Ui.Label("", "plate-sub", texts);
            _name.pickingMode = _sub.pickingMode = PickingMode.Ignore;
            Ui.Show(_box, false);
        }

        internal string NameText => _name.text;          // inspection (tests)
        internal string SubText => _sub.text;            // inspection (tests)
        internal bool AtTurn => _box.ClassListContains("plate-box--turn");   // AtTurn || HasPriority
        internal bool HasSigil => _sigil.style.display != DisplayStyle.None;

        public void Set(PlayerPlate data)
        {
            _data = data;
            Ui.Show(_box, data != null);
            if (data == null) return;
            _name.text = data.Name;
            var hand = data.HandCount == 1 ? _t.Get("hud.handCountOne") : _t.Get("hud.handCount", data.HandCount);
            _sub.text = data.AtTurn ? _t.Get("hud.atTurn") + "  ·  " + hand : hand;
            _box.EnableInClassList("plate-box--turn", data.AtTurn || data.HasPriority);   // AtTurn = their phase to act; HasPriority = may respond
            _glow.EnableInClassList("plate-glow--light", data.Light == HalfLight.Morning);
            _glow.EnableInClassList("plate-glow--dark", data.Light == HalfLight.Night);
            _glow.EnableInClassList("plate-glow--twilight", data.Light == HalfLight.Twilight);
            var sig = data.Light == HalfLight.Twilight ? null
                : Resources.Load<Texture2D>("EltaTia/Cards/symbols/"
                    + (data.Light == HalfLight.Morning ? "sigil-ethereal" : "sigil-nefarious"));
            _sigil.style.backgroundImage = sig;                       // null clears it
            _sigil.style.unityBackgroundImageTintColor = data.Light == HalfLight.Morning
                ? new Color(0.92f, 0.80f, 0.50f) : new Color(0.73f, 0.54f, 0.94f);
            Ui.Show(_sigil, sig != null);
        }

        internal void Pulse(float k)   // the glow drawn up (AtTurn or HasPriority) — caller drives 0..1
        {
            if (_data != null && (_data.AtTurn || _data.HasPriority)) _glow.style.opacity = k;
        }
    }
}
