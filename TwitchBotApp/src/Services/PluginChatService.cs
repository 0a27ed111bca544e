/*
 * Lets plugins send chat through whichever TwitchIrcClient the getter returns at call time, and
 * reports success or failure as a bool instead of throwing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TwitchBotApp.Models;
using TwitchBotApp.PluginSdk;

namespace TwitchBotApp.Services
{
    internal sealed class PluginChatService : IChatService
    {
        private readonly Func<TwitchIrcClient?> _getClient;

        public PluginChatService(Func<TwitchIrcClient?> getClient)
        {
            _getClient = getClient;
        }

        public async Task<bool> TrySendMessageAsync(string message, CancellationToken cancellationToken = default)
        {
            // The client is fetched on every call, so a replaced client is picked up. Null means
            // there is nothing to send through and gives false.
            var client = _getClient();
            if (client == null)
            {
                return false;
            }

            try
            {
                // Cancellation is checked only before the send starts. The resulting
                // OperationCanceledException is caught below, so a cancelled call also returns
                // false.
                cancellationToken.ThrowIfCancellationRequested();
                await client.SendMessageAsync(message).ConfigureAwait(false);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
