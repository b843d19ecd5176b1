// Stand-in for the UC call-control platform (UC.Common) that loads this plug-in: no registry serves
// it. It holds the types that the plug-in uses, the public calls that the platform makes on a device
// and its telephony feature, and a call hub that keeps the calls that the device reports.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UC.Common.Contacts;
using UC.Common.Core;
using UC.Common.Device.Features;

namespace UC.Common
{
    public enum DeviceType { UCLync }

    [AttributeUsage(AttributeTargets.Class)]
    public class DeviceDescriptionAttribute : Attribute
    {
        public DeviceDescriptionAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public DeviceType DeviceType { get; set; }

        public string Author { get; set; }
    }
}

namespace UC.Common.Core
{
    public class KeepAliveState
    {
    }

    public class PreparedNumber
    {
        public PreparedNumber(string dialString)
        {
            DialString = dialString;
        }

        public string DialString { get; }
    }
}

namespace UC.Common.Contacts
{
    public class ContactInfo
    {
        public ContactInfo(string number, string name)
        {
            Number = number;
            Name = name;
        }

        public string Number { get; }

        public string Name { get; }
    }
}

namespace UC.Common.Logging
{
    public static class Logger
    {
        public static void Trace(string message) => System.Diagnostics.Trace.WriteLine(message);
    }
}

namespace UC.Common.Extensions
{
    public static class DictionaryExtensions
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key) =>
            dictionary.TryGetValue(key, out var value) ? value : default;
    }
}

namespace UC.Common.Device
{
    public enum HookState { STOPPED, CONNECTED, FAILED }

    public enum CallState { Unknown, Dracting, Offered, Delivered, Connected, Held, Cleared }

    public enum CallDirection { Incoming, Outgoing }

    public class DeviceLoadInfo
    {
    }

    public class DialingEndpoint
    {
    }

    public abstract class DeviceBase
    {
        protected DeviceBase(DeviceType type)
        {
            Type = type;
        }

        public DeviceType Type { get; }

        public bool IsReady { get; private set; }

        public HookState HookState { get; private set; }

        public ContactInfo OwnerContactExt { get; protected set; }

        public abstract IFeature GetFeature(FeatureType type);

        public Task<object> Load(DeviceLoadInfo info) => InnerLoad(info);

        public Task Unload(bool reset) => InnerUnload(reset);

        /// <summary>
        /// One tick of the platform's keep-alive timer.
        /// </summary>
        public Task KeepAlive() => KeepAliveProc(new KeepAliveState());

        protected abstract Task<object> InnerLoad(DeviceLoadInfo cfg);

        protected abstract Task InnerUnload(bool reset);

        protected abstract Task KeepAliveProc(KeepAliveState arg);

        protected void ReadyState(bool ready, HookState hookState)
        {
            IsReady = ready;
            HookState = hookState;
        }

        protected ContactInfo CreateContact(ContactInfo info) => info;
    }

    public class CallUpdateInfo
    {
        public CallUpdateInfo(string hostId, CallState state)
        {
            HostId = hostId;
            State = state;
        }

        public string HostId { get; }

        public CallState State { get; }

        public CallDirection Direction { get; set; }

        public ContactInfo Caller { get; set; }

        public ContactInfo Called { get; set; }

        public object Data { get; set; }
    }

    public class Call
    {
        public Call(ITelephonyFeature feature, CallUpdateInfo info)
        {
            HostId = info.HostId;
            Update(info);
        }

        public string HostId { get; }

        public CallState State { get; internal set; }

        public CallDirection Direction { get; private set; }

        public ContactInfo Caller { get; private set; }

        public ContactInfo Called { get; private set; }

        /// <summary>
        /// Takes the update's state and direction, and the parties that it names.
        /// </summary>
        internal void Update(CallUpdateInfo info)
        {
            State = info.State;
            Direction = info.Direction;
            Caller = info.Caller ?? Caller;
            Called = info.Called ?? Called;
        }
    }

    public class CallHub
    {
        private readonly Func<CallUpdateInfo, Call> m_CreateCall;
        private readonly List<Call> m_Calls = new List<Call>();

        public CallHub(Func<CallUpdateInfo, Call> createCall)
        {
            m_CreateCall = createCall;
        }

        public IReadOnlyList<Call> Calls => m_Calls;

        /// <summary>
        /// A new host id makes a call through the feature; a known one is updated.
        /// </summary>
        public Call UpdateCall(CallUpdateInfo info)
        {
            var call = m_Calls.FirstOrDefault(c => c.HostId == info.HostId);
            if (call == null)
            {
                m_Calls.Add(call = m_CreateCall(info));
            }
            else
            {
                call.Update(info);
            }

            return call;
        }

        /// <summary>
        /// Removes the call; with clear set, the call is marked cleared first.
        /// </summary>
        public void RemoveCallByHostId(string hostId, bool clear)
        {
            var call = m_Calls.FirstOrDefault(c => c.HostId == hostId);
            if (call != null && clear)
            {
                call.State = CallState.Cleared;
            }

            m_Calls.Remove(call);
        }
    }
}

namespace UC.Common.Device.Features
{
    public enum FeatureType { Telephony, Presence }

    public interface IFeature
    {
    }

    public interface ITelephonyFeature : IFeature
    {
    }

    public abstract class TelephonyFeature<T> : ITelephonyFeature
        where T : DeviceBase
    {
        protected TelephonyFeature(T device)
        {
            Device = device;
            CallHub = new CallHub(CreateCall);
        }

        protected T Device { get; }

        public CallHub CallHub { get; }

        public abstract Call CreateCall(CallUpdateInfo info);

        public Task<Call> MakeCallAsync(PreparedNumber destination, DialingEndpoint dialingEndpoint, string origin = null) =>
            InnerMakeCallAsync(destination, dialingEndpoint, origin);

        public Task Answer(Call call, DialingEndpoint dialingEndpoint) => InnerAnswer(call, dialingEndpoint);

        public Task Unhold(Call call) => InnerUnhold(call);

        public abstract Task Hangup(Call call);

        public abstract Task Hold(Call call);

        public abstract Task SendDigits(Call call, string digits);

        public abstract Task TransferComplete(Call heldcall, Call call);

        public abstract Task TransferBlind(Call call, PreparedNumber destination, DialingEndpoint dialingEndpoint);

        protected abstract Task<Call> InnerMakeCallAsync(PreparedNumber destination, DialingEndpoint dialingEndpoint, string origin = null);

        protected abstract Task InnerAnswer(Call call, DialingEndpoint dialingEndpoint);

        protected abstract Task InnerUnhold(Call call);
    }
}
