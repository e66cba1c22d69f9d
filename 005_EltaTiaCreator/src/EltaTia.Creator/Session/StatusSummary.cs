using EltaTia.Core.Data;
using EltaTia.Creator.Documents;
using EltaTia.Creator.Text;
using EltaTia.Creator.Validation;

namespace EltaTia.Creator.Session
{
    /// <summary>
    /// Where the user is sent: the tab to work in and what to show there. Only the fields meaningful for that
    /// mode are set
    /// </summary>
    public sealed class RevealTarget
    {
        /// <summary>
        /// Which tab to select. Cards mode shows the card with <see cref="CardId"/>; Keywords mode shows the
        /// keyword with <see cref="KeywordName"/>; Blocks mode shows <see cref="Path"/> within <see cref="Set"/>
        /// </summary>
        public WorkshopMode Mode { get; set; }
        public FileRef Set { get; set; }

        /// <summary>The target card's id, for Cards mode</summary>
        public string CardId { get; set; }

        /// <summary>The target keyword's name, for Keywords mode</summary>
        public string KeywordName { get; set; }

        /// <summary>The target's block path in <see cref="Set"/>, for Blocks mode</summary>
        public string Path { get; set; }
    }
}
