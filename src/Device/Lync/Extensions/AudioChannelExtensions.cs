/*
 * Wraps the audio channel's Begin/End DTMF send in a Task that completes once EndSendDtmf returns.
 */
using System.Threading.Tasks;
using Microsoft.Lync.Model.Conversation.AudioVideo;

namespace Device.Lync.Extensions
{
    public static class AudioChannelExtensions
    {
        public static Task SendDtmf(this AudioChannel ac, string tones)
        {
            return Task.Factory.FromAsync(
                ac.BeginSendDtmf(tones, null, null), ac.EndSendDtmf);
        }
    }
}
