/*
 * Builds plain slot and zone outlines as child sprites and a centred label under a given
 * transform. PlainSlotLook draws its fill, frame and front-line bar once in its constructor; later
 * calls only move or toggle the bar and change the frame's alpha. PlainZoneLook draws a fixed
 * faint white frame. Both classes get their label from SlotText.
 */
using EltaTia.Client.Data;
using EltaTia.Client.Unity.Board;
using EltaTia.Core.Data;
using UnityEngine;

namespace EltaTia.Client.Unity.Battlefield;

/// <summary>
/// The generic battlefield's placement outline: a rank-tinted frame over a
/// faint fill, with a bar across the side nearest the front line.
/// </summary>
public sealed class PlainSlotLook : ISlotLook
{
    private readonly SpriteRenderer _frame;
    private readonly SpriteRenderer _frontLine;

    public PlainSlotLook(Transform slot, int maxRank, bool realm, string label)
    {
        // A touch larger than the card, so the outline frames it.
        var outline = CardView.Size + new Vector2(0.06f, 0.06f);
        // Realm slots take the Realm type colour instead of a rank colour. Only its RGB is used;
        // each layer below sets its own alpha.
        var rank = realm ? Palette.ForType(CardType.Realm) : Palette.ForRank(maxRank);
        // Sorting orders 1, 2 and 3 stack the fill under the frame and the frame under the
        // front-line bar.
        SpriteFactory.Box(slot, "Fill", outline, new Color(rank.r, rank.g, rank.b, 0.35f), 1);
        _frame = SpriteFactory.Box(slot, "Frame", outline,
            new Color(rank.r, rank.g, rank.b, 0.9f), 2, outline: true);
        _frontLine = SpriteFactory.Box(slot, "FrontLine", new Vector2(0.5f, 0.05f),
            Palette.FrontLine, 3);

        var text = SlotText.Create(slot, "Label", Vector3.zero,
            new Vector2(0.8f, 0.5f), 2.4f, 2);
        if (text != null)
        {
            text.color = new Color(1f, 1f, 1f, 0.35f);
            text.text = label;
        }
    }

    /// <inheritdoc />
    public void SetFrontLine(bool frontLine, bool facesUp)
    {
        _frontLine.gameObject.SetActive(frontLine);
        // When facesUp is true the bar sits 0.62 above the slot centre; otherwise it sits the same
        // distance below.
        _frontLine.transform.localPosition = new Vector3(0f, facesUp ? 0.62f : -0.62f, 0f);
    }

    /// <inheritdoc />
    public void SetProactive(bool proactive)
    {
        var frame = _frame.color;
        // Only alpha changes, so the rank hue is kept. A proactive slot gets 0.9, the
        // constructor's value; a passive one dims to 0.4.
        _frame.color = new Color(frame.r, frame.g, frame.b, proactive ? 0.9f : 0.4f);
    }

    /// <inheritdoc />
    public bool SetHighlight(bool on) => false;
}

/// <summary>The generic battlefield's container and catalog frames: a drawn frame plus a label.</summary>
public static class PlainZoneLook
{
    public static void Create(Transform zone, string label)
    {
        SpriteFactory.Box(zone, "Frame", CardView.Size + new Vector2(0.06f, 0.06f),
            new Color(1f, 1f, 1f, 0.18f), 1, outline: true);
        var text = SlotText.Create(zone, "Label",
            Vector3.zero, new Vector2(0.9f, 0.4f), 1.3f, 2);
        if (text != null)
        {
            text.color = new Color(1f, 1f, 1f, 0.35f);
            text.text = label;
        }
    }
}

internal static class SlotText
{
    public static TMPro.TextMeshPro Create(Transform parent, string name, Vector3 position,
        Vector2 size, float fontSize, int order)
    {
        var go = new GameObject(name);
        // Passing false keeps local values, so the position set next is relative to the parent.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        var text = go.AddComponent<TMPro.TextMeshPro>();
        text.rectTransform.sizeDelta = size;
        text.alignment = TMPro.TextAlignmentOptions.Center;
        text.fontSize = fontSize;
        // Both callers pass order 2, which draws the label at the same order as a slot's frame.
        text.sortingOrder = order;
        return text;
    }
}
