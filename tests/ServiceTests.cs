/*
 * Drives the real services against the two console stubs and checks how their states and event
 * handlers behave. StartServices points Config at a fresh temp data folder and at the stub
 * folders, registers the services in the app's order and calls Ready, with a DispatcherContext set
 * as the current context. Each test then calls the services and uses WaitFor to pump their posted
 * continuations until the expected state appears. The EventService tests build their own instance
 * instead.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BattleTestUtility.Service;
using Xunit;
using static BattleTestUtility.Common.Constants;

// ServiceManager.Inst is one per process, so the tests do not run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BattleTestUtility.Tests
{
  public class ServiceTests
  {
    /// <summary>
    /// Counts constructions and lifecycle calls so a test can tell how many instances
    /// ServiceManager made and how often it ran each step.
    /// </summary>
    class ProbeService : BaseService
    {
      /// <summary>
      /// Static, so it counts every ProbeService built in the process, not just those of one test.
      /// </summary>
      public static int Instances;
      public int Ready, Destroyed;
      public ProbeService() { Instances++; }
      internal override void OnServiceReady() { Ready++; }
      internal override void PreDestroy() { Destroyed++; }
    }

    /// <summary>
    /// Runs what the services post back on the test's own thread while it waits, as the window's
    /// dispatcher does, so that their continuations never race the calls the test makes.
    /// </summary>
    class DispatcherContext : SynchronizationContext
    {
      /// <summary>
      /// Holds callbacks posted by the services until WaitFor runs them on the test thread.
      /// </summary>
      readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
      public override void Post(SendOrPostCallback d, object? state) => queue.Add(() => d(state));

      /// <summary>
      /// Runs any queued callbacks before checking the condition, so the check sees their effects,
      /// then waits up to 50 ms for the next one. This turns a wait into a loop that never blocks
      /// longer than that between checks.
      /// </summary>
      public void WaitFor(Func<bool> condition)
      {
        var end = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
          while (queue.TryTake(out var queued)) queued();
          if (condition()) return;
          // Fails the test after 20 seconds instead of hanging when the condition never becomes
          // true.
          Assert.True(DateTime.UtcNow < end);
          if (queue.TryTake(out var next, 50)) next();
        }
      }
    }

    /// <summary>
    /// The stubs folder, found by going four levels up from the test output folder.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));

    /// <summary>
    /// Puts in Config what config.ini would hold (its profile calls need kernel32), with a data
    /// folder whose path has a space, then joins the services as App.OnAppStartup does.
    /// </summary>
    static DispatcherContext StartServices(string serverDir, string clientDir)
    {
      var ui = new DispatcherContext();
      SynchronizationContext.SetSynchronizationContext(ui);
      // A new GUID per call keeps runs apart, and the space checks that paths with spaces reach
      // the child processes intact.
      var data = Path.Combine(Path.GetTempPath(), "battle data " + Guid.NewGuid().ToString("N"));
      foreach (var (field, value) in new[] { ("_dataFolderPath", data), ("_serverFolderPath", serverDir),
        ("_clientFolderPath", clientDir) })
      {
        // Writes the private fields directly because the values would otherwise come from
        // config.ini; a renamed field makes the null-forgiving lookup throw here.
        typeof(Config).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(Config.Inst, value);
      }
      Directory.CreateDirectory(Config.Inst.LubanDataClientPath);
      Directory.CreateDirectory(Config.Inst.LubanDataServerPath);
      // TbUnit.json is the only table file, which is why the server stub reports "Loaded 1
      // tables".
      File.WriteAllText(Path.Combine(Config.Inst.LubanDataServerPath, "TbUnit.json"), "[]");
      ServiceManager.Inst.RegisterService<LubanDataService>();
      ServiceManager.Inst.RegisterService<EventService>();
      ServiceManager.Inst.RegisterService<BattleServerService>();
      ServiceManager.Inst.RegisterService<GameClientService>();
      ServiceManager.Inst.Ready();
      return ui;
    }

    [Fact]
    public void ServerStartsReloadsEachUpdateRestartsAndStops()
    {
      var ui = StartServices(Path.Combine(Stubs, "BattleServer"), Path.Combine(Stubs, "BattleClient/bin"));
      var events = ServiceManager.GetService<EventService>();
      var server = ServiceManager.GetService<BattleServerService>();
      var states = new ConcurrentQueue<BattleServerState>();
      events.On<BattleServerState>(Events.BattleServer_STATE_CHANGED, states.Enqueue);
      var log = new ConcurrentQueue<string>();
      var logging = new ManualResetEventSlim(true);
      // Each log line blocks on the gate while it is reset, which lets the test hold the server's
      // read loop in the middle of a line.
      Action<string> onLog = line => { log.Enqueue(line); logging.Wait(); };

      server.RunServer(onLog);
      ui.WaitFor(() => server.State == BattleServerState.Running);
      // This is the stub's first load, printed before the line that marks it as running.
      Assert.Contains("Loaded 1 tables from " + Config.Inst.LubanDataServerPath, log);
      events.Emit(Events.LubanData_STATE_CHANGED, LubanDataState.Updated);
      events.Emit(Events.LubanData_STATE_CHANGED, LubanDataState.Updated);
      // Counted straight after the two emits without waiting, so the Updated states must already
      // be raised by then.
      Assert.True(states.Count(s => s == BattleServerState.Updated) >= 2);

      // A second run while one is running restarts it, giving a second Starting and Running.
      server.RunServer(onLog);
      ui.WaitFor(() => states.Count(s => s == BattleServerState.Running) == 2);
      // The stop lands while the read loop is still inside a log line.
      logging.Reset();
      // The reload call makes the stub print a new line, and once the count grows the read loop is
      // blocked on that line.
      var lines = log.Count;
      events.Emit(Events.LubanData_STATE_CHANGED, LubanDataState.Updated);
      ui.WaitFor(() => log.Count > lines);
      server.StopServer();
      logging.Set();
      ui.WaitFor(() => server.State == BattleServerState.Stopped);
      // Updated states are filtered out, since their count depends on reload timing; the rest must
      // follow this exact order.
      Assert.Equal(new[] { BattleServerState.Starting, BattleServerState.Running, BattleServerState.Starting,
        BattleServerState.Running, BattleServerState.Stopped }, states.Where(s => s != BattleServerState.Updated));
    }

    [Fact]
    public void ClientReloadsOnUpdateRestartsAndStops()
    {
      var ui = StartServices(Path.Combine(Stubs, "BattleServer"), Path.Combine(Stubs, "BattleClient/bin"));
      var events = ServiceManager.GetService<EventService>();
      var client = ServiceManager.GetService<GameClientService>();
      // The client service asks for a reload by writing this file, and the stub deletes it when it
      // reloads, so its disappearance shows the reload happened.
      var reload = Path.Combine(Config.Inst.LubanDataClientPath, "reload");

      client.RunClient();
      events.Emit(Events.LubanData_STATE_CHANGED, LubanDataState.Updated);
      ui.WaitFor(() => !File.Exists(reload));
      client.RunClient();
      events.Emit(Events.LubanData_STATE_CHANGED, LubanDataState.Updated);
      ui.WaitFor(() => !File.Exists(reload));
      Assert.Equal(GameClientState.Running, client.State);
      client.StopClient();
      ui.WaitFor(() => client.State == GameClientState.Stopped);
    }

    [Fact]
    public void ServerAndClientThatCannotStartEndStopped()
    {
      // The temp folder has neither program, so both starts fail and each service must still end
      // Stopped.
      var ui = StartServices(Path.GetTempPath(), Path.GetTempPath());
      var server = ServiceManager.GetService<BattleServerService>();
      var client = ServiceManager.GetService<GameClientService>();
      server.RunServer(null);
      client.RunClient();
      ui.WaitFor(() => server.State == BattleServerState.Stopped && client.State == GameClientState.Stopped);
    }

    [Fact]
    public void ChosenDataFolderLoadsOnceAsTheAppJoinsTheServices()
    {
      ServiceManager.Inst.RegisterService<LubanDataService>();
      ServiceManager.Inst.RegisterService<EventService>();
      ServiceManager.Inst.Ready();
      var events = ServiceManager.GetService<EventService>();
      var states = new List<LubanDataState>();
      events.On<LubanDataState>(Events.LubanData_STATE_CHANGED, states.Add);

      events.Emit(Events.LubanData_DIR_CHANGED, "GameData");
      Assert.Equal(new[] { LubanDataState.Loaded }, states);
      // The same folder a second time raises no further state change.
      events.Emit(Events.LubanData_DIR_CHANGED, "GameData");
      Assert.Single(states);
    }

    [Fact]
    public void ServiceManagerKeepsTheFirstInstanceAndRunsEachLifecycleStep()
    {
      ServiceManager.Inst.RegisterService<ProbeService>();
      var probe = ServiceManager.GetService<ProbeService>();
      // The second registration leaves the first instance in place and builds nothing new, as
      // Instances shows.
      ServiceManager.Inst.RegisterService<ProbeService>();
      Assert.Same(probe, ServiceManager.GetService<ProbeService>());
      Assert.Equal(1, ProbeService.Instances);

      ServiceManager.Inst.Ready();
      Assert.Equal(1, probe.Ready);
      ServiceManager.Inst.OnDestroy();
      Assert.Equal(1, probe.Destroyed);
    }

    [Fact]
    public void HandlersOfOneMessageChainInOrderUntilRemoved()
    {
      var events = new EventService();
      var calls = new List<string>();
      EventService.Handler<int> first = n => calls.Add("first " + n);
      events.On(Events.BattleServer_STATE_CHANGED, first);
      events.On<int>(Events.BattleServer_STATE_CHANGED, n => calls.Add("second " + n));

      events.Emit(Events.BattleServer_STATE_CHANGED, 1);
      // Removing by the same delegate drops only that handler; the other stays chained.
      events.Remove(Events.BattleServer_STATE_CHANGED, first);
      events.Emit(Events.BattleServer_STATE_CHANGED, 2);
      Assert.Equal(new[] { "first 1", "second 1", "second 2" }, calls);
    }

    [Fact]
    public void OtherSignaturesReplaceOrMissTheStoredHandlers()
    {
      var events = new EventService();
      var calls = new List<string>();
      events.On<int>(Events.GameClient_STATE_CHANGED, n => calls.Add("int"));
      // A string payload finds no int handler, so nothing runs and nothing throws.
      events.Emit(Events.GameClient_STATE_CHANGED, "text");
      Assert.Empty(calls);

      // Registering another signature replaces the stored int handler, so the int emit that
      // follows reaches no one.
      events.On<string>(Events.GameClient_STATE_CHANGED, s => calls.Add("string"));
      events.Emit(Events.GameClient_STATE_CHANGED, 1);
      events.Emit(Events.GameClient_STATE_CHANGED, "text");
      Assert.Equal(new[] { "string" }, calls);
    }

    [Fact]
    public void ThrowingHandlerDoesNotEscapeEmit()
    {
      var events = new EventService();
      events.On<int>(Events.LubanData_STATE_CHANGED, n => throw new InvalidOperationException());
      // Passes when Emit returns normally, since the handler's exception is kept from reaching the
      // caller.
      events.Emit(Events.LubanData_STATE_CHANGED, 1);
    }
  }
}
