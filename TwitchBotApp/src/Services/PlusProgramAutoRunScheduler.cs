/*
 * Registers or removes a daily Windows Task Scheduler job that relaunches the current executable
 * with a snapshot argument. Both public methods do the COM work on a thread-pool task, connect to
 * the scheduler service and act on one named task in the root folder, so a later schedule call
 * replaces the earlier one. Scheduling errors go to the diagnostics log, while removal errors are
 * ignored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace TwitchBotApp.Services;

public sealed class PlusProgramAutoRunScheduler
{
    private const string TaskName = "DalbeRio Plus Program Daily Snapshot";
    private const string TaskFolder = "\\";

    public Task EnsureScheduledAsync(TimeSpan localTime)
        => Task.Run(() => EnsureScheduled(localTime));

    public Task DisableScheduledAsync()
        => Task.Run(DisableScheduled);

    private static void EnsureScheduled(TimeSpan localTime)
    {
        try
        {
            dynamic service = CreateService();
            service.Connect();
            dynamic folder = service.GetFolder(TaskFolder);
            // NewTask requires flags of 0, and the whole definition is built in memory before
            // anything is registered.
            dynamic definition = service.NewTask(0);

            definition.RegistrationInfo.Description = "Runs DalbeRio once daily to capture a Twitch Plus Program snapshot, then exits.";
            definition.Settings.StartWhenAvailable = true;
            definition.Settings.DisallowStartIfOnBatteries = false;
            definition.Settings.StopIfGoingOnBatteries = false;
            // ISO 8601 duration of ten minutes, after which the scheduler stops the run;
            // MultipleInstances 0 lets overlapping runs start in parallel.
            definition.Settings.ExecutionTimeLimit = "PT10M";
            definition.Settings.MultipleInstances = 0;

            // Type 2 is a daily trigger; for localTime 07:30 the boundary is today at 07:30,
            // written by "s" without an offset so it is read as local time.
            dynamic trigger = definition.Triggers.Create(2);
            DateTime nextRun = DateTime.Today.Add(localTime);
            trigger.StartBoundary = nextRun.ToString("s");
            trigger.DaysInterval = 1;

            string executable = GetExecutablePath();
            string workingDirectory = Path.GetDirectoryName(executable) ?? string.Empty;
            // Type 0 is an action that starts an executable.
            dynamic action = definition.Actions.Create(0);
            action.Path = executable;
            action.Arguments = "--plusprogram-daily-snapshot";
            action.WorkingDirectory = workingDirectory;

            // Flag 6 creates or updates the task, and logon type 3 runs it with the interactive
            // user's token, so that user must be logged on.
            folder.RegisterTaskDefinition(
                TaskName,
                definition,
                6,
                null,
                null,
                3,
                null);
        }
        catch (Exception exception)
        {
            TwitchDiagnosticsLog.Write($"PlusProgramAutoRunScheduler failed to schedule: {exception.Message}");
        }
    }

    private static void DisableScheduled()
    {
        try
        {
            dynamic service = CreateService();
            service.Connect();
            dynamic folder = service.GetFolder(TaskFolder);
            folder.DeleteTask(TaskName, 0);
        }
        catch
        {
        }
    }

    private static object CreateService()
    {
        // The service is late-bound through its ProgID, which is what lets the dynamic calls above
        // resolve at runtime.
        Type serviceType = Type.GetTypeFromProgID("Schedule.Service")
            ?? throw new InvalidOperationException("Task Scheduler is unavailable on this system.");

        return Activator.CreateInstance(serviceType) ?? throw new InvalidOperationException("Failed to create Task Scheduler service.");
    }

    private static string GetExecutablePath()
    {
        // A null or blank path throws here, and EnsureScheduled logs that instead of registering a
        // task.
        string? path = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException("Unable to resolve DalbeRio executable path.");
        }

        return path;
    }
}
