// Stand-in for the Lync client SDK (Microsoft.Lync.Model and its sub-namespaces) and the
// Microsoft.Office.Uc objects under it: no registry serves them and the client cannot run here.
// One client a process keeps the signed-in user, the contacts and the conversations; each Begin*
// does its work, then calls back on another thread, and its End* gives the result or throws the
// failure. ConversationManager.RingIn and Modality.SetState are the remote party's part.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;
using Microsoft.Lync.Model.Extensibility;
using Microsoft.Office.Uc;

namespace Microsoft.Lync.Model
{
    public enum ClientState { SignedOut, SignedIn }

    public enum ContactInformationType { DisplayName }

    public enum ContactSetting { DefaultContactEndpoint }

    public enum UnifiedCommunicationType { Enabled }

    public class LyncClient
    {
        private static LyncClient s_Client;

        private LyncClient()
        {
            ConversationManager = new ConversationManager(this);
        }

        /// <summary>
        /// Hands out the one shared client whatever sideBySide says, and never fails; the real
        /// GetClient throws when no Lync client is running.
        /// </summary>
        public static LyncClient GetClient(bool sideBySide) => s_Client ??= new LyncClient();

        public static Automation GetAutomation() => new Automation(GetClient(false));

        /// <summary>
        /// The stand-in's own: the client restarts, so the next GetClient hands out a new,
        /// signed-out client with no contacts or conversations.
        /// </summary>
        public static void Restart() => s_Client = null;

        public ClientState State { get; private set; }

        public Self Self { get; } = new Self();

        public ConversationManager ConversationManager { get; }

        public ContactManager ContactManager { get; } = new ContactManager();

        /// <summary>
        /// Signs in with the address as the self contact's URI and default endpoint, and the user
        /// name as its display name.
        /// </summary>
        public IAsyncResult BeginSignIn(string signInAddress, string userName, string password, AsyncCallback callback, object state)
        {
            // Takes any password and always succeeds, where the real client's sign-in can be
            // refused; any address, even an empty one, becomes the self contact.
            return ClientResult.Begin(() =>
            {
                Self.Contact = ContactManager.GetContactByUri(signInAddress);
                Self.Contact.Name = userName;
                State = ClientState.SignedIn;
            }, callback, state);
        }

        public void EndSignIn(IAsyncResult result) => ClientResult.End(result);
    }

    public class Self
    {
        public Contact Contact { get; internal set; }
    }

    public class ContactManager
    {
        private readonly Dictionary<string, Contact> m_Contacts = new Dictionary<string, Contact>();

        public Contact GetContactByUri(string contactUri)
        {
            if (!m_Contacts.TryGetValue(contactUri, out var contact))
            {
                m_Contacts[contactUri] = contact = new Contact(contactUri);
            }

            return contact;
        }
    }

    public class Contact
    {
        internal Contact(string uri)
        {
            Uri = uri;
            Name = uri;
            Settings[ContactSetting.DefaultContactEndpoint] = new ContactEndpoint(uri);
        }

        internal string Name { get; set; }

        public string Uri { get; }

        public IDictionary<ContactSetting, object> Settings { get; } = new Dictionary<ContactSetting, object>();

        /// <summary>
        /// Fixed at Enabled for every contact, where the real client reports each contact's own
        /// setting.
        /// </summary>
        public UnifiedCommunicationType UnifiedCommunicationType => UnifiedCommunicationType.Enabled;

        public object GetContactInformation(ContactInformationType type) => Name;
    }

    public class ContactEndpoint
    {
        internal ContactEndpoint(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
    }

    /// <summary>
    /// The work of a Begin* call, done before it returns; the callback runs on another thread.
    /// </summary>
    internal class ClientResult : IAsyncResult
    {
        private object m_Result;
        private ExceptionDispatchInfo m_Failure;

        public static IAsyncResult Begin(Action work, AsyncCallback callback, object state) =>
            Begin(() => { work(); return null; }, callback, state);

        /// <summary>
        /// Runs the work on the caller's thread before returning, so state changes and the events
        /// they raise have already happened when Begin* returns; the real client does the work
        /// asynchronously. Only the callback is sent to the thread pool, and a failure waits in the
        /// result until End* throws it.
        /// </summary>
        public static IAsyncResult Begin(Func<object> work, AsyncCallback callback, object state)
        {
            var result = new ClientResult { AsyncState = state };
            try
            {
                result.m_Result = work();
            }
            catch (Exception e)
            {
                result.m_Failure = ExceptionDispatchInfo.Capture(e);
            }

            if (callback != null)
            {
                ThreadPool.QueueUserWorkItem(_ => callback(result));
            }

            return result;
        }

        public static object End(IAsyncResult result)
        {
            var clientResult = (ClientResult)result;
            clientResult.m_Failure?.Throw();
            return clientResult.m_Result;
        }

        public object AsyncState { get; private set; }

        public WaitHandle AsyncWaitHandle => new ManualResetEvent(true);

        public bool CompletedSynchronously => false;

        public bool IsCompleted => true;
    }
}

namespace Microsoft.Lync.Model.Conversation
{
    public enum ModalityTypes { InstantMessage, AudioVideo }

    public enum ModalityState { Invalid, Notified, Connecting, ConnectingToCaller, Connected, OnHold, Suspended, Joining, Forwarding, Transferring, Disconnected }

    public enum ModalityDisconnectReason { None }

    public enum ConversationProperty { Id }

    public class ConversationManager
    {
        private readonly LyncClient m_Client;

        internal ConversationManager(LyncClient client)
        {
            m_Client = client;
        }

        public event EventHandler<ConversationManagerEventArgs> ConversationAdded;

        public event EventHandler<ConversationManagerEventArgs> ConversationRemoved;

        public IList<Conversation> Conversations { get; } = new List<Conversation>();

        /// <summary>
        /// The remote party's part: rings in from the URI, with a Notified modality of the type.
        /// </summary>
        public Conversation RingIn(string remoteUri, ModalityTypes type = ModalityTypes.AudioVideo) =>
            Add(ConversationDirection.Incoming, type, ModalityState.Notified, new[] { remoteUri });

        internal Conversation Add(ConversationDirection direction, ModalityTypes type, ModalityState state, IEnumerable<string> uris)
        {
            var participants = new List<Participant> { new Participant(m_Client.Self.Contact, true) };
            participants.AddRange(uris.Select(uri => new Participant(m_Client.ContactManager.GetContactByUri(uri), false)));

            var conversation = new Conversation(this, direction, participants);
            conversation.Modalities[type] = type == ModalityTypes.AudioVideo ? new AVModality(conversation, state) : new Modality(conversation, state);
            Conversations.Add(conversation);
            ConversationAdded?.Invoke(this, new ConversationManagerEventArgs(conversation));
            return conversation;
        }

        internal void Remove(Conversation conversation)
        {
            Conversations.Remove(conversation);
            ConversationRemoved?.Invoke(this, new ConversationManagerEventArgs(conversation));
        }
    }

    public class ConversationManagerEventArgs : EventArgs
    {
        internal ConversationManagerEventArgs(Conversation conversation)
        {
            Conversation = conversation;
        }

        public Conversation Conversation { get; }
    }

    public class Conversation
    {
        private readonly ConversationManager m_Manager;

        internal Conversation(ConversationManager manager, ConversationDirection direction, IList<Participant> participants)
        {
            m_Manager = manager;
            Participants = participants;
            InnerObject = new ConversationClass { Direction = direction };
            Properties[ConversationProperty.Id] = Guid.NewGuid().ToString();
        }

        public IDictionary<ModalityTypes, Modality> Modalities { get; } = new Dictionary<ModalityTypes, Modality>();

        public IDictionary<ConversationProperty, object> Properties { get; } = new Dictionary<ConversationProperty, object>();

        public IList<Participant> Participants { get; }

        public object InnerObject { get; }

        /// <summary>
        /// Disconnects the modalities, then removes the conversation from the client.
        /// </summary>
        public void End()
        {
            foreach (var modality in Modalities.Values)
            {
                modality.SetState(ModalityState.Disconnected);
            }

            m_Manager.Remove(this);
        }
    }

    public class Participant
    {
        internal Participant(Contact contact, bool isSelf)
        {
            Contact = contact;
            IsSelf = isSelf;
        }

        public Contact Contact { get; }

        public bool IsSelf { get; }
    }

    public class ModalityStateChangedEventArgs : EventArgs
    {
    }

    public class Modality
    {
        internal Modality(Conversation conversation, ModalityState state)
        {
            Conversation = conversation;
            State = state;
        }

        public event EventHandler<ModalityStateChangedEventArgs> ModalityStateChanged;

        public Conversation Conversation { get; }

        public ModalityState State { get; private set; }

        /// <summary>
        /// The stand-in's record of the contact that the modality was transferred to.
        /// </summary>
        public Contact TransferTarget { get; private set; }

        /// <summary>
        /// Takes the state and raises ModalityStateChanged: the work of the calls below, and the
        /// remote party's part (answering an outgoing call sets Connected).
        /// </summary>
        public void SetState(ModalityState state)
        {
            State = state;
            ModalityStateChanged?.Invoke(this, new ModalityStateChangedEventArgs());
        }

        public void Accept() => SetState(ModalityState.Connected);

        public IAsyncResult BeginHold(AsyncCallback callback, object state) =>
            ClientResult.Begin(() => SetState(ModalityState.OnHold), callback, state);

        public void EndHold(IAsyncResult result) => ClientResult.End(result);

        public IAsyncResult BeginRetrieve(AsyncCallback callback, object state) =>
            ClientResult.Begin(() => SetState(ModalityState.Connected), callback, state);

        public void EndRetrieve(IAsyncResult result) => ClientResult.End(result);

        public IAsyncResult BeginDisconnect(ModalityDisconnectReason reason, AsyncCallback callback, object state) =>
            ClientResult.Begin(() => SetState(ModalityState.Disconnected), callback, state);

        public void EndDisconnect(IAsyncResult result) => ClientResult.End(result);

        public IAsyncResult BeginTransfer(Contact contact, TransferOptions options, AsyncCallback callback, object state)
        {
            return ClientResult.Begin(() =>
            {
                if (contact == null || (State != ModalityState.Connected && State != ModalityState.OnHold))
                {
                    throw new InvalidOperationException($"No transfer to '{contact?.Uri}' in state {State}");
                }

                TransferTarget = contact;
            }, callback, state);
        }

        public void EndTransfer(out ModalityState targetState, out IList<string> properties, IAsyncResult result)
        {
            ClientResult.End(result);
            targetState = State;
            properties = new List<string>();
        }
    }
}

namespace Microsoft.Lync.Model.Conversation.AudioVideo
{
    public enum TransferOptions { None }

    public class AVModality : Modality
    {
        internal AVModality(Conversation conversation, ModalityState state)
            : base(conversation, state)
        {
        }

        public AudioChannel AudioChannel { get; } = new AudioChannel();
    }

    public class AudioChannel
    {
        /// <summary>
        /// The stand-in's record of the tones sent, one entry a call.
        /// </summary>
        public IList<string> SentTones { get; } = new List<string>();

        /// <summary>
        /// Records each tone string exactly as given, one entry per call, without checking it; the
        /// real channel sends the tones as DTMF to the remote party.
        /// </summary>
        public IAsyncResult BeginSendDtmf(string tones, AsyncCallback callback, object state) =>
            ClientResult.Begin(() => SentTones.Add(tones), callback, state);

        public void EndSendDtmf(IAsyncResult result) => ClientResult.End(result);
    }
}

namespace Microsoft.Lync.Model.Extensibility
{
    using Conversation = Microsoft.Lync.Model.Conversation.Conversation;

    public enum AutomationModalities { Audio }

    public class Automation
    {
        private readonly LyncClient m_Client;

        internal Automation(LyncClient client)
        {
            m_Client = client;
        }

        /// <summary>
        /// Adds an outgoing conversation with self and the contacts of the URIs, its audio/video
        /// modality connecting, and hands back its window.
        /// </summary>
        public IAsyncResult BeginStartConversation(AutomationModalities modalities, IEnumerable<string> participantUris, object contextData, AsyncCallback callback, object state) =>
            ClientResult.Begin(() => new ConversationWindow(m_Client.ConversationManager.Add(
                ConversationDirection.Outgoing, ModalityTypes.AudioVideo, ModalityState.Connecting, participantUris)), callback, state);

        public ConversationWindow EndStartConversation(IAsyncResult result) => (ConversationWindow)ClientResult.End(result);
    }

    public class ConversationWindow
    {
        internal ConversationWindow(Conversation conversation)
        {
            Conversation = conversation;
        }

        public Conversation Conversation { get; }
    }
}

namespace Microsoft.Office.Uc
{
    public enum ConversationDirection { Incoming, Outgoing }

    public class ConversationClass
    {
        public ConversationDirection Direction { get; internal set; }
    }
}
