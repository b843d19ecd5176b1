/*
 * Adapts a telephony call so the Conversation carried in its update data stays reachable through a
 * getter.
 */
using Microsoft.Lync.Model.Conversation;
using UC.Common.Device;
using UC.Common.Device.Features;

namespace ConversationCalls
{
    internal class ConversationCall : UC.Common.Device.Call
    {
        private readonly Conversation _conversation;

        internal ConversationCall(ITelephonyFeature feature, CallUpdateInfo call)
            : base(feature, call)
        {
            // Any Data value that is not a Conversation throws InvalidCastException here, while a
            // null Data is stored as null.
            _conversation = (Conversation)call.Data;
        }

        public Conversation GetConversation() => _conversation;
    }
}
