using System.IO.Compression;
using TwitchBotApp.Models;
using TwitchBotApp.Services;

namespace TwitchBotApp.Tests;

[Collection(DataFolderCollection.Name)]
public class StorageTests
{
    [Fact]
    public void Commands_round_trip_per_profile_and_are_repaired_on_load()
    {
        using var data = new DataFolder();
        var storage = new CommandStorageService();
        storage.UseProfile("p1");
        // Two ids differ only in case, and one command has a blank trigger.
        storage.Save([
            new CustomCommand { Id = "same", Trigger = "!hi", Response = "Hello {user}", SoundId = "s1", Steps = [] },
            new CustomCommand { Id = "SAME", Trigger = "!bye", Steps = [new CommandStep { Response = "Bye" }] },
            new CustomCommand { Trigger = " ", Steps = [new CommandStep()] }
        ]);

        var other = new CommandStorageService();
        other.UseProfile("p2");
        // Each profile has its own file, so p2 sees none of p1's commands.
        Assert.Empty(other.Load());

        var loaded = storage.Load();
        // The command with a blank trigger is dropped on load.
        Assert.Equal(["!hi", "!bye"], loaded.Select(c => c.Trigger));
        // Ids that clash without regard to case are made distinct on load.
        Assert.NotEqual(loaded[0].Id, loaded[1].Id, StringComparer.OrdinalIgnoreCase);
        // An empty step list is rebuilt from the legacy Response and SoundId.
        Assert.Equal([CommandStepType.Response, CommandStepType.Sound], loaded[0].Steps.Select(s => s.StepType));
        Assert.Equal("Hello {user}", loaded[0].Steps[0].Response);
        var path = Path.Combine(data.Root, "config", "DalbeRio", "profiles", "p1", "commands.json");
        Assert.True(File.Exists(path));

        // An unreadable file is kept as a copy, so the next save does not lose it.
        File.WriteAllText(path, "[{ cut short");
        // An unparseable file loads as an empty list.
        Assert.Empty(storage.Load());
        storage.Save([]);
        // Exactly one copy named commands.json.<suffix>.bak holds the unreadable text.
        Assert.Equal("[{ cut short", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, "commands.json.*.bak"))));
    }

    [Fact]
    public void Sounds_and_videos_copy_files_into_the_profile_library()
    {
        using var data = new DataFolder();
        var source = Path.Combine(data.Root, "clip.wav");
        File.WriteAllText(source, "x");

        var sounds = new SoundStorageService();
        sounds.UseProfile("p1");
        var soundFile = sounds.CopyIntoLibrary(source);
        // An asset with an empty name is dropped on load.
        sounds.Save([new SoundAsset { Name = "Clip", FileName = soundFile }, new SoundAsset { Name = "", FileName = "x" }]);
        var sound = Assert.Single(sounds.Load());
        Assert.True(File.Exists(sounds.GetSoundPath(sound)));
        // A missing source file throws instead of adding an empty library entry.
        Assert.Throws<FileNotFoundException>(() => sounds.CopyIntoLibrary(Path.Combine(data.Root, "missing.wav")));

        var videos = new VideoStorageService();
        videos.UseProfile("p1");
        var videoFile = videos.CopyIntoLibrary(source);
        var placement = new ObsSceneItemTransform { PositionX = 10, ScaleX = 0.5 };
        videos.Save([new VideoAsset { Name = "Clip", FileName = videoFile, SavedPlacement = placement }]);
        var video = Assert.Single(videos.Load());
        Assert.Equal(0.5, video.SavedPlacement!.ScaleX);
        var path = videos.GetVideoPath(video);
        // Videos live in a videos folder under the profile, named by the returned file name.
        Assert.Equal(Path.Combine(data.Root, "config", "DalbeRio", "profiles", "p1", "videos", videoFile), path);
        videos.DeleteFromLibrary(videoFile);
        Assert.False(File.Exists(path));

        var settings = new VideoSettingsStorage();
        settings.UseProfile("p1");
        settings.Save(new VideoSettings { SceneName = "Clips" });
        Assert.Equal("Clips", settings.Load().SceneName);
    }

    [Fact]
    public void Lists_counters_and_roles_round_trip_and_fall_back_to_empty()
    {
        using var data = new DataFolder();
        var lists = new WordListStorage();
        lists.UseProfile("p1");
        lists.Save([new WordListDefinition { Token = "slap", Entries = ["trout"] }]);
        Assert.Equal("trout", Assert.Single(Assert.Single(lists.Load()).Entries));

        var counters = new CounterStorage();
        counters.UseProfile("p1");
        counters.Save([new CounterDefinition { Token = "wins", Value = 3 }]);
        Assert.Equal(3, Assert.Single(counters.Load()).Value);

        var roles = new RoleStorage();
        roles.UseProfile("p1");
        roles.Save([new RoleDefinition { Name = "Crew", Members = [new RoleMember { Login = "alice" }] }]);
        Assert.Equal("alice", Assert.Single(Assert.Single(roles.Load()).Members).Login);

        // An unparseable lists file loads as empty.
        File.WriteAllText(AppStoragePaths.GetProfileFile("p1", "lists.json"), "{ not json");
        Assert.Empty(lists.Load());
        File.WriteAllText(AppStoragePaths.GetProfileFile("p1", "roles.json"), "[{\"Name\":\"X\",\"Members\":null}]");
        // A null member list is replaced by an empty one on load.
        Assert.NotNull(Assert.Single(roles.Load()).Members);
    }

    [Fact]
    public void Profiles_and_features_round_trip()
    {
        using var data = new DataFolder();
        var profiles = new ProfileStorageService();
        var first = profiles.Load(); // a missing file gives and writes the defaults
        Assert.Equal("default", first.ActiveProfileId);
        Assert.True(File.Exists(AppStoragePaths.GetDataFile("profiles.json")));

        // The name is trimmed.
        var added = ProfileStorageService.CreateProfile("  Stream B ");
        Assert.Equal("Stream B", added.Name);
        first.Profiles.Add(added);
        first.ActiveProfileId = added.Id;
        profiles.Save(first);
        // A fresh instance reads the file again rather than reusing the saved object.
        var reloaded = new ProfileStorageService().Load();
        Assert.Equal(added.Id, reloaded.ActiveProfileId);
        Assert.Contains(reloaded.Profiles, p => p.Name == "Stream B");

        var features = new TwitchFeaturesStorage();
        features.UseProfile(added.Id);
        var settings = features.Load();
        settings.Alerts.Follow = new AlertEventSettings { Enabled = true, VisualMode = AlertVisualMode.Image, ImagePath = "a.png" };
        settings.PlusProgram.LastSnapshot = new PlusProgramTierSnapshot { Tier1 = 4 };
        features.Save(settings);
        var loaded = features.Load();
        Assert.Equal(AlertVisualMode.Image, loaded.Alerts.Follow.VisualMode);
        Assert.Equal(4, loaded.PlusProgram.LastSnapshot!.Tier1);
    }

    [Fact]
    public void Plus_program_snapshots_keep_one_record_a_day_and_a_corrupt_file_is_not_overwritten()
    {
        using var data = new DataFolder();
        var storage = new PlusProgramSnapshotStorage();
        storage.UseProfile("p1");
        var day = new DateOnly(2026, 3, 1);
        storage.Upsert(new PlusProgramDailySnapshot { BroadcasterId = "b1", Date = day, Snapshot = new PlusProgramTierSnapshot { Tier1 = 1 } });
        // The broadcaster id matches regardless of case. With the same date, the second record
        // replaces the first.
        storage.Upsert(new PlusProgramDailySnapshot { BroadcasterId = "B1", Date = day, Snapshot = new PlusProgramTierSnapshot { Tier1 = 2 } });
        Assert.Equal(2, Assert.Single(storage.LoadForBroadcaster("b1")).Snapshot.Tier1);

        var path = AppStoragePaths.GetProfileFile("p1", "plusprogram-snapshots.json");
        File.WriteAllText(path, "[{ cut short");
        // A corrupt file makes Upsert throw instead of writing, so its content survives.
        Assert.ThrowsAny<Exception>(() => storage.Upsert(new PlusProgramDailySnapshot { BroadcasterId = "b1", Date = day.AddDays(1) }));
        Assert.Equal("[{ cut short", File.ReadAllText(path));
    }

    [Fact]
    public void Backup_round_trips_and_a_path_escaping_entry_is_refused()
    {
        using var data = new DataFolder();
        var dataDir = Path.Combine(data.Root, "live");
        Directory.CreateDirectory(Path.Combine(dataDir, "profiles", "p1"));
        File.WriteAllText(Path.Combine(dataDir, "profiles", "p1", "commands.json"), "[1]");
        var service = new BackupRestoreService(dataDir);
        var backup = Path.Combine(data.Root, "b.scbackup");
        service.CreateBackup(backup);

        File.WriteAllText(Path.Combine(dataDir, "profiles", "p1", "commands.json"), "[2]");
        // Restore overwrites the current files with the backed-up content.
        service.RestoreBackup(backup);
        Assert.Equal("[1]", File.ReadAllText(Path.Combine(dataDir, "profiles", "p1", "commands.json")));

        var evil = Path.Combine(data.Root, "evil.scbackup");
        using (var zip = ZipFile.Open(evil, ZipArchiveMode.Create))
        {
            // This entry name resolves to a path outside the restore folder.
            using var w = new StreamWriter(zip.CreateEntry("a/../../x.txt").Open());
            w.Write("boom");
        }
        // The whole restore is refused: existing files keep their content and nothing lands
        // outside.
        Assert.Throws<InvalidDataException>(() => service.RestoreBackup(evil));
        Assert.Equal("[1]", File.ReadAllText(Path.Combine(dataDir, "profiles", "p1", "commands.json")));
        Assert.False(File.Exists(Path.Combine(data.Root, "x.txt")));
    }

    [Fact]
    public void License_is_always_valid_and_keeps_a_cached_owner()
    {
        using var data = new DataFolder();
        // NoNetwork fails any request, so these calls must complete without sending HTTP.
        var service = new LicenseService(new HttpClient(new NoNetwork()), new LicensingSettings());
        // With no cached file, validation still succeeds with the owner "Unrestricted".
        var result = service.ValidateCachedLicenseAsync().Result;
        Assert.True(result.Success);
        Assert.Equal("Unrestricted", result.Owner);
        Assert.True(service.HasValidLicense);

        // A cached license.json is read when the service is constructed.
        File.WriteAllText(AppStoragePaths.GetDataFile("license.json"), "{\"LicenseKey\":\"plain-key\",\"Owner\":\"Sam\"}");
        var cached = new LicenseService(new HttpClient(new NoNetwork()), new LicensingSettings());
        Assert.Equal("plain-key", cached.CurrentLicenseKey);
        // Activation trims the key and keeps the cached owner.
        Assert.Equal("Sam", cached.ActivateAsync(" other ").Result.Owner);
        Assert.Equal("other", cached.CurrentLicenseKey);
    }

    private sealed class NoNetwork : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("no request expected: " + request.RequestUri);
    }
}
