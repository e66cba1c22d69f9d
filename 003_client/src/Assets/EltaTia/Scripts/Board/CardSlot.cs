using System.Linq;
using EltaTia.Core.Data;
using UnityEngine;

namespace EltaTia.Client.Unity.Board
{
    /// <summary>
    /// One positioned box from the card layout, measured in millimetres.
    /// </summary>
    public sealed class CardSlot
    {
        public string Id, Kind;
        public Rect Mm;
        public string Style;

        public bool OnArt => Style == "on-art";

        // Slots over the art and slots styled "left" are left aligned.
        public bool LeftAligned => Style == "on-art" || Style == "left";
    }

    /// <summary>
    /// The colors a card face is drawn in for one type and attribute.
    /// </summary>
    public sealed class CardColors
    {
        public Color Bar, BarDeep, BarText, Field, Text, Disc, Symbol, Border;
    }
}
