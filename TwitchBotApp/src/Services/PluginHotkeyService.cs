/*
 * Adapts the app's numpad hotkey delegates to the plugin SDK. A failed registration becomes an
 * InvalidOperationException, and a successful one returns a disposable that unregisters that
 * number.
 */
using System;
using TwitchBotApp.PluginSdk;

namespace TwitchBotApp.Services
{
    public sealed class PluginHotkeyService : IHotkeyService
    {
        private readonly Func<int, Action, (bool Success, string Message)> _register;
        private readonly Action<int> _unregister;

        public PluginHotkeyService(
            Func<int, Action, (bool Success, string Message)> register,
            Action<int> unregister)
        {
            _register = register;
            _unregister = unregister;
        }

        public IPluginRegistration RegisterNumpadHotkey(int number, Action callback)
        {
            // The register delegate reports failure as a tuple. A null message falls back to a
            // generic text.
            var result = _register(number, callback);
            if (!result.Success)
            {
                throw new InvalidOperationException(result.Message ?? "Unable to register hotkey.");
            }

            // The registration captures only the number, and disposing it calls the unregister
            // delegate with that number.
            return new HotkeyRegistration(() => _unregister(number));
        }

        private sealed class HotkeyRegistration : IPluginRegistration
        {
            private readonly Action _disposeAction;
            /// <summary>
            /// Only the first Dispose runs the unregister action, and later calls return at once.
            /// </summary>
            private bool _disposed;

            public HotkeyRegistration(Action disposeAction)
            {
                _disposeAction = disposeAction;
            }

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }

                // The flag is set before the action runs, so a later Dispose does nothing even if
                // the unregister action threw.
                _disposed = true;
                _disposeAction();
            }
        }
    }
}
