/*
 * Builds the whole program once: it reads the settings, creates the inbox, outbox and status
 * directories, and pairs each of the four state machines with its handler. All of them share one
 * ConfigManager and one EventManager, and each gets a logger tagged with its own Context value.
 * Start and Stop forward to the machines in list order. Configuration failures end the process
 * from inside the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IxnoMex.ELog.Config;
using IxnoMex.ELog.EventHandling;
using IxnoMex.ELog.StateHandlers;
using IxnoMex.ELog.StateMachines;
using Serilog;

namespace IxnoMex.ELog.Program;

public class StateManager : IStateManager
{
    private readonly List<IStateMachine> _stateMachines = new();

    public StateManager()
    {
        try
        {
            // Must come first, because its constructor installs the logger that the Log calls
            // below write to.
            var configManager = new ConfigManager();
            Log.Information("Starting application..");

            EnsureDirectoryExists(configManager.InboxDirectory);
            EnsureDirectoryExists(configManager.OutboxDirectory);
            EnsureDirectoryExists(configManager.StatusDirectory);

            // The Context property fills the [{Context}] field of the log template set in
            // ConfigureLogging.
            var logInbox = Log.Logger.ForContext("Context", "INBOX");
            var logOutbox = Log.Logger.ForContext("Context", "OUTBOX");
            var logStatus = Log.Logger.ForContext("Context", "STATUS");
            var logTest = Log.Logger.ForContext("Context", "PING");

            // A single shared instance, so an event raised by one handler reaches callbacks
            // registered by another.
            var eventManager = new EventManager();

            _stateMachines.Add(new InboxStateMachine(new InboxStateHandler(configManager, logInbox, eventManager), logInbox));
            _stateMachines.Add(new OutboxStateMachine(new OutboxStateHandler(configManager, logOutbox, eventManager), logOutbox));
            _stateMachines.Add(new StatusStateMachine(new StatusStateHandler(configManager, logStatus, eventManager), logStatus));
            _stateMachines.Add(new PingStateMachine(new PingStateHandler(configManager, logTest, eventManager), logTest));
        }
        catch (GracefulAbortException)
        {
            // Help and other graceful aborts exit with code 0; a config error exits with code 1.
            Environment.Exit(0);
        }
        catch (ConfigException configError)
        {
            // Only the message is printed, plus the inner exception's message when there is one;
            // no stack trace is shown.
            Console.WriteLine("Error: " + configError.Message);
            if (configError.InnerException != null)
                Console.WriteLine(configError.InnerException.Message);
            Environment.Exit(1);
        }
    }

    private static void EnsureDirectoryExists(string directory)
    {
        ArgumentNullException.ThrowIfNull(directory);

        if (Directory.Exists(directory))
        {
            return;
        }

        Log.Information("Directory '" + directory + "' does not exist, creating..");
        // CreateDirectory also creates any missing parent directories.
        Directory.CreateDirectory(directory);
    }

    public void Start()
    {
        foreach (var stateMachine in _stateMachines)
        {
            stateMachine.Start();
        }
    }

    public void Stop()
    {
        // Set first, so RepeatUntilSuccess and the machines' loops end at their next check.
        Globals.Terminating = true;
        Log.Information("Stopping application..");
        foreach (var stateMachine in _stateMachines)
        {
            stateMachine.Stop();
        }
    }
}
