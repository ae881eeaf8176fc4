/*
 * Carries no data, so the message is its type alone.
 */
namespace Scout.Core.Bus
{
    public class StopAudioMessage
    {
        public StopAudioMessage()
        {
        }
    }
}
