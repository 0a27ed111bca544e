/*
 * Exposes the app's custom commands to plugins as SDK CustomCommandDefinition records and
 * translates them to and from the CustomCommand model. Each public method runs its work inside
 * Application.Current.Dispatcher.InvokeAsync at Background priority. The work reads the list
 * through the snapshot delegate and writes by handing a whole new list to the apply delegate.
 * Upsert and delete build that list from Clone() copies of the snapshot entries. ToDefinition and
 * FromDefinition map enums member by member, send unlisted values to a default, and fill null
 * strings and missing ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TwitchBotApp.Models;
using TwitchBotApp.PluginSdk;
using CommandAccessLevel = TwitchBotApp.Models.CommandAccessLevel;
using CommandStepType = TwitchBotApp.Models.CommandStepType;
using CommandConditionType = TwitchBotApp.Models.CommandConditionType;

namespace TwitchBotApp.Services
{
    public sealed class PluginCustomCommandAdminService : ICustomCommandAdminService
    {
        /// <summary>
        /// Called only inside dispatcher callbacks, so it runs on the UI thread.
        /// </summary>
        private readonly Func<IReadOnlyList<CustomCommand>> _getSnapshotOnUiThread;
        /// <summary>
        /// Receives the whole edited list each time, not just the command that changed.
        /// </summary>
        private readonly Action<IEnumerable<CustomCommand>> _applyUpdatesOnUiThread;

        public PluginCustomCommandAdminService(
            Func<IReadOnlyList<CustomCommand>> getSnapshotOnUiThread,
            Action<IEnumerable<CustomCommand>> applyUpdatesOnUiThread)
        {
            _getSnapshotOnUiThread = getSnapshotOnUiThread;
            _applyUpdatesOnUiThread = applyUpdatesOnUiThread;
        }

        public async Task<IReadOnlyList<CustomCommandDefinition>> GetCustomCommandsAsync(CancellationToken cancellationToken = default)
        {
            // The callback runs on the UI thread. ConfigureAwait(false) lets this method resume
            // off it once the array is built. Results are ordered by trigger ignoring case, so
            // triggers "b", "A", "c" come back as A, b, c.
            return await Application.Current.Dispatcher.InvokeAsync<IReadOnlyList<CustomCommandDefinition>>(() =>
            {
                // The token also goes to InvokeAsync. This check covers a cancellation that
                // arrives while the callback waits in the dispatcher queue.
                cancellationToken.ThrowIfCancellationRequested();
                return _getSnapshotOnUiThread()
                    .Select(ToDefinition)
                    .OrderBy(c => c.Trigger, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }, System.Windows.Threading.DispatcherPriority.Background, cancellationToken).Task.ConfigureAwait(false);
        }

        public async Task<CustomCommandDefinition> UpsertCustomCommandAsync(CustomCommandDefinition command, CancellationToken cancellationToken = default)
        {
            return await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The edited list is built from Clone() results, not the snapshot's own objects,
                // and it reaches the app only through the apply call below.
                var snapshot = _getSnapshotOnUiThread().Select(c => c.Clone()).ToList();
                var normalizedId = (command.Id ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(normalizedId))
                {
                    // A blank id gets a new Guid in format N, which is 32 hex digits with no
                    // dashes. The call then inserts, unless the trigger matches an existing
                    // command.
                    normalizedId = Guid.NewGuid().ToString("N");
                }

                var normalizedTrigger = (command.Trigger ?? string.Empty).Trim();
                // The response is kept untrimmed, unlike the id and trigger.
                var normalizedResponse = command.Response ?? string.Empty;

                // The with-expression replaces only these three members on a copy of the record.
                // Everything else, Steps included, goes to FromDefinition as sent.
                var model = FromDefinition(command with
                {
                    Id = normalizedId,
                    Trigger = normalizedTrigger,
                    Response = normalizedResponse
                });

                // The id is matched first, ignoring case. The trimmed trigger is tried only when
                // no id matches. For example, an unknown id with trigger "hello" replaces an
                // existing "Hello" command, and that entry takes the new id.
                var idx = snapshot.FindIndex(c => string.Equals(c.Id, normalizedId, StringComparison.OrdinalIgnoreCase));
                if (idx < 0 && !string.IsNullOrWhiteSpace(normalizedTrigger))
                {
                    idx = snapshot.FindIndex(c => string.Equals(c.Trigger, normalizedTrigger, StringComparison.OrdinalIgnoreCase));
                }

                if (idx >= 0)
                {
                    // Replacing in place keeps the command at the same position in the list.
                    snapshot[idx] = model;
                }
                else
                {
                    snapshot.Add(model);
                }

                // The returned definition is mapped back from the stored model, so the caller sees
                // filled defaults such as a 30-minute interval or the generated steps.
                _applyUpdatesOnUiThread(snapshot);
                return ToDefinition(model);
            }, System.Windows.Threading.DispatcherPriority.Background, cancellationToken).Task.ConfigureAwait(false);
        }

        public async Task<bool> DeleteCustomCommandAsync(string commandId, CancellationToken cancellationToken = default)
        {
            return await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A null or blank id returns false without reading the snapshot.
                var id = (commandId ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(id))
                {
                    return false;
                }

                var snapshot = _getSnapshotOnUiThread().Select(c => c.Clone()).ToList();
                // Removes every entry whose id matches ignoring case, so entries whose ids differ
                // only in case are all removed together.
                var removed = snapshot.RemoveAll(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
                // When nothing matched, the method returns false and the apply delegate is not
                // called.
                if (removed <= 0)
                {
                    return false;
                }

                _applyUpdatesOnUiThread(snapshot);
                return true;
            }, System.Windows.Threading.DispatcherPriority.Background, cancellationToken).Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Maps the app model to the SDK record. Null collections become empty arrays and null
        /// strings become empty. A null id gets a fresh Guid on every call, so that command's id
        /// differs between reads.
        /// </summary>
        private static CustomCommandDefinition ToDefinition(CustomCommand command)
        {
            // NotHasRole maps across, and every other condition value becomes HasRole.
            var conditionalResponses = (command.ConditionalResponses ?? new System.Collections.ObjectModel.ObservableCollection<CommandConditionalResponse>())
                .Select(r => new CommandConditionalResponseDefinition(
                    r.Id ?? Guid.NewGuid().ToString("N"),
                    r.Condition == CommandConditionType.NotHasRole ? TwitchBotApp.PluginSdk.CommandConditionType.NotHasRole : TwitchBotApp.PluginSdk.CommandConditionType.HasRole,
                    r.RoleId,
                    r.RoleName,
                    r.Response ?? string.Empty))
                .ToArray();

            // Step types not among the five listed become Response.
            var steps = (command.Steps ?? new System.Collections.ObjectModel.ObservableCollection<CommandStep>())
                .Select(s => new CommandStepDefinition(
                    s.StepType switch
                    {
                        CommandStepType.Delay => TwitchBotApp.PluginSdk.CommandStepType.Delay,
                        CommandStepType.Sound => TwitchBotApp.PluginSdk.CommandStepType.Sound,
                        CommandStepType.ObsAction => TwitchBotApp.PluginSdk.CommandStepType.ObsAction,
                        CommandStepType.RunCommand => TwitchBotApp.PluginSdk.CommandStepType.RunCommand,
                        CommandStepType.Video => TwitchBotApp.PluginSdk.CommandStepType.Video,
                        _ => TwitchBotApp.PluginSdk.CommandStepType.Response
                    },
                    s.Response ?? string.Empty,
                    s.UseConditionalResponses,
                    (s.ConditionalResponses ?? new System.Collections.ObjectModel.ObservableCollection<CommandConditionalResponse>())
                        .Select(r => new CommandConditionalResponseDefinition(
                            r.Id ?? Guid.NewGuid().ToString("N"),
                            r.Condition == CommandConditionType.NotHasRole ? TwitchBotApp.PluginSdk.CommandConditionType.NotHasRole : TwitchBotApp.PluginSdk.CommandConditionType.HasRole,
                            r.RoleId,
                            r.RoleName,
                            r.Response ?? string.Empty))
                        .ToArray(),
                    s.DelaySeconds,
                    s.DelayMilliseconds,
                    s.SoundId,
                    s.ObsActionName,
                    s.CommandTrigger,
                    s.VideoId))
                .ToArray();

            // Arguments are positional and follow the record's constructor order. Access levels
            // not listed, Everyone included, map to Everyone.
            return new CustomCommandDefinition(
                command.Id ?? Guid.NewGuid().ToString("N"),
                command.Trigger ?? string.Empty,
                command.Response ?? string.Empty,
                command.IsEnabled,
                command.IsTimed,
                command.TimedIntervalMinutes,
                command.AccessLevel switch
                {
                    CommandAccessLevel.SubTier1 => TwitchBotApp.PluginSdk.CommandAccessLevel.SubTier1,
                    CommandAccessLevel.SubTier2 => TwitchBotApp.PluginSdk.CommandAccessLevel.SubTier2,
                    CommandAccessLevel.SubTier3 => TwitchBotApp.PluginSdk.CommandAccessLevel.SubTier3,
                    CommandAccessLevel.Vip => TwitchBotApp.PluginSdk.CommandAccessLevel.Vip,
                    CommandAccessLevel.Moderator => TwitchBotApp.PluginSdk.CommandAccessLevel.Moderator,
                    CommandAccessLevel.Broadcaster => TwitchBotApp.PluginSdk.CommandAccessLevel.Broadcaster,
                    CommandAccessLevel.CustomRole => TwitchBotApp.PluginSdk.CommandAccessLevel.CustomRole,
                    _ => TwitchBotApp.PluginSdk.CommandAccessLevel.Everyone
                },
                command.RequiredRoleId,
                command.RequiredRoleName,
                command.UseConditionalResponses,
                conditionalResponses,
                command.AddToQuickBoard,
                command.HotkeyNumber,
                command.SoundId,
                steps);
        }

        /// <summary>
        /// Maps an SDK record back to the app model with the same enum fallbacks as ToDefinition.
        /// Here a whitespace-only id also counts as missing and gets a new Guid, where ToDefinition
        /// fills only a null id.
        /// </summary>
        private static CustomCommand FromDefinition(CustomCommandDefinition command)
        {
            // A null ConditionalResponses array gives an empty list.
            var conditionalResponses = command.ConditionalResponses?.Select(r => new CommandConditionalResponse
            {
                Id = string.IsNullOrWhiteSpace(r.Id) ? Guid.NewGuid().ToString("N") : r.Id,
                Condition = r.Condition == TwitchBotApp.PluginSdk.CommandConditionType.NotHasRole ? CommandConditionType.NotHasRole : CommandConditionType.HasRole,
                RoleId = r.RoleId,
                RoleName = r.RoleName,
                Response = r.Response ?? string.Empty
            }).ToList() ?? new List<CommandConditionalResponse>();

            var steps = command.Steps?.Select(s => new CommandStep
            {
                StepType = s.StepType switch
                {
                    TwitchBotApp.PluginSdk.CommandStepType.Delay => CommandStepType.Delay,
                    TwitchBotApp.PluginSdk.CommandStepType.Sound => CommandStepType.Sound,
                    TwitchBotApp.PluginSdk.CommandStepType.ObsAction => CommandStepType.ObsAction,
                    TwitchBotApp.PluginSdk.CommandStepType.RunCommand => CommandStepType.RunCommand,
                    TwitchBotApp.PluginSdk.CommandStepType.Video => CommandStepType.Video,
                    _ => CommandStepType.Response
                },
                Response = s.Response ?? string.Empty,
                UseConditionalResponses = s.UseConditionalResponses,
                ConditionalResponses = new System.Collections.ObjectModel.ObservableCollection<CommandConditionalResponse>((s.ConditionalResponses ?? Array.Empty<CommandConditionalResponseDefinition>()).Select(r => new CommandConditionalResponse
                {
                    Id = string.IsNullOrWhiteSpace(r.Id) ? Guid.NewGuid().ToString("N") : r.Id,
                    Condition = r.Condition == TwitchBotApp.PluginSdk.CommandConditionType.NotHasRole ? CommandConditionType.NotHasRole : CommandConditionType.HasRole,
                    RoleId = r.RoleId,
                    RoleName = r.RoleName,
                    Response = r.Response ?? string.Empty
                })),
                DelaySeconds = s.DelaySeconds,
                DelayMilliseconds = s.DelayMilliseconds,
                SoundId = s.SoundId,
                ObsActionName = s.ObsActionName,
                CommandTrigger = s.CommandTrigger,
                VideoId = s.VideoId
            }).ToList() ?? new List<CommandStep>();

            // A command sent with no steps gets a default sequence: a Response step with the
            // top-level response and conditional responses, then a Sound step if SoundId is set.
            // For example, Response "hi" with SoundId "ding" stores Response "hi" followed by
            // Sound "ding".
            if (steps.Count == 0)
            {
                steps.Add(new CommandStep
                {
                    StepType = CommandStepType.Response,
                    Response = command.Response ?? string.Empty,
                    UseConditionalResponses = command.UseConditionalResponses,
                    ConditionalResponses = new System.Collections.ObjectModel.ObservableCollection<CommandConditionalResponse>(conditionalResponses)
                });

                if (!string.IsNullOrWhiteSpace(command.SoundId))
                {
                    steps.Add(new CommandStep
                    {
                        StepType = CommandStepType.Sound,
                        SoundId = command.SoundId
                    });
                }
            }

            // A TimedIntervalMinutes of 0 or below is stored as 30. Steps are stored as Clone()
            // copies of the list built above.
            return new CustomCommand
            {
                Id = string.IsNullOrWhiteSpace(command.Id) ? Guid.NewGuid().ToString("N") : command.Id,
                Trigger = command.Trigger ?? string.Empty,
                Response = command.Response ?? string.Empty,
                IsEnabled = command.IsEnabled,
                IsTimed = command.IsTimed,
                TimedIntervalMinutes = command.TimedIntervalMinutes <= 0 ? 30 : command.TimedIntervalMinutes,
                AccessLevel = command.AccessLevel switch
                {
                    TwitchBotApp.PluginSdk.CommandAccessLevel.SubTier1 => CommandAccessLevel.SubTier1,
                    TwitchBotApp.PluginSdk.CommandAccessLevel.SubTier2 => CommandAccessLevel.SubTier2,
                    TwitchBotApp.PluginSdk.CommandAccessLevel.SubTier3 => CommandAccessLevel.SubTier3,
                    TwitchBotApp.PluginSdk.CommandAccessLevel.Vip => CommandAccessLevel.Vip,
                    TwitchBotApp.PluginSdk.CommandAccessLevel.Moderator => CommandAccessLevel.Moderator,
                    TwitchBotApp.PluginSdk.CommandAccessLevel.Broadcaster => CommandAccessLevel.Broadcaster,
                    TwitchBotApp.PluginSdk.CommandAccessLevel.CustomRole => CommandAccessLevel.CustomRole,
                    _ => CommandAccessLevel.Everyone
                },
                RequiredRoleId = command.RequiredRoleId,
                RequiredRoleName = command.RequiredRoleName,
                UseConditionalResponses = command.UseConditionalResponses,
                ConditionalResponses = new System.Collections.ObjectModel.ObservableCollection<CommandConditionalResponse>(conditionalResponses),
                AddToQuickBoard = command.AddToQuickBoard,
                HotkeyNumber = command.HotkeyNumber,
                SoundId = command.SoundId,
                Steps = new System.Collections.ObjectModel.ObservableCollection<CommandStep>(steps.Select(s => s.Clone()))
            };
        }
    }
}
