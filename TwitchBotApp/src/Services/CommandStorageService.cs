/*
 * Loads and saves custom commands as a per-profile JSON list, with the same default-or-explicit
 * path and UseProfile switching as the other profile stores. Load repairs each command as it reads
 * it. It replaces blank or repeated ids, fills null collections, and builds steps from the
 * command's response and sound fields when it has none. It then keeps only commands that have
 * steps and either a trigger or a timed flag. Any read or parse error returns an empty list after
 * calling KeepUnreadableCopy.
 */
using System.Text.Json;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services
{
    public sealed class CommandStorageService
    {
        private string _filePath;
        private readonly string _fileName;
        private readonly JsonSerializerOptions _serializerOptions = new() { WriteIndented = true };

        public CommandStorageService(string? filePath = null)
        {
            if (filePath is not null)
            {
                _filePath = filePath;
                _fileName = Path.GetFileName(filePath);
                return;
            }

            _fileName = "commands.json";
            _filePath = AppStoragePaths.GetProfileFile("default", _fileName);
        }

        public void UseProfile(string profileId)
        {
            _filePath = AppStoragePaths.GetProfileFile(profileId, _fileName);
        }

        public List<CustomCommand> Load()
        {
            if (!File.Exists(_filePath))
            {
                return new List<CustomCommand>();
            }

            try
            {
                var json = File.ReadAllText(_filePath);
                var loaded = JsonSerializer.Deserialize<List<CustomCommand>>(json) ?? new List<CustomCommand>();
                // Ids are compared case-insensitively, so with "abc" and "ABC" the second command
                // receives a new id.
                var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var command in loaded)
                {
                    // A blank or repeated id is replaced with a new 32-hex-digit GUID, making
                    // every id unique within the loaded list.
                    if (string.IsNullOrWhiteSpace(command.Id) || seenIds.Contains(command.Id))
                    {
                        command.Id = Guid.NewGuid().ToString("N");
                    }

                    seenIds.Add(command.Id);
                    // Null collections are replaced because the step check and the filter below
                    // read Steps.Count.
                    command.ConditionalResponses ??= new System.Collections.ObjectModel.ObservableCollection<CommandConditionalResponse>();
                    command.Steps ??= new System.Collections.ObjectModel.ObservableCollection<CommandStep>();

                    // A command with no steps gets steps built from its Response, conditional
                    // responses and SoundId.
                    if (command.Steps.Count == 0)
                    {
                        command.Steps = new System.Collections.ObjectModel.ObservableCollection<CommandStep>(BuildDefaultSteps(command));
                    }
                }

                // Drops commands that have no trigger unless they are timed.
                return loaded
                    .Where(c => c.Steps.Count > 0)
                    .Where(c => !string.IsNullOrWhiteSpace(c.Trigger) || c.IsTimed)
                    .ToList();
            }
            catch
            {
                AppStoragePaths.KeepUnreadableCopy(_filePath);
                return new List<CustomCommand>();
            }
        }

        public void Save(IEnumerable<CustomCommand> commands)
        {
            AppStoragePaths.EnsureParentDirectory(_filePath);

            var json = JsonSerializer.Serialize(commands, _serializerOptions);
            File.WriteAllText(_filePath, json);
        }

        /// <summary>
        /// Always yields a response step, with conditional responses copied through Clone so the
        /// step does not share those objects with the command. A sound step follows only when
        /// SoundId is not blank. For example, Response "hi" with SoundId "ding" gives two steps.
        /// </summary>
        private static IEnumerable<CommandStep> BuildDefaultSteps(CustomCommand command)
        {
            yield return new CommandStep
            {
                StepType = CommandStepType.Response,
                Response = command.Response ?? string.Empty,
                UseConditionalResponses = command.UseConditionalResponses,
                ConditionalResponses = new System.Collections.ObjectModel.ObservableCollection<CommandConditionalResponse>(
                    (command.ConditionalResponses ?? new System.Collections.ObjectModel.ObservableCollection<CommandConditionalResponse>())
                        .Select(r => r.Clone()))
            };

            if (!string.IsNullOrWhiteSpace(command.SoundId))
            {
                yield return new CommandStep
                {
                    StepType = CommandStepType.Sound,
                    SoundId = command.SoundId
                };
            }
        }
    }
}
