using System;
using System.Collections.Generic;
using BattleTestUtility.Service;
using Xunit;
using static BattleTestUtility.Common.Constants;

// ServiceManager.Inst is one per process, so the tests do not run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BattleTestUtility.Tests
{
  public class ServiceTests
  {
    class ProbeService : BaseService
    {
      public static int Instances;
      public int Ready, Destroyed;
      public ProbeService() { Instances++; }
      internal override void OnServiceReady() { Ready++; }
      internal override void PreDestroy() { Destroyed++; }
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
      events.Emit(Events.LubanData_DIR_CHANGED, "GameData");
      Assert.Single(states);
    }

    [Fact]
    public void ServiceManagerKeepsTheFirstInstanceAndRunsEachLifecycleStep()
    {
      ServiceManager.Inst.RegisterService<ProbeService>();
      var probe = ServiceManager.GetService<ProbeService>();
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
      events.Emit(Events.GameClient_STATE_CHANGED, "text");
      Assert.Empty(calls);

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
      events.Emit(Events.LubanData_STATE_CHANGED, 1);
    }
  }
}
