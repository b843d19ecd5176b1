/*
 * Adapts the Begin/End conversation-start call on Lync Automation to a Task whose result is the
 * ConversationWindow from EndStartConversation.
 */
using System.Threading.Tasks;
using Microsoft.Lync.Model.Extensibility;

namespace Device.Lync.Extensions
{
    public static class AutomationExtensions
    {
        public static Task<ConversationWindow> StartConversation(this Automation automation,
            AutomationModalities modalities, System.Collections.Generic.IEnumerable<string> participants)
        {
            // No callback or state is passed, so FromAsync watches the returned IAsyncResult and
            // calls EndStartConversation itself.
            return Task.Factory.FromAsync(
                automation.BeginStartConversation(modalities, participants, null, null, null),
                automation.EndStartConversation);
        }
    }
}
