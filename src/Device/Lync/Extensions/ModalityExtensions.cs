/*
 * Turns the Begin/End async pairs on a Lync modality for transfer, disconnect, hold and retrieve
 * into Tasks. Transfer uses a TaskCompletionSource because EndTransfer hands back its results
 * through out parameters, which FromAsync cannot map. The other methods use Task.Factory.FromAsync
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Conversation.AudioVideo;

namespace Device.Lync.Extensions
{
    public static class ModalityExtensions
    {
        /// <summary>
        /// Holds the two out values from EndTransfer. The target state is private and has no public
        /// reader in this type.
        /// </summary>
        public class TransferResult
        {
            private ModalityState TargetState { get; }
            public IList<string> ContextProperties { get; }

            public TransferResult(ModalityState targetState, IList<string> contextProperties)
            {
                this.TargetState = targetState;
                this.ContextProperties = contextProperties;
            }
        }

        public static Task<TransferResult> Transfer(this Modality modality, Contact contact, TransferOptions opts)
        {
            var tcs = new TaskCompletionSource<TransferResult>();
            // The callback runs when the transfer completes. An exception from EndTransfer faults
            // the returned task instead of being lost on the callback thread.
            modality.BeginTransfer(contact, opts, ar =>
            {
                try
                {
                    modality.EndTransfer(out var targetState, out var contextProps, ar);
                    tcs.SetResult(new TransferResult(targetState, contextProps));
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            }, null);

            return tcs.Task;
        }

        public static Task Disconnect(this Modality modality, ModalityDisconnectReason reason)
        {
            return Task.Factory.FromAsync(
                modality.BeginDisconnect(reason, null, null), modality.EndDisconnect);
        }

        public static Task Hold(this Modality modality)
        {
            // This FromAsync overload takes the Begin method itself and calls it with its own
            // callback and a null state.
            return Task.Factory.FromAsync(
                modality.BeginHold, modality.EndHold, null);
        }

        public static Task Retreive(this Modality modality)
        {
            return Task.Factory.FromAsync(
                modality.BeginRetrieve, modality.EndRetrieve, null);
        }
    }
}
