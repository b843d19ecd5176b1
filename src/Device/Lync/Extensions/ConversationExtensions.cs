using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;

namespace Device.Lync.Extensions
{
    public static class ConversationExtensions
    {
        public static string Id(this Conversation c)
        {
            // ToString throws when the conversation has no Id property value.
            return c.Properties[ConversationProperty.Id].ToString();
        }

        /// <summary> 
        /// Convenience method to retrieve the AVModality of a Conversation object if one exists. 
        /// Otherwise, return null 
        /// </summary>
        /// <param name="c">Instance of Lync Conversation</param>
        /// <returns>The AVModality of the given conversation or null</returns>
        public static AVModality AVModality(this Conversation c)
        {
            Modality mod;
            return c.Modalities.TryGetValue(ModalityTypes.AudioVideo, out mod) ? (AVModality)mod : null;
        }

        public static bool IsIncoming(this Conversation c)
        {
            // Reads direction from the underlying Uc object, so this cast throws if InnerObject is
            // not a ConversationClass.
            return ((Microsoft.Office.Uc.ConversationClass)c.InnerObject).Direction == Microsoft.Office.Uc.ConversationDirection.Incoming;
        }
    }
}
