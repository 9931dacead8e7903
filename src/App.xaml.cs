/*
 * Registers the four services with the shared ServiceManager at startup, in the order data, event,
 * server and client, and then calls Ready. On exit it calls OnDestroy. The loaded and deactivated
 * handlers do nothing.
 */
using BattleTestUtility.Service;
using System;
using System.Windows;
using System.Windows.Navigation;

namespace BattleTestUtility;

/// <summary>
/// App.xaml 的交互逻辑
/// </summary>
public partial class App : Application
{
  private void OnAppLoaded(object sender, NavigationEventArgs e) { }
  private void OnAppStartup(object sender, StartupEventArgs e)
  {
    ServiceManager.Inst.RegisterService<LubanDataService>();
    ServiceManager.Inst.RegisterService<EventService>();
    ServiceManager.Inst.RegisterService<BattleServerService>();
    ServiceManager.Inst.RegisterService<GameClientService>();
    ServiceManager.Inst.Ready();
  }
  private void OnAppQuit(object sender, ExitEventArgs e) { ServiceManager.Inst.OnDestroy(); }
  private void OnAppDeactivated(object sender, EventArgs e) { }
}
