/*
 * Checks the Lync device against a client driven by the DeviceTestBase helpers. It covers the
 * device's description attribute and its features, and unloading. It also covers the keep-alive
 * tick that connects a signed-in client, how a failing tick is handled, how audio conversations
 * become calls, and the client extension helpers. xUnit builds a new class instance for each fact.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Device.Lync.Extensions;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using UC.Common;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Device.Features;
using Xunit;

namespace Device.Lync.Tests
{
    public class DeviceTests : DeviceTestBase
    {
        [Fact]
        public void DescribesItselfAndGivesOnlyTelephony()
        {
            var description = typeof(LyncDevice).GetCustomAttribute<DeviceDescriptionAttribute>();

            // Comparing tuples checks name and device type in one assertion, and a failure shows
            // both values.
            Assert.Equal(("Lync", DeviceType.UCLync), (description.Name, description.DeviceType));
            Assert.IsAssignableFrom<TelephonyFeature<LyncDevice>>(Device.GetFeature(FeatureType.Telephony));
            Assert.Null(Device.GetFeature(FeatureType.Presence));
        }

        [Fact]
        public async Task UnloadDropsTheSession()
        {
            StartClientProcess();
            Assert.NotNull(await ConnectAsync());
            var (conversation, call) = await AnsweredCall("sip:ann@example.com");

            // Passing false to Unload still leaves the client's answered conversation open, as the
            // last assertion shows.
            await Device.Unload(false);

            // Once unloaded, telephony does nothing: no call is made, the blind transfer sets no
            // target and the call stays Connected.
            Assert.Null(await Telephony.MakeCallAsync(new PreparedNumber("sip:bob@example.com"), null));
            await Telephony.TransferBlind(call, new PreparedNumber("sip:bob@example.com"), null);
            Assert.Equal(CallState.Connected, call.State);
            Assert.Null(conversation.AVModality().TransferTarget);
            Assert.Single(Client.ConversationManager.Conversations);
        }

        [Fact]
        public async Task TickConnectsASignedInClientOnce()
        {
            await Device.Load(new DeviceLoadInfo());
            await Device.KeepAlive();
            // A tick before sign-in leaves the device not ready and stopped.
            Assert.Equal((false, HookState.STOPPED), (Device.IsReady, Device.HookState));

            await Client.SignIn("sip:me@example.com", "secret");
            Client.ConversationManager.RingIn("sip:ann@example.com");
            // The ringing conversation is not yet a call because the device has not connected; the
            // first tick after sign-in connects it.
            Assert.Empty(Calls);
            await Device.KeepAlive();
            // The second tick must not connect again, so the offered conversation still yields
            // exactly one call.
            await Device.KeepAlive();

            Assert.Equal((true, HookState.CONNECTED), (Device.IsReady, Device.HookState));
            // Both number and name come from the signed-in user's URI.
            Assert.Equal(("sip:me@example.com", "sip:me@example.com"), (Device.OwnerContactExt.Number, Device.OwnerContactExt.Name));
            Assert.Equal(CallState.Offered, Assert.Single(Calls).State);
        }

        [Fact]
        public async Task FailingTickMarksTheDeviceFailedAndRethrows()
        {
            // A user without a display name: reading it throws.
            Client.EndSignIn(Client.BeginSignIn("sip:me@example.com", null, "secret", null, null));
            await Device.Load(new DeviceLoadInfo());

            // KeepAlive rethrows the exception after setting the hook state to FAILED.
            await Assert.ThrowsAsync<NullReferenceException>(() => Device.KeepAlive());
            Assert.Equal((false, HookState.FAILED), (Device.IsReady, Device.HookState));
        }

        [Fact]
        public async Task TracksTheAudioConversationsAsCalls()
        {
            await ConnectAsync();
            var (conversation, call) = RingIn("sip:ann@example.com");

            Assert.Equal((CallState.Offered, CallDirection.Incoming), (call.State, call.Direction));
            Assert.Equal(("sip:ann@example.com", "sip:ann@example.com"), (call.Caller.Number, call.Caller.Name));
            // The called side has only a name, taken from the owner's URI, and no number.
            Assert.Equal((null, "sip:me@example.com"), (call.Called.Number, call.Called.Name));

            conversation.AVModality().Accept();
            Assert.Same(call, Assert.Single(Calls));
            Assert.Equal(CallState.Connected, call.State);

            // An instant-message-only conversation is not audio, so it adds no call.
            Client.ConversationManager.RingIn("sip:bob@example.com", ModalityTypes.InstantMessage);
            Assert.Single(Calls);

            conversation.End();
            // Ending the conversation removes its call from the list.
            Assert.Empty(Calls);
        }

        [Fact]
        public async Task ExtensionHelpersWorkOnTheClient()
        {
            await ConnectAsync();
            Assert.Equal((ClientState.SignedIn, "sip:me@example.com"), (Client.State, Client.Self.Contact.Uri));
            var (conversation, call) = await AnsweredCall("sip:ann@example.com");

            // The Id() helper must match the raw conversation property.
            Assert.Equal(conversation.Properties[ConversationProperty.Id], conversation.Id());

            await conversation.AVModality().Disconnect(ModalityDisconnectReason.None);
            Assert.Equal(ModalityState.Disconnected, conversation.AVModality().State);
            // Disconnecting the audio modality clears the tracked call.
            Assert.Equal(CallState.Cleared, call.State);
        }
    }
}
