/*
 * Plays an audio file named by the caller.
 */
namespace _velreRia.Services
{
    public interface IAudioService
    {
        void PlayAudioFile(string fileName);
    }
}
