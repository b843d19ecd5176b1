/*
 * Connects a device object to a running Lync client and mirrors the client's audio/video
 * conversations into a call hub. A keep-alive pass runs under an async lock and works only when
 * the client is signed in. It attaches conversation-added and conversation-removed handlers,
 * replays the existing conversations, then stores a session holding the client and its automation
 * object; unload detaches the handlers and clears the session. Each A/V modality state change
 * rebuilds a call update with caller, called, direction and a state mapped from the modality
 * state. A nested telephony feature turns dial, answer, hold, digit and transfer requests into
 * modality or automation calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using ConversationCalls;
using Device.Lync.Extensions;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Extensibility;
using Nito.AsyncEx;
using StringTables;
using UC.Common;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Extensions;
using UC.Common.Logging;
using AVModality = Microsoft.Lync.Model.Conversation.AudioVideo.AVModality;
using Modality = Microsoft.Lync.Model.Conversation.Modality;
using TransferOptions = Microsoft.Lync.Model.Conversation.AudioVideo.TransferOptions;

namespace Device.Lync
{
	/// <summary>
	/// Describes a lync device.
	/// </summary>
	[DeviceDescription("Lync", DeviceType = Type, Author = "Jane Doe")]
	public class LyncDevice : DeviceBase
	{
		/// <summary>
		/// Gets the device type.
		/// </summary>
		public new const DeviceType Type = DeviceType.UCLync;

		/// <summary>
		/// Several transitional states map to Unknown, and both Disconnected and Invalid map to
		/// Cleared; a state with no entry yields default(CallState) through GetValueOrDefault in
		/// UpdateCall.
		/// </summary>
		private static readonly Dictionary<ModalityState, CallState> s_CallStatusDictionary = new Dictionary<ModalityState, CallState>
		{
			{ ModalityState.Connected, CallState.Connected },
			{ ModalityState.Connecting, CallState.Delivered },
			{ ModalityState.ConnectingToCaller, CallState.Unknown },
			{ ModalityState.Disconnected, CallState.Cleared },
			{ ModalityState.Forwarding, CallState.Unknown },
			{ ModalityState.Invalid, CallState.Cleared },
			{ ModalityState.Joining, CallState.Unknown },
			{ ModalityState.Notified, CallState.Offered },
			{ ModalityState.OnHold, CallState.Held },
			{ ModalityState.Suspended, CallState.Held },
			{ ModalityState.Transferring, CallState.Unknown }
		};

		/// <summary>
		/// An AsyncLock is used because InnerMakeCallAsync awaits StartConversation while holding
		/// it, which a plain lock statement cannot do.
		/// </summary>
		private readonly AsyncLock m_Mutex = new AsyncLock();

		/// <summary>
		/// KeepAliveTask sets this only after the handlers are attached, and InnerUnload clears it;
		/// while it is null, dialing and blind transfer return without acting.
		/// </summary>
		private LyncSession m_Context; // Can be non null only when synchronized!

		private readonly LyncTelephonyFeature m_Telephony;

		/// <summary>
		/// Initializes a new instance of the <see cref="LyncDevice"/> class.
		/// </summary>
		public LyncDevice()
			: base(Type)
		{
			m_Telephony = new LyncTelephonyFeature(this);
		}

		/// <inheritdoc />
		public override IFeature GetFeature(FeatureType type)
		{
			// Telephony is the one supported feature; every other type yields null, so callers
			// must check the result.
			switch (type)
			{
				case FeatureType.Telephony:
					return m_Telephony;
			}

			return null;
		}

		/// <summary>
		/// Keeps the device connected to the client.
		/// </summary>
		/// <returns>The keep alive task.</returns>
		/// <param name="arg">Argument.</param>
		protected override async Task KeepAliveProc(KeepAliveState arg)
		{
			// On any failure the device is marked not ready with FAILED before the exception is
			// rethrown to the caller.
			try
			{
				await KeepAliveTask();
			}
			catch
			{
				ReadyState(false, HookState.FAILED);
				throw;
			}
		}

		/// <summary>
		/// Called at device load.
		/// </summary>
		/// <returns>The load.</returns>
		/// <param name="cfg">Config.</param>
		protected override Task<object> InnerLoad(DeviceLoadInfo cfg)
		{
			// No configuration is read; loading completes at once with a placeholder result, and
			// the client connection is made by the keep-alive pass.
			return Task.FromResult(new object());
		}

		/// <summary>
		/// Called at device unload.
		/// </summary>
		/// <returns>The unload.</returns>
		protected override async Task InnerUnload(bool reset)
		{
			// Dropping the session under the lock makes later operations see a null context and do
			// nothing; its handlers are detached so that a later load attaches only one set.
			using (await m_Mutex.LockAsync())
			{
				// Unsubscribing must target the same client instance the handlers were added to,
				// which the session keeps.
				if (m_Context != null)
				{
					m_Context.Client.ConversationManager.ConversationAdded -= OnConversationManagerConversationAdded;
					m_Context.Client.ConversationManager.ConversationRemoved -= OnConversationManagerConversationRemoved;
				}

				m_Context = null;
			}
		}

		private async Task KeepAliveTask()
		{
			using (await m_Mutex.LockAsync())
			{
				// A session whose client is still signed in needs no work; this early return
				// prevents re-subscribing the handlers on repeated passes.
				if (m_Context?.Client.State == ClientState.SignedIn)
				{
					return;
				}

				var client = LyncClient.GetClient(false);
				// When the client is not signed in, the device is reported STOPPED and no session
				// is stored, so the next pass tries again.
				if (client.State != ClientState.SignedIn)
				{
					ReadyState(false, HookState.STOPPED);
					return;
				}

				UpdateSelf(client);
				var manager = client.ConversationManager;

				// Handlers are attached before the existing conversations are enumerated, so a
				// conversation added during enumeration is not missed.
				manager.ConversationAdded += OnConversationManagerConversationAdded;

				manager.ConversationRemoved += OnConversationManagerConversationRemoved;

				foreach (var conversation in manager.Conversations)
				{
					OnConversationAdded(conversation);
				}

				// The session is stored last, so ready is reported only after the handlers and the
				// replay are in place.
				m_Context = new LyncSession(client, LyncClient.GetAutomation());
				ReadyState(true, HookState.CONNECTED);
			}
		}

		private void OnConversationRemoved(Conversation conversation)
		{
			Logger.Trace($"Call '{conversation}' removed");

			// Removal is keyed by the HostId of the matching ConversationCall; a conversation
			// skipped for lacking an A/V modality has no call, so nothing is removed.
			var call = m_Telephony.FindCall(conversation);

			var hostId = call?.HostId;

			if (!string.IsNullOrEmpty(hostId))
			{
				m_Telephony.CallHub.RemoveCallByHostId(hostId, true);
			}
		}

		private void OnConversationAdded(Conversation conversation)
		{
			Logger.Trace($"A new Call '{conversation}' detected");

			// Conversations without an AudioVideo modality are ignored entirely: they never reach
			// the hub and get no state handler.
			if (!conversation.Modalities.TryGetValue(ModalityTypes.AudioVideo, out var modality))
			{
				// Only A/V modalities at this moment
				return;
			}

			modality.ModalityStateChanged += OnModalityStateChanged;

			// An already tracked conversation keeps its HostId, otherwise a new GUID is made, so a
			// replayed conversation updates the same hub entry.
			UpdateCall(m_Telephony.FindCall(conversation)?.HostId ?? CreateID(), modality);
		}

		// ReSharper disable once SuggestBaseTypeForParameter
		private void UpdateCall(string callId, Modality modality)
		{
			var conversation = modality.Conversation;
			// Participant 0 is taken as the caller and participant 1 as the called party; a
			// missing participant leaves its number and name null.
			Participant firstParticipant = conversation.Participants.Count > 0 ? conversation.Participants[0] : null;
			string firstNumber = null;
			string firstName = null;
			var initiatedByUs = false;

			if (firstParticipant != null)
			{
				// ExtractNumber returns true only for the local participant, whose number stays
				// null; that flag drives the swap below.
				initiatedByUs = ExtractNumber(firstParticipant, out firstNumber);
				firstName = firstParticipant.Contact.DisplayName();
			}

			Participant secondParticipant = conversation.Participants.Count > 1 ? conversation.Participants[1] : null;
			string secondNumber = null;
			string secondName = null;

			if (secondParticipant != null)
			{
				ExtractNumber(secondParticipant, out secondNumber);
				secondName = secondParticipant.Contact.DisplayName();
			}

			// When the local user is listed first on an incoming conversation, the roles are
			// swapped so the remote party is the caller. For example, an incoming conversation
			// with participants [self, X] gives Caller X and Called self, with a null number.
			if (initiatedByUs && conversation.IsIncoming())
			{
				var tmp = firstNumber;
				var tmpName = firstName;

				firstNumber = secondNumber;
				firstName = secondName;

				secondNumber = tmp;
				secondName = tmpName;
			}

			// Data carries the conversation so that FindCall and the call operations can recover
			// it from the hub entry later.
			m_Telephony.CallHub.UpdateCall(new CallUpdateInfo(callId, s_CallStatusDictionary.GetValueOrDefault(modality.State))
									{
										Caller = CreateContact(new UC.Common.Contacts.ContactInfo(firstNumber, firstName)),
										Called = CreateContact(new UC.Common.Contacts.ContactInfo(secondNumber, secondName)),
										Direction = conversation.IsIncoming() ? CallDirection.Incoming : CallDirection.Outgoing,
										Data = conversation
									});
		}

		private void OnModalityStateChanged(object sender, ModalityStateChangedEventArgs e)
		{
			var modality = (Modality) sender;
			// Each state change rebuilds the whole update from the current participants; an
			// untracked conversation gets a new GUID and so becomes a new hub entry.
			var callId = m_Telephony.FindCall(modality.Conversation)?.HostId ?? CreateID();
			UpdateCall(callId, modality);
		}

		private void UpdateSelf(LyncClient client)
		{
			// Without self data, the owner contact is left unchanged.
			if (client?.Self == null)
			{
				return;
			}

			var selfContact = client.Self.Contact;
			var name = selfContact.DisplayName();
			var info = client.GetDefaultContactEndpoint();
			// ReSharper disable once UnusedVariable
			var uri = info.Uri;

			// The owner contact uses the self contact's Uri as its number, together with its
			// display name.
			OwnerContactExt = CreateContact(new UC.Common.Contacts.ContactInfo(selfContact.Uri, name));
		}

		private static bool IsApplicationRunning()
		{
			// A process found under either of the two string-table names counts as the client
			// running.
			return DetectClassics() || DetectNewerLync();
		}

		private static bool DetectClassics()
		{
			return Process.GetProcessesByName(StringTable.GetString4()).Any();
		}

		private static bool DetectNewerLync()
		{
			return Process.GetProcessesByName(StringTable.GetString5()).Any();
		}

		private static string CreateID()
		{
			return Guid.NewGuid().ToString();
		}

		/// <summary>
		/// Each operation is guarded to one expected state: Answer requires Notified, Hold
		/// Connected and Unhold OnHold. Any other state throws InvalidOperationException naming the
		/// actual state. The cast assumes the call was created by this feature's CreateCall.
		/// </summary>
		private static AVModality GetInProgressAVModality(Call call, ModalityState state)
		{
			var mediaCallModality = ((ConversationCall) call).GetConversation().AVModality();

			if (mediaCallModality.State != state)
			{
				throw new InvalidOperationException($"Unsupported modality state {mediaCallModality.State}");
			}

			return mediaCallModality;
		}

		/// <summary>
		/// Any status other than Ready throws before dialing: the client is not running, has no
		/// self, or its self Uri is empty.
		/// </summary>
		private static void VerifyHookOwner(LyncClient client)
		{
			var state = ExtractState(client);
			if (state != LyncStatus.Ready)
			{
				throw new Exception(StringTable.GetString7());
			}
		}

		private static LyncStatus ExtractState(LyncClient client)
		{
			// ReSharper disable once ConditionIsAlwaysTrueOrFalse
			if (client?.Self == null || !IsApplicationRunning())
			{
				return LyncStatus.NotRunning;
			}

			// A self contact with a non-empty Uri is Ready; a null or empty Uri gives NoAddress.
			return client.Self.Contact?.Uri?.Length > 0 ? LyncStatus.Ready : LyncStatus.NoAddress;
		}

		private static string FixUri(string str)
		{
			return str;
		}

		/// <summary>
		/// For a remote participant, the number is the default contact endpoint Uri, falling back
		/// to the contact Uri when the endpoint Uri is empty.
		/// </summary>
		private static bool ExtractNumber(Participant p, out string number)
		{
			number = null;
			if (p.IsSelf)
			{
				return true;
			}

			var contact = p.Contact;
			var uri = ((ContactEndpoint) p.Contact.Settings[ContactSetting.DefaultContactEndpoint]).Uri;

			if (string.IsNullOrEmpty(uri))
			{
				uri = contact.Uri;
			}

			// When the chosen Uri does not start with the string-table prefix and the contact is
			// UC-enabled with a non-empty endpoint Uri, the endpoint Uri is used.
			if (!uri.StartsWith(StringTable.GetString8()) && contact.UnifiedCommunicationType == UnifiedCommunicationType.Enabled
				&& !string.IsNullOrEmpty(((ContactEndpoint) p.Contact.Settings[ContactSetting.DefaultContactEndpoint]).Uri))
			{
				uri = ((ContactEndpoint) p.Contact.Settings[ContactSetting.DefaultContactEndpoint]).Uri;
			}

			// FixUri returns its input unchanged, so the number equals the chosen Uri.
			number = FixUri(uri);
			return false;
		}

		private void OnConversationManagerConversationAdded(object sender, ConversationManagerEventArgs e)
		{
			OnConversationAdded(e.Conversation);
		}

		private void OnConversationManagerConversationRemoved(object sender, ConversationManagerEventArgs e)
		{
			OnConversationRemoved(e.Conversation);
		}

		/// <summary>
		/// Client and automation are captured together at sign-in, so they are replaced or cleared
		/// as one unit.
		/// </summary>
		private class LyncSession
		{
			private readonly LyncClient m_Client;

			private readonly Automation m_Automation;

			public LyncSession(LyncClient client, Automation automation)
			{
				m_Client = client;
				m_Automation = automation;
			}

			public LyncClient Client => m_Client;

			public Automation Automation => m_Automation;
		}

		private class LyncTelephonyFeature : TelephonyFeature<LyncDevice>
		{
			public LyncTelephonyFeature(LyncDevice device)
				: base(device)
			{
			}

			public override Call CreateCall(CallUpdateInfo info)
			{
				return new ConversationCall(this, info);
			}

			/// <summary>
			/// The conversation is compared by equality against every ConversationCall in the hub;
			/// the first match wins, and null means untracked.
			/// </summary>
			public ConversationCall FindCall(Conversation conversation)
			{
				return CallHub.Calls.OfType<ConversationCall>().FirstOrDefault(d => d.GetConversation().Equals(conversation));
			}

			protected override async Task<Call> InnerMakeCallAsync(PreparedNumber destination, DialingEndpoint dialingEndpoint, string origin = null)
			{
				// The lock is held across StartConversation, so unload cannot clear the session in
				// the middle of a dial.
				using (await Device.m_Mutex.LockAsync())
				{
					if (Device.m_Context != null)
					{
						VerifyHookOwner(Device.m_Context.Client);

						var window = await Device.m_Context.Automation.StartConversation(AutomationModalities.Audio, new[] { destination.DialString });

						// ReSharper disable once ConvertToNullCoalescingCompatibleExpression
						var conversationId = FindCall(window.Conversation)?.HostId ?? CreateID();

						// The new call starts in state Dracting; when no session exists, the
						// method falls through and returns null.
						return CallHub.UpdateCall(new CallUpdateInfo(conversationId, CallState.Dracting)
						{
							Direction = CallDirection.Outgoing,
							Data = window.Conversation
						});
					}
				}

				return null;
			}

			protected override Task InnerAnswer(Call call, DialingEndpoint dialingEndpoint)
			{
				GetInProgressAVModality(call, ModalityState.Notified).Accept();
				return Task.CompletedTask;
			}

			public override Task Hangup(Call call)
			{
				((ConversationCall) call).GetConversation().End();
				return Task.CompletedTask;
			}

			public override Task Hold(Call call)
			{
				var avModality = GetInProgressAVModality(call, ModalityState.Connected);

				return avModality.Hold();
			}

			protected override Task InnerUnhold(Call call)
			{
				var avModality = GetInProgressAVModality(call, ModalityState.OnHold);
				return avModality.Retreive();
			}

			// ReSharper disable once TooManyDeclarations
			public override async Task SendDigits(Call call, string digits)
			{
				// Digits are sent one at a time, and the state is rechecked before each, so a call
				// that leaves Connected mid-string throws and the remaining digits are not sent.
				foreach (var digit in digits)
				{
					await GetInProgressAVModality(call, ModalityState.Connected).AudioChannel.SendDtmf(digit.ToString());
				}
			}

			// ReSharper disable once TooManyDeclarations
			public override async Task TransferComplete(Call heldcall, Call call)
			{
				// The remote party of the active call is participant 0 unless that is self, in
				// which case it is participant 1. The active conversation is ended before the held
				// call is transferred to that contact, and the held conversation is ended
				// afterwards.
				var avModality = ((ConversationCall) call).GetConversation().AVModality();

				var incomingContact = !avModality.Conversation.Participants[0].IsSelf ? avModality.Conversation.Participants[0]?.Contact : avModality.Conversation.Participants[1]?.Contact;

				avModality.Conversation.End();

				avModality = ((ConversationCall) heldcall).GetConversation().AVModality();

				await avModality.Transfer(incomingContact, TransferOptions.None);

				avModality.Conversation.End();
			}

			// ReSharper disable once TooManyDeclarations
			public override async Task TransferBlind(Call call, PreparedNumber destination, DialingEndpoint dialingEndpoint)
			{
				// The state is checked before the lock is taken, because only the contact lookup
				// needs the session; with no session the method returns without transferring.
				var avModality = GetInProgressAVModality(call, ModalityState.Connected);

				Contact target;

				using (await Device.m_Mutex.LockAsync())
				{
					if (Device.m_Context == null)
					{
						return;
					}

					target = Device.m_Context.Client.ContactManager.GetContactByUri(destination.DialString);
				}

				// The transfer is awaited before the local conversation is ended.
				await avModality.Transfer(target, TransferOptions.None);

				avModality.Conversation.End();
			}
		}

		private enum LyncStatus
		{
			NotRunning,
			NoAddress,
			Ready
		}
	}
}
