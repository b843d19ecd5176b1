// The platform's part, and no more: signs the client stand-in in, loads the device, runs a
// keep-alive tick, dials, lets the remote party answer, sends the digits, holds, resumes, hangs up
// and unloads, printing the device's state and the hub's calls after each step.
// Arguments: the sign-in address, the number to dial, the digits to send (may be left out).
using System;
using System.Linq;
using System.Threading.Tasks;
using Device.Lync;
using Device.Lync.Extensions;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Device.Features;

var client = LyncClient.GetClient(false);
var device = new LyncDevice();
var telephony = (TelephonyFeature<LyncDevice>)device.GetFeature(FeatureType.Telephony);
Call call = null;

await Step("sign in", () => client.SignIn(args[0], ""));
await Step("load", () => device.Load(new DeviceLoadInfo()));
await Step("keep-alive tick", () => device.KeepAlive());
await Step($"dial {args[1]}", async () => call = await telephony.MakeCallAsync(new PreparedNumber(args[1]), null));
await Step("remote answers", () =>
{
    client.ConversationManager.Conversations.Last().AVModality().SetState(ModalityState.Connected);
    return Task.CompletedTask;
});
await Step("send digits", () => telephony.SendDigits(call, args.ElementAtOrDefault(2) ?? ""));
await Step("hold", () => telephony.Hold(call));
await Step("resume", () => telephony.Unhold(call));
await Step("hang up", () => telephony.Hangup(call));
await Step("unload", () => device.Unload(false));

async Task Step(string name, Func<Task> action)
{
    try
    {
        await action();
    }
    catch (Exception e)
    {
        Console.WriteLine($"{name}: failed: {e.GetType().Name}: {e.Message}");
        Environment.Exit(1);
    }

    var owner = device.OwnerContactExt;
    Console.WriteLine($"{name}: ready {device.IsReady}, hook {device.HookState}, owner {owner?.Number} ({owner?.Name})");
    foreach (var c in telephony.CallHub.Calls)
    {
        Console.WriteLine($"  call {c.HostId}: {c.State}, {c.Direction}, caller {c.Caller?.Number} ({c.Caller?.Name}), called {c.Called?.Number} ({c.Called?.Name})");
    }
}
