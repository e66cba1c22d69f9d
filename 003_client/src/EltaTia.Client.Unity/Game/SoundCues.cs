using EltaTia.Client.Presentation;

namespace EltaTia.Client.Unity.Game
{
    /// <summary>Plays the sound that goes with a presentation step.</summary>
    public interface ISoundCues
    {
        void Play(PresentationStep step);
    }

    /// <summary>No sound for any step: the game ships without audio.</summary>
    public sealed class SilentSoundCues : ISoundCues
    {
        public static readonly SilentSoundCues Instance = new SilentSoundCues();

        private SilentSoundCues() { }

        public void Play(PresentationStep step) { }
    }
}
