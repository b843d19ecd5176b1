using System;
using System.Linq;
using System.Threading.Tasks;
using Device.Lync.Extensions;
using Microsoft.Lync.Model.Conversation;
using UC.Common.Core;
using UC.Common.Device;
using Xunit;

namespace Device.Lync.Tests
{
    public class CallControlTests : DeviceTestBase
    {
        private static readonly PreparedNumber s_Bob = new PreparedNumber("sip:bob@example.com");

        [Fact]
        public async Task MakeCallDialsThroughTheClient()
        {
            StartClientProcess();
            await ConnectAsync();

            var call = await Telephony.MakeCallAsync(s_Bob, null);

            // A freshly dialed call reports the Dracting state and the outgoing direction, and it
            // is the only call in the hub.
            Assert.Equal((CallState.Dracting, CallDirection.Outgoing), (call.State, call.Direction));
            Assert.Same(call, Assert.Single(Calls));
            var conversation = Assert.Single(Client.ConversationManager.Conversations);
            // Index 1 because ConversationManager.Add puts the self participant at index 0 and the
            // dialed URIs after it.
            Assert.Equal(s_Bob.DialString, conversation.Participants[1].Contact.Uri);
        }

        [Fact]
        public async Task AnswerConnectsARingingCall()
        {
            await ConnectAsync();

            // AnsweredCall rings in and then answers through the feature, so both the client's
            // modality and the hub's call must reach a connected state.
            var (conversation, call) = await AnsweredCall("sip:ann@example.com");

            Assert.Equal(ModalityState.Connected, conversation.AVModality().State);
            Assert.Equal(CallState.Connected, call.State);
        }

        [Fact]
        public async Task HangupEndsTheConversation()
        {
            await ConnectAsync();
            var (_, call) = await AnsweredCall("sip:ann@example.com");

            await Telephony.Hangup(call);

            // The call object keeps its Cleared state even after the hub has dropped it, and the
            // client's conversation is gone too.
            Assert.Equal(CallState.Cleared, call.State);
            Assert.Empty(Calls);
            Assert.Empty(Client.ConversationManager.Conversations);
        }

        [Fact]
        public async Task HoldAndResume()
        {
            await ConnectAsync();
            var (conversation, call) = await AnsweredCall("sip:ann@example.com");

            await Telephony.Hold(call);
            // Holding moves the modality to OnHold and the hub's call to Held; resuming brings
            // both back to connected.
            Assert.Equal((ModalityState.OnHold, CallState.Held), (conversation.AVModality().State, call.State));

            await Telephony.Unhold(call);
            Assert.Equal((ModalityState.Connected, CallState.Connected), (conversation.AVModality().State, call.State));
        }

        [Fact]
        public async Task SendDigitsSendsOneToneADigit()
        {
            await ConnectAsync();
            var (conversation, call) = await AnsweredCall("sip:ann@example.com");

            // "12#" gives three separate tone entries, "1", "2" and "#", in that order, rather
            // than one string.
            await Telephony.SendDigits(call, "12#");

            Assert.Equal(new[] { "1", "2", "#" }, conversation.AVModality().AudioChannel.SentTones);
        }

        [Fact]
        public async Task TransferCompleteHandsTheHeldCallToTheConsultedParty()
        {
            StartClientProcess();
            await ConnectAsync();
            var (held, heldCall) = await AnsweredCall("sip:ann@example.com");
            await Telephony.Hold(heldCall);
            var consultation = await Telephony.MakeCallAsync(s_Bob, null);
            // The remote party answers the consultation call, which is the last conversation
            // added.
            Client.ConversationManager.Conversations.Last().AVModality().SetState(ModalityState.Connected);

            await Telephony.TransferComplete(heldCall, consultation);

            // The held conversation is transferred to the dialed contact, and afterwards both
            // conversations and both calls are gone.
            Assert.Equal(s_Bob.DialString, held.AVModality().TransferTarget.Uri);
            Assert.Empty(Client.ConversationManager.Conversations);
            Assert.Empty(Calls);
        }

        [Fact]
        public async Task TransferBlindHandsTheCallToTheDialString()
        {
            await ConnectAsync();
            var (conversation, call) = await AnsweredCall("sip:ann@example.com");

            await Telephony.TransferBlind(call, s_Bob, null);

            Assert.Equal(s_Bob.DialString, conversation.AVModality().TransferTarget.Uri);
            Assert.Empty(Client.ConversationManager.Conversations);
        }

        [Fact]
        public async Task MakeCallNeedsAClientProcessAndAnAddress()
        {
            await ConnectAsync();
            Assert.Equal("GetString7", (await Assert.ThrowsAsync<Exception>(() => Telephony.MakeCallAsync(s_Bob, null))).Message);

            StartClientProcess();
            // Signing in again with an empty address still fails with the same message, and no
            // conversation is started.
            await Client.SignIn("", "secret");
            Assert.Equal("GetString7", (await Assert.ThrowsAsync<Exception>(() => Telephony.MakeCallAsync(s_Bob, null))).Message);
            Assert.Empty(Client.ConversationManager.Conversations);
        }

        [Fact]
        public async Task CallsInAnotherStateAreRefused()
        {
            await ConnectAsync();
            var (ringing, ringingCall) = RingIn("sip:ann@example.com");
            var (_, connected) = await AnsweredCall("sip:bob@example.com");

            // Holding a ringing call and answering a call that is already connected both throw
            // InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Telephony.Hold(ringingCall));
            await Assert.ThrowsAsync<InvalidOperationException>(() => Telephony.Answer(connected, null));
            // An empty digit string on a ringing call does not throw and leaves SentTones empty.
            await Telephony.SendDigits(ringingCall, "");
            Assert.Empty(ringing.AVModality().AudioChannel.SentTones);

            // The client refuses to transfer a call that is neither connected nor held: the task
            // fails instead of waiting forever.
            await Assert.ThrowsAsync<InvalidOperationException>(
                () => Telephony.TransferComplete(ringingCall, connected).WaitAsync(TimeSpan.FromSeconds(10)));
            // No transfer target is recorded, since BeginTransfer throws before it sets one.
            Assert.Null(ringing.AVModality().TransferTarget);
        }
    }
}
