using System.Collections;
using EltaTia.Client.Unity.Board;
using EltaTia.Core;

namespace EltaTia.Client.Unity.Game
{
    public sealed partial class PresentationPlayer
    {
        /// <summary>
        /// A card's end on the board: the burst at its place and the veil drawn over it, for the
        /// length of the capture scaled by the playback factor. A card no longer on the board has
        /// nothing to show.
        /// </summary>
        private IEnumerator Die(InstanceId id, DeathLook look)
        {
            var card = _board.Find(id);
            if (card == null) yield break;
            yield return CaptureEffects.Play(card, look, D(CaptureEffects.Seconds), () => _skip, _effects.Add);
        }
    }
}
