using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Device.Lync.Extensions;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using UC.Common.Device;
using UC.Common.Device.Features;
using Xunit;

// The tests share the process's client and its client process, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Device.Lync.Tests
{
    /// <summary>
    /// Each test starts on a new, signed-out client and a new device, and drives the device as the
    /// platform does.
    /// </summary>
    public abstract class DeviceTestBase : IDisposable
    {
        protected readonly LyncClient Client;
        protected readonly LyncDevice Device = new LyncDevice();
        private Process m_ClientProcess;

        protected DeviceTestBase()
        {
            LyncClient.Restart();
            Client = LyncClient.GetClient(false);
        }

        protected TelephonyFeature<LyncDevice> Telephony => (TelephonyFeature<LyncDevice>)Device.GetFeature(FeatureType.Telephony);

        protected IReadOnlyList<Call> Calls => Telephony.CallHub.Calls;

        protected async Task<object> ConnectAsync(string address = "sip:me@example.com")
        {
            await Client.SignIn(address, "secret");
            var loaded = await Device.Load(new DeviceLoadInfo());
            await Device.KeepAlive();
            return loaded;
        }

        protected (Conversation Conversation, Call Call) RingIn(string from)
        {
            var conversation = Client.ConversationManager.RingIn(from);
            return (conversation, Calls.Last());
        }

        protected async Task<(Conversation Conversation, Call Call)> AnsweredCall(string from)
        {
            var ringing = RingIn(from);
            await Telephony.Answer(ringing.Call, null);
            return ringing;
        }

        /// <summary>
        /// Starts the client process's stand-in from stubs/, which the device checks for to dial.
        /// </summary>
        protected void StartClientProcess()
        {
            m_ClientProcess = Process.Start(Path.Combine(AppContext.BaseDirectory, "GetString5"));
        }

        public void Dispose()
        {
            m_ClientProcess?.Kill(true);
            m_ClientProcess?.WaitForExit();
        }
    }
}
