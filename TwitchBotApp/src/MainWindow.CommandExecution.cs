/*
 * Runs a custom chat command as an ordered list of steps (chat responses, delays, sounds, videos,
 * OBS actions and nested commands), and runs response lines that start with / or . as moderator or
 * VIP API calls when the rendered line keeps the verb its template line had. Nested Run Command
 * steps recurse with a shared set of command keys and a depth counter, so loops and over-long
 * chains stop with a System message in the chat list. Each response can be swapped per caller
 * through role-based conditional responses. Counters named by tokens in a response are incremented
 * under _counterSync before that response is rendered. The rest of the file holds link-permit
 * moderation helpers and handlers that open control-center views for commands, redeems, sounds,
 * videos and the Plus program.
 */
using System.Collections.ObjectModel;
using System.IO.Compression;
using System.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TwitchBotApp.Models;
using TwitchBotApp.Services;
using Microsoft.Win32;

namespace TwitchBotApp;

public partial class MainWindow : Window
{
    /// <summary>
    /// Top-level callers leave commandStack null and depth 0; each nested Run Command step passes
    /// the same stack and depth + 1. Steps run one after another: responses, delays, OBS actions
    /// and sub-commands are awaited, while sound and video steps are started and not awaited.
    /// Because awaits use ConfigureAwait(false), later code may run off the UI thread, which is why
    /// every change to _chatMessages here goes through Dispatcher.Invoke.
    /// </summary>
    private async Task ExecuteCommandStepsAsync(
        CustomCommand command,
        string displayName,
        string fullMessage,
        string arguments,
        string? callerLoginNormalized,
        HashSet<string>? commandStack = null,
        int depth = 0)
    {
        // The field is read once into a local, so every response in this run uses the same client
        // even if _chatClient is replaced or cleared partway through.
        var chatClient = _chatClient;
        if (chatClient == null)
        {
            Dispatcher.Invoke(() =>
            {
                _chatMessages.Add(new TwitchChatMessage
                {
                    DisplayName = "System",
                    Message = "Connect to Twitch before running commands.",
                    NameColor = SystemNameColor
                });
            });
            return;
        }

        // The depth limit is checked before the loop stack. It stops chains that never repeat a
        // command but nest too deeply, and commands whose key is blank, which the stack cannot
        // track.
        if (depth >= MaxCommandChainDepth)
        {
            NotifyCommandLoopBlocked($"Command chain aborted after {MaxCommandChainDepth} steps. Check for looping Run Command steps.");
            return;
        }

        // The set holds the keys of commands that are running in the current chain, compared
        // case-insensitively. Example: A runs B, and B runs A; the second Add of A's key returns
        // false and that nested call returns. Keys are removed in the finally block, so two
        // sibling Run Command steps that both call B are allowed.
        var localStack = commandStack ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var commandKey = GetCommandLoopKey(command);
        var addedToStack = false;

        // A command with neither Id nor Trigger gives an empty key and is never added to the set.
        // Only the depth limit guards it.
        if (!string.IsNullOrWhiteSpace(commandKey))
        {
            if (!localStack.Add(commandKey))
            {
                NotifyCommandLoopBlocked($"Blocked command loop for {(command.Trigger ?? command.Id ?? "unknown command")}.");
                return;
            }

            addedToStack = true;
        }

        // A command with no steps gets a single Response step built from its own Response and
        // conditional fields, plus a Sound step when SoundId is set, so it runs through the same
        // loop. Only the local variable is replaced; command.Steps is left as it was.
        var steps = command.Steps ?? new ObservableCollection<CommandStep>();
        if (steps.Count == 0)
        {
            steps = new ObservableCollection<CommandStep>
            {
                new()
                {
                    StepType = CommandStepType.Response,
                    Response = command.Response ?? string.Empty,
                    UseConditionalResponses = command.UseConditionalResponses,
                    ConditionalResponses = command.ConditionalResponses ?? new ObservableCollection<CommandConditionalResponse>()
                }
            };

            if (!string.IsNullOrWhiteSpace(command.SoundId))
            {
                steps.Add(new CommandStep
                {
                    StepType = CommandStepType.Sound,
                    SoundId = command.SoundId
                });
            }
        }
        // The context is built once per run. The mentioned user comes from the arguments, and
        // participant names are a snapshot taken now, so later steps see the same names. Only
        // CustomCounters is re-bound as steps run.
        var context = new CommandTemplateContext(
            displayName,
            _channelLogin,
            _botLogin,
            fullMessage,
            arguments,
            ExtractMentionedUser(arguments),
            _wordListLookup,
            _counterLookup,
            GetChatParticipantNamesSnapshot());
        // Records whether any Response step incremented a counter through its tokens. When none
        // did, the command-level counter increment after the loop runs instead.
        var incrementedCounters = false;
        try
        {
            foreach (var step in steps)
            {
                switch (step.StepType)
                {
                    case CommandStepType.Response:
                        var template = ResolveStepResponseTemplate(step, callerLoginNormalized);
                        if (!string.IsNullOrWhiteSpace(template))
                        {
                            // Counters are incremented before rendering so the sent text shows the
                            // new value. The context is re-bound to _counterLookup afterwards
                            // because the increment refreshed that lookup.
                            if (TryIncrementCountersForTemplate(template))
                            {
                                incrementedCounters = true;
                                context = context with { CustomCounters = _counterLookup };
                            }

                            await SendChatResponseAsync(template, context, chatClient).ConfigureAwait(false);
                        }
                        break;

                    case CommandStepType.Delay:
                        // DelayMilliseconds takes priority. DelaySeconds is used only when the
                        // millisecond value is zero or negative, and if both are non-positive
                        // there is no wait. Example: 0 ms and 2 s waits two seconds; 500 ms and 2
                        // s waits half a second.
                        if (step.DelayMilliseconds > 0)
                        {
                            await Task.Delay(TimeSpan.FromMilliseconds(step.DelayMilliseconds)).ConfigureAwait(false);
                        }
                        else if (step.DelaySeconds > 0)
                        {
                            await Task.Delay(TimeSpan.FromSeconds(step.DelaySeconds)).ConfigureAwait(false);
                        }
                        break;

                    case CommandStepType.Sound:
                        // The task is discarded, so the next step starts without waiting for the
                        // sound, and any fault in that task is not observed here.
                        _ = TryPlaySoundAssetAsync(step.SoundId ?? "");
                        break;

                    case CommandStepType.Video:
                        // As with sound, the video is started and not awaited. showErrors is
                        // false, so a missing video does not stop the chain.
                        _ = TryPlayVideoByIdAsync(step.VideoId ?? "", showErrors: false);
                        break;

                    case CommandStepType.ObsAction:
                        if (!string.IsNullOrWhiteSpace(step.ObsActionName))
                        {
                            // The first OBS action whose name matches case-insensitively is run.
                            // An unknown name skips the step with no message.
                            var obsAction = _obsActions.FirstOrDefault(a =>
                                string.Equals(a.Name, step.ObsActionName, StringComparison.OrdinalIgnoreCase));
                            if (obsAction != null)
                            {
                                await ExecuteObsActionAsync(obsAction).ConfigureAwait(false);
                            }
                        }
                        break;

                    case CommandStepType.RunCommand:
                        if (!string.IsNullOrWhiteSpace(step.CommandTrigger))
                        {
                            // The sub-command gets its own trigger as the full message and empty
                            // arguments, so the original message's arguments and mention are not
                            // passed down. The display name and caller login are passed, so
                            // conditional responses still match the original caller.
                            var subCommand = _commands.FirstOrDefault(c =>
                                string.Equals(c.Trigger, step.CommandTrigger, StringComparison.OrdinalIgnoreCase));
                            if (subCommand != null)
                            {
                                await ExecuteCommandStepsAsync(
                                    subCommand,
                                    displayName,
                                    subCommand.Trigger,
                                    string.Empty,
                                    callerLoginNormalized,
                                    localStack,
                                    depth + 1).ConfigureAwait(false);
                            }
                        }
                        break;
                }
            }

            // Fallback counter for the command itself, applied only when no response template
            // changed a counter during this run.
            if (!incrementedCounters)
            {
                TryIncrementCounterForCommand(command);
            }
        }
        finally
        {
            // Runs even when a step throws, so a failed sub-command does not leave its key behind
            // to block a later sibling step in the same chain.
            if (addedToStack)
            {
                localStack.Remove(commandKey);
            }
        }
    }

    /// <summary>
    /// Prefers the trimmed Id and falls back to the trimmed Trigger. Example: Id "  " with Trigger
    /// " !hi " gives "!hi"; if both are blank it returns an empty string.
    /// </summary>
    private static string GetCommandLoopKey(CustomCommand command)
    {
        var id = (command.Id ?? string.Empty).Trim();
        if (id.Length > 0)
        {
            return id;
        }

        return (command.Trigger ?? string.Empty).Trim();
    }

    /// <summary>
    /// Dispatcher.Invoke blocks the calling thread until the UI thread has added the message.
    /// </summary>
    private void NotifyCommandLoopBlocked(string message)
    {
        Dispatcher.Invoke(() =>
        {
            _chatMessages.Add(new TwitchChatMessage
            {
                DisplayName = "System",
                Message = message,
                NameColor = SystemNameColor
            });
        });
    }

    /// <summary>
    /// The template is split into lines and each line is rendered on its own. The output is then
    /// split again, because one rendered line can expand into several. Each non-blank line is
    /// either run as a built-in command or sent as chat and echoed. A failed send is reported for
    /// that line only, and the later lines are still sent.
    /// </summary>
    private async Task SendChatResponseAsync(
        string template,
        CommandTemplateContext context,
        TwitchIrcClient chatClient)
    {
        var templateLines = template.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\r", "\n", StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        foreach (var templateLine in templateLines)
        {
            // The verb is taken from the unrendered template line. A built-in runs only if the
            // rendered line still starts with that same verb. Example: "/mod {x}" rendering to
            // "/mod bob" matches "mod" and runs the built-in. A template line of only a token that
            // renders to "/mod bob" has an empty template verb, so it is sent as ordinary chat.
            var templateVerb = GetBuiltinCommandVerb(templateLine);
            var rendered = _templateRenderer.Render(templateLine, context);
            if (string.IsNullOrWhiteSpace(rendered))
            {
                continue;
            }

            var lines = rendered.Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace("\r", "\n", StringComparison.Ordinal)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    continue;
                }

                // If the verbs match but TryExecuteBuiltinChatCommandAsync returns false (any verb
                // other than mod, unmod, vip or unvip), the line falls through and is sent to chat
                // as written. Example: "/me waves".
                if (templateVerb.Length > 0 &&
                    string.Equals(templateVerb, GetBuiltinCommandVerb(trimmed), StringComparison.OrdinalIgnoreCase) &&
                    await TryExecuteBuiltinChatCommandAsync(trimmed).ConfigureAwait(false))
                {
                    continue;
                }

                try
                {
                    await chatClient.SendMessageAsync(trimmed).ConfigureAwait(false);
                    // The echo is added only after the send succeeds. When the send throws, the
                    // System error message is added instead.
                    EchoCommandReply(trimmed);
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() =>
                    {
                        _chatMessages.Add(new TwitchChatMessage
                        {
                            DisplayName = "System",
                            Message = $"Failed to send command response: {ex.Message}",
                            NameColor = SystemNameColor
                        });
                    });
                }
            }
        }
    }

    /// <summary>
    /// Returns the first word after any leading '/' and '.' characters, or an empty string for
    /// lines that start with neither. Examples: "/mod bob" gives "mod", "..vip x" gives "vip", and
    /// "hello" gives "".
    /// </summary>
    private static string GetBuiltinCommandVerb(string line)
    {
        var trimmed = (line ?? string.Empty).Trim();
        if (!trimmed.StartsWith("/", StringComparison.Ordinal) &&
            !trimmed.StartsWith(".", StringComparison.Ordinal))
        {
            return string.Empty;
        }

        var parts = trimmed.TrimStart('/', '.').Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > 0 ? parts[0] : string.Empty;
    }

    /// <summary>
    /// Returns true when the verb is mod, unmod, vip or unvip, even when no login follows. In that
    /// case nothing runs and the caller does not send the line to chat either. Any other verb
    /// returns false so the caller sends the line.
    /// </summary>
    private async Task<bool> TryExecuteBuiltinChatCommandAsync(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        var trimmed = message.Trim();
        if (!trimmed.StartsWith("/", StringComparison.Ordinal) &&
            !trimmed.StartsWith(".", StringComparison.Ordinal))
        {
            return false;
        }

        trimmed = trimmed.TrimStart('/', '.');
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return false;
        }

        var parts = trimmed.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var verb = parts.Length > 0 ? parts[0] : string.Empty;
        var arg = parts.Length > 1 ? parts[1] : string.Empty;

        if (string.Equals(verb, "mod", StringComparison.OrdinalIgnoreCase))
        {
            // arg is everything after the first space, so "/mod @bob" passes "@bob" through
            // NormalizeParticipantName and then drops a leading '@'.
            var login = NormalizeParticipantName(arg).TrimStart('@');
            if (string.IsNullOrWhiteSpace(login))
            {
                return true;
            }

            await TryRunModeratorActionAsync(
                () => _moderationService.AddModeratorAsync(login),
                "mod",
                login).ConfigureAwait(false);
            return true;
        }

        if (string.Equals(verb, "unmod", StringComparison.OrdinalIgnoreCase))
        {
            var login = NormalizeParticipantName(arg).TrimStart('@');
            if (string.IsNullOrWhiteSpace(login))
            {
                return true;
            }

            await TryRunModeratorActionAsync(
                () => _moderationService.RemoveModeratorAsync(login),
                "unmod",
                login).ConfigureAwait(false);
            return true;
        }

        if (string.Equals(verb, "vip", StringComparison.OrdinalIgnoreCase))
        {
            var login = NormalizeParticipantName(arg).TrimStart('@');
            if (string.IsNullOrWhiteSpace(login))
            {
                return true;
            }

            await TryRunVipActionAsync(
                () => _moderationService.AddVipAsync(login),
                "vip",
                login).ConfigureAwait(false);
            return true;
        }

        if (string.Equals(verb, "unvip", StringComparison.OrdinalIgnoreCase))
        {
            var login = NormalizeParticipantName(arg).TrimStart('@');
            if (string.IsNullOrWhiteSpace(login))
            {
                return true;
            }

            await TryRunVipActionAsync(
                () => _moderationService.RemoveVipAsync(login),
                "unvip",
                login).ConfigureAwait(false);
            return true;
        }

        return false;
    }

    /// <summary>
    /// A service that is not ready is turned into an exception, so it is reported through the same
    /// "Failed to run" message as an API error. After a successful action, a separate moderator
    /// status query adds a suffix. If that query fails, only the suffix shows the error, and the
    /// action is still reported as run.
    /// </summary>
    private async Task TryRunModeratorActionAsync(Func<Task> action, string label, string targetLogin)
    {
        var displayedLogin = string.IsNullOrWhiteSpace(targetLogin) ? "(unknown)" : targetLogin;

        try
        {
            if (!_moderationService.IsReady)
            {
                throw new InvalidOperationException("Moderator actions are not ready. Reconnect to Twitch as the broadcaster.");
            }

            await action().ConfigureAwait(false);
            var isMod = string.Empty;
            try
            {
                var moderatorState = await _moderationService.IsModeratorAsync(displayedLogin).ConfigureAwait(false);
                isMod = moderatorState ? " (currently mod)" : " (currently NOT mod)";
            }
            catch (Exception ex)
            {
                isMod = $" (status check failed: {ex.Message})";
            }

            await AddSystemChatMessageAsync($"Ran /{label} for {displayedLogin}.{isMod}").ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await AddSystemChatMessageAsync($"Failed to run /{label} for {displayedLogin}: {ex.Message}").ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Same flow as the moderator version: a not-ready service becomes the failure message, and a
    /// VIP status query failure changes only the suffix, not the success report.
    /// </summary>
    private async Task TryRunVipActionAsync(Func<Task> action, string label, string targetLogin)
    {
        var displayedLogin = string.IsNullOrWhiteSpace(targetLogin) ? "(unknown)" : targetLogin;

        try
        {
            if (!_moderationService.IsReady)
            {
                throw new InvalidOperationException("VIP actions are not ready. Reconnect to Twitch as the broadcaster.");
            }

            await action().ConfigureAwait(false);
            var isVip = string.Empty;
            try
            {
                var vipState = await _moderationService.IsVipAsync(displayedLogin).ConfigureAwait(false);
                isVip = vipState ? " (currently VIP)" : " (currently NOT VIP)";
            }
            catch (Exception ex)
            {
                isVip = $" (status check failed: {ex.Message})";
            }

            await AddSystemChatMessageAsync($"Ran /{label} for {displayedLogin}.{isVip}").ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await AddSystemChatMessageAsync($"Failed to run /{label} for {displayedLogin}: {ex.Message}").ConfigureAwait(false);
        }
    }

    /// <summary>
    /// If conditional responses are disabled or empty, or the caller is unknown, the plain Response
    /// is returned. Otherwise entries are checked in list order and the first match wins. Entries
    /// with a blank role id or blank response are skipped, and condition types other than HasRole
    /// and NotHasRole never match. Example: [HasRole vip → "hi vip", NotHasRole mods → "hi"]; a
    /// caller in neither role skips the first entry and gets "hi".
    /// </summary>
    private string ResolveCommandResponseTemplate(CustomCommand command, string? callerLoginNormalized)
    {
        if (command == null)
        {
            return string.Empty;
        }

        if (!command.UseConditionalResponses ||
            command.ConditionalResponses == null ||
            command.ConditionalResponses.Count == 0)
        {
            return command.Response ?? string.Empty;
        }

        var normalizedCaller = NormalizeParticipantName(callerLoginNormalized ?? string.Empty);
        if (string.IsNullOrWhiteSpace(normalizedCaller))
        {
            return command.Response ?? string.Empty;
        }

        foreach (var conditional in command.ConditionalResponses)
        {
            if (conditional == null ||
                string.IsNullOrWhiteSpace(conditional.RoleId) ||
                string.IsNullOrWhiteSpace(conditional.Response))
            {
                continue;
            }

            // A role id missing from _roleMemberLookup counts as not having the role, so a
            // NotHasRole entry for an unknown role matches every caller.
            var hasRole = _roleMemberLookup.TryGetValue(conditional.RoleId, out var members)
                          && members.Contains(normalizedCaller);
            var matches = conditional.Condition switch
            {
                CommandConditionType.HasRole => hasRole,
                CommandConditionType.NotHasRole => !hasRole,
                _ => false
            };

            if (matches)
            {
                return conditional.Response;
            }
        }

        return command.Response ?? string.Empty;
    }

    /// <summary>
    /// Same rules as ResolveCommandResponseTemplate, applied to one step's fields. This is the
    /// resolver that Response steps use.
    /// </summary>
    private string ResolveStepResponseTemplate(CommandStep step, string? callerLoginNormalized)
    {
        if (step == null)
        {
            return string.Empty;
        }

        if (!step.UseConditionalResponses ||
            step.ConditionalResponses == null ||
            step.ConditionalResponses.Count == 0)
        {
            return step.Response ?? string.Empty;
        }

        var normalizedCaller = NormalizeParticipantName(callerLoginNormalized ?? string.Empty);
        if (string.IsNullOrWhiteSpace(normalizedCaller))
        {
            return step.Response ?? string.Empty;
        }

        foreach (var conditional in step.ConditionalResponses)
        {
            if (conditional == null ||
                string.IsNullOrWhiteSpace(conditional.RoleId) ||
                string.IsNullOrWhiteSpace(conditional.Response))
            {
                continue;
            }

            var hasRole = _roleMemberLookup.TryGetValue(conditional.RoleId, out var members)
                          && members.Contains(normalizedCaller);
            var matches = conditional.Condition switch
            {
                CommandConditionType.HasRole => hasRole,
                CommandConditionType.NotHasRole => !hasRole,
                _ => false
            };

            if (matches)
            {
                return conditional.Response;
            }
        }

        return step.Response ?? string.Empty;
    }

    /// <summary>
    /// Collects the distinct normalized tokens captured by group 1 of TemplateTokenRegex. Each
    /// counter matched by one of those tokens is incremented once per call, so a template that
    /// names the same counter twice adds one, not two. Counters are saved and the lookup refreshed
    /// inside the lock, and only when something changed. Returns true only if at least one counter
    /// changed.
    /// </summary>
    private bool TryIncrementCountersForTemplate(string template)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            return false;
        }

        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in TemplateTokenRegex.Matches(template))
        {
            if (match.Groups.Count < 2)
            {
                continue;
            }

            var normalized = NormalizeAutomationToken(match.Groups[1].Value);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                tokens.Add(normalized);
            }
        }

        if (tokens.Count == 0)
        {
            return false;
        }

        var changed = false;
        Dictionary<string, int>? updatedValues = null;
        lock (_counterSync)
        {
            foreach (var token in tokens)
            {
                // A linear search per token. When several counters normalize to the same token,
                // only the first one in _counters is incremented.
                var counter = _counters.FirstOrDefault(c => string.Equals(NormalizeAutomationToken(c.Token), token, StringComparison.OrdinalIgnoreCase));
                if (counter == null)
                {
                    continue;
                }

                counter.Value++;
                // Keyed by counter Id and holding the value after the increment, for the open
                // Counters view.
                updatedValues ??= new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                updatedValues[counter.Id] = counter.Value;
                changed = true;
            }

            if (changed)
            {
                SaveCounters(false);
                RefreshCounterLookup();
            }
        }

        // This call is outside the lock, so the wait on the UI thread happens without holding
        // _counterSync.
        UpdateCountersWindowValues(updatedValues);
        return changed;
    }

    /// <summary>
    /// Pushes new values only when the control-center host is currently showing a CountersWindow.
    /// Otherwise nothing changes on screen.
    /// </summary>
    private void UpdateCountersWindowValues(IReadOnlyDictionary<string, int>? updatedValues)
    {
        if (updatedValues == null || updatedValues.Count == 0)
        {
            return;
        }

        try
        {
            Dispatcher.Invoke(() =>
            {
                if (ControlCenterContentHost?.Content is CountersWindow countersWindow)
                {
                    countersWindow.UpdateCounterValues(updatedValues);
                }
            });
        }
        catch
        {
            // The counter window can be closed/disposed at any time while the chat thread is running.
        }
    }

    /// <summary>
    /// Shows MessageBox dialogs and adds to _chatMessages without Dispatcher.Invoke. The await has
    /// no ConfigureAwait(false), so the success message is added on the context that called this
    /// method.
    /// </summary>
    private async Task ExecuteModeratorActionAsync(Func<Task> action, string successMessage)
    {
        if (!_moderationService.IsReady)
        {
            MessageBox.Show(
                "Moderator actions are unavailable. Connect to Twitch first.",
                "Moderator Actions",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        try
        {
            await action();
            _chatMessages.Add(new TwitchChatMessage
            {
                DisplayName = "System",
                Message = successMessage,
                NameColor = SystemNameColor
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Unable to execute moderator action.\n\n{ex.Message}",
                "Moderator Actions",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// An async void click handler that runs the entry stored in the button's Tag. Exceptions from
    /// ExecuteQuickBoardEntryAsync are not caught here.
    /// </summary>
    private async void QuickBoardButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not QuickBoardEntry entry)
        {
            return;
        }

        await ExecuteQuickBoardEntryAsync(entry);
    }

    private bool TryHandlePermitCommand(TwitchChatMessage message)
    {
        var trimmed = message.Message?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed) ||
            !trimmed.StartsWith("!permit", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!HasModeratorPrivileges(message))
        {
            return false;
        }

        var parts = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            return true;
        }

        var normalizedTarget = GrantLinkPermit(parts[1], TimeSpan.FromMinutes(5));
        if (string.IsNullOrWhiteSpace(normalizedTarget))
        {
            return true;
        }

        Dispatcher.Invoke(() =>
        {
            _chatMessages.Add(new TwitchChatMessage
            {
                DisplayName = "System",
                Message = $"{normalizedTarget} may post links for the next 5 minutes.",
                NameColor = SystemNameColor
            });
        });
        return true;
    }

    private bool ContainsLink(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        return LinkRegex.IsMatch(message);
    }

    /// <summary>
    /// Does nothing when not connected. Send failures are swallowed, so a failed warning never
    /// interrupts message handling.
    /// </summary>
    private async Task SendLinkWarningAsync(string displayName)
    {
        var chatClient = _chatClient;
        if (chatClient == null)
        {
            return;
        }

        var warning = $"@{displayName}, please ask permission before posting links.";
        try
        {
            await chatClient.SendMessageAsync(warning);
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Skipped when there is no message id or the moderation service is not ready. Delete failures
    /// are swallowed.
    /// </summary>
    private async Task TryDeleteMessageAsync(string? messageId)
    {
        if (string.IsNullOrWhiteSpace(messageId) || !_moderationService.IsReady)
        {
            return;
        }

        try
        {
            await _moderationService.DeleteMessageAsync(messageId);
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Expired permits are removed lazily, here on lookup. Example: a five-minute permit checked
    /// four minutes later returns true; checked six minutes later, the entry is removed and false
    /// is returned.
    /// </summary>
    private bool HasActivePermit(string normalizedUser)
    {
        if (_linkPermits.TryGetValue(normalizedUser, out var expiry))
        {
            if (expiry > DateTimeOffset.UtcNow)
            {
                return true;
            }

            _linkPermits.Remove(normalizedUser);
        }

        return false;
    }

    /// <summary>
    /// A blank login is never the broadcaster. Otherwise the login is compared with _channelLogin,
    /// ignoring case.
    /// </summary>
    private bool IsBroadcaster(string? login)
    {
        if (string.IsNullOrWhiteSpace(login))
        {
            return false;
        }

        return string.Equals(login, _channelLogin, StringComparison.OrdinalIgnoreCase);
    }

    private bool HasModeratorPrivileges(TwitchChatMessage message)
    {
        if (message == null)
        {
            return false;
        }

        return IsBroadcaster(message.Login) || message.IsModerator;
    }

    /// <summary>
    /// Overwrites any existing expiry, so granting a permit again restarts the window from now.
    /// Returns the normalized name for the confirmation text, or null when the input is blank
    /// before or after normalizing.
    /// </summary>
    private string? GrantLinkPermit(string usernameOrLogin, TimeSpan duration)
    {
        if (string.IsNullOrWhiteSpace(usernameOrLogin))
        {
            return null;
        }

        var normalized = NormalizeParticipantName(usernameOrLogin);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        _linkPermits[normalized] = DateTimeOffset.UtcNow.Add(duration);
        return normalized;
    }

    /// <summary>
    /// Opens the editor for the entry's command or OBS action with that item preselected. Other
    /// entry types, or an entry whose target is null, do nothing.
    /// </summary>
    private void QuickBoardEditMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem || menuItem.DataContext is not QuickBoardEntry entry)
        {
            return;
        }

        switch (entry.EntryType)
        {
            case QuickBoardEntryType.Command:
                if (entry.Command != null)
                {
                    ShowCommandsView(entry.Command.Trigger);
                }
                break;

            case QuickBoardEntryType.ObsAction:
                if (entry.ObsAction != null)
                {
                    ShowObsActionsView(entry.ObsAction.Name);
                }
                break;
        }
    }

    /// <summary>
    /// The hotkey query is deferred and is evaluated whenever CommandsWindow enumerates it.
    /// SelectCommand runs after the view is shown, with the same trigger that was passed to the
    /// constructor.
    /// </summary>
    private void ShowCommandsView(string? selectTrigger = null)
    {
        var hotkeys = _obsActions
            .Where(a => a.HotkeyNumber.HasValue)
            .Select(a => a.HotkeyNumber!.Value);

        var view = new CommandsWindow(_commands, hotkeys, _sounds, _videos, _roles, _obsActions, selectTrigger,
            updated => ApplyCommandUpdates(updated));
        view.Saved += CommandsView_Saved;
        view.CloseRequested += (_, _) => ShowHomeView();
        ShowControlCenterView(view);
        view.SelectCommand(selectTrigger);
    }

    /// <summary>
    /// Needs both an auth result and a channel id, then the channel point scopes. Each missing
    /// piece shows its own message and returns before the view is built.
    /// </summary>
    private void ShowChannelRedeemsView()
    {
        if (_authResult == null || string.IsNullOrWhiteSpace(_channelId))
        {
            MessageBox.Show(
                "Connect to Twitch before managing channel redeems.",
                "Channel Redeems",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (!HasRedeemScopes())
        {
            MessageBox.Show(
                "Your current Twitch session is missing the channel point scopes. Disconnect and reconnect so the app can request them.",
                "Channel Redeems",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var view = new ChannelRewardsWindow(
            _rewardService,
            _authResult.AccessToken,
            _settings.ClientId,
            _channelId,
            _rewardActions,
            _commands,
            _obsActions,
            _sounds,
            _videos,
            ApplyRedeemActions);
        view.Saved += ChannelRewardsView_Saved;
        view.CloseRequested += (_, _) => ShowHomeView();
        ShowControlCenterView(view);
    }

    /// <summary>
    /// Any exception while building the Sounds view is shown in a dialog, and the current view
    /// stays in place.
    /// </summary>
    private void ShowSoundsView()
    {
        try
        {
            var view = new SoundsWindow(_sounds, _soundStorageService);
            view.Saved += SoundsView_Saved;
            view.CloseRequested += (_, _) => ShowHomeView();
            ShowControlCenterView(view);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Unable to open Sounds manager.\n\n{ex.Message}",
                "Sounds",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void ShowVideosView()
    {
        try
        {
            // Scene names from browser sources, with blanks dropped and duplicates removed
            // ignoring case.
            var obsScenes = _browserSources
                .Select(s => s.SceneName)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var view = new Windows.VideosWindow(
                _videos,
                _videoStorageService,
                _videoSettings,
                async () => await _obsConnectionService.GetSceneNamesAsync(_obsSettings),
                async () =>
                {
                    // Returns a null tuple when OBS gives no video settings. Otherwise it returns
                    // the base width and height.
                    var videoSettings = await _obsConnectionService.GetVideoSettingsAsync(_obsSettings);
                    return videoSettings == null ? null : (videoSettings.BaseWidth, videoSettings.BaseHeight);
                },
                obsScenes,
                ShowVideoPlacementTestAsync,
                CaptureVideoPlacementAsync,
                PlayVideoPreviewAsync);
            view.Saved += VideosView_Saved;
            view.SettingsSaved += VideosView_SettingsSaved;
            view.VideosUpdated += VideosView_VideosUpdated;
            view.CloseRequested += (_, _) => ShowHomeView();
            ShowControlCenterView(view);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Unable to open Videos manager.\n\n{ex.Message}",
                "Videos",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void ShowPlusProgramView()
    {
        try
        {
            // The view gets a Clone of the current Plus Program settings, or new defaults when
            // none exist. Results come back through PlusProgramView_Saved.
            var currentSettings = _twitchFeaturesSettings.PlusProgram?.Clone() ?? new PlusProgramSettings();
            var view = new Windows.PlusProgramWindow(
                currentSettings,
                GetPlusProgramConnectionInfo,
                () => ConnectToTwitchAsync(),
                () => RefreshPlusProgramAsync(true, true),
                GetPlusProgramCoverageInfo,
                ConfigurePlusProgramAutoDailyRunAsync);
            view.Saved += PlusProgramView_Saved;
            view.CloseRequested += (_, _) => ShowHomeView();
            ShowControlCenterView(view);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Unable to open Twitch Plus Program.\n\n{ex.Message}",
                "Twitch Plus Program",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
