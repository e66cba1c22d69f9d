namespace EltaTia.Client.Unity.Battlefield;

/// <summary>
/// The slot face/back selection and proactive-ready highlight both views'
/// SlotView implementations expose — a shared seam for code that drives a
/// slot's look from outside the view.
/// </summary>
public interface ISlotLook
{
    /// <summary>Sets whether the card occupying this slot shows its front or
    /// back.</summary>
    void SetFrontLine(bool frontLine, bool facesUp);

    /// <summary>Lights or clears the slot's proactive-ready treatment.</summary>
    void SetProactive(bool proactive);

    /// <summary>Applies or clears the selection frame around this slot's
    /// front-line card. Returns true when the highlight changed visible
    /// state.</summary>
    bool SetHighlight(bool on);
}
