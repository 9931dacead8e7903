/*
 * Main window that lets the user pick a Luban data folder, compile its Excel data, and start or
 * stop the battle test server and client. Clicks call services fetched from ServiceManager. The
 * services' state changes come back through EventService subscriptions made in the constructor,
 * and these repaint the status text, colors and button labels. The chosen folder is saved through
 * Config and announced with a directory-changed event. Each action button first checks again that
 * the saved folder still looks like a Luban project.
 */
using static BattleTestUtility.Common.Constants;
using BattleTestUtility.Properties;
using BattleTestUtility.Service;
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BattleTestUtility;

public partial class MainWindow : Window
{
  /// <summary>
  /// This is the same shared instance as the Config.Inst used in the click handlers.
  /// </summary>
  readonly Config config = Config.Inst;
  public MainWindow()
  {
    InitializeComponent();
    InitData();
  }

  private void InitData()
  {
    var eventService = ServiceManager.GetService<EventService>();
    // The tip stays visible until a valid data folder has been applied.
    txtDataTip.Visibility = Visibility.Visible;
    eventService.On<LubanDataState>(Events.LubanData_STATE_CHANGED, OnDataStateChanged);
    eventService.On<BattleServerState>(Events.BattleServer_STATE_CHANGED, OnBattleServerStateChanged);
    eventService.On<GameClientState>(Events.GameClient_STATE_CHANGED, OnGameClientStateChanged);
    // The handlers are subscribed before the saved folder is applied, so they are already
    // registered when SetupDataDir emits the directory change. An empty or invalid saved folder is
    // ignored, and the tip keeps showing.
    if (CheckIsLubanProject(config.DataFolderPath))
    {
      SetupDataDir(config.DataFolderPath);
    }
  }

  private void SetupDataDir(string dir)
  {
    var eventService = ServiceManager.GetService<EventService>();
    // The folder is saved through the Config setter, which writes the INI file, before the event
    // tells other listeners that the folder changed.
    config.DataFolderPath = dir;
    txtDatFolder.Text = dir;
    eventService.Emit(Events.LubanData_DIR_CHANGED, dir);
    txtDataTip.Visibility = Visibility.Hidden;
  }

  private void OnBattleServerStateChanged(BattleServerState evt)
  {
    // Status text changes are queued on the text block's dispatcher with BeginInvoke and applied
    // later, while the button changes below run at once on the calling thread.
    Action<TextBlock, string, Color> updateText = UpdateTextBlock;
    switch(evt)
    {
      case BattleServerState.Stopped:
        txtServerState.Dispatcher.BeginInvoke(updateText, txtServerState, "未启动", Colors.Gray); break;
      case BattleServerState.Starting:
        txtServerState.Dispatcher.BeginInvoke(updateText, txtServerState, "正在启动", Colors.DarkCyan); break;
      case BattleServerState.Running:
        txtServerState.Dispatcher.BeginInvoke(updateText, txtServerState, "运行中", Colors.Green); break;
      case BattleServerState.Updated:
        txtServerState.Dispatcher.BeginInvoke(updateText, txtServerState, "数据已更新", Colors.DarkGreen); break;
      case BattleServerState.Error:
        txtServerState.Dispatcher.BeginInvoke(updateText, txtServerState, "运行错误", Colors.Red); break;
    }
    // Only Stopped and Starting change the button. Starting switches it to its stop form, and
    // Running, Updated and Error leave that form in place.
    if (evt == BattleServerState.Stopped)
    {
      txtBtnStartServer.Text = "启动战斗测试服务器";
      txtBtnStartServerIcon.Visibility = Visibility.Visible;
      txtBtnStopServerIcon.Visibility = Visibility.Hidden;
    }
    else if (evt == BattleServerState.Starting)
    {
      txtBtnStartServer.Text = "停止战斗测试服务器";
      txtBtnStartServerIcon.Visibility = Visibility.Hidden;
      txtBtnStopServerIcon.Visibility = Visibility.Visible;
    }
  }

  private void OnGameClientStateChanged(GameClientState evt)
  {
    Action<TextBlock, string, Color> updateText = UpdateTextBlock;
    switch (evt)
    {
      case GameClientState.Stopped:
        txtClientState.Dispatcher.BeginInvoke(updateText, txtClientState, "未启动", Colors.Gray); break;
      case GameClientState.Running:
        txtClientState.Dispatcher.BeginInvoke(updateText, txtClientState, "运行中", Colors.Green); break;
      case GameClientState.Updated:
        txtClientState.Dispatcher.BeginInvoke(updateText, txtClientState, "数据已更新", Colors.DarkGreen); break;
      case GameClientState.Error:
        txtClientState.Dispatcher.BeginInvoke(updateText, txtClientState, "运行错误", Colors.Red); break;
    }
    // For the client, Running rather than a starting state switches the button to its stop form.
    // Updated and Error leave the button unchanged.
    if (evt == GameClientState.Stopped)
    {
      txtBtnStartClient.Text = "启动战斗测试客户端";
      txtBtnStartClientIcon.Visibility = Visibility.Visible;
      txtBtnStopClientIcon.Visibility = Visibility.Hidden;
    }
    else if (evt == GameClientState.Running)
    {
      txtBtnStartClient.Text = "停止战斗测试客户端";
      txtBtnStartClientIcon.Visibility = Visibility.Hidden;
      txtBtnStopClientIcon.Visibility = Visibility.Visible;
    }
  }

  private void OnDataStateChanged(LubanDataState evt)
  {
    // The compile button is enabled for Loaded, Updated and Error, so compiling can be started
    // again after a failure. It is disabled while the state is NotReady or Compiling.
    switch (evt)
    {
      case LubanDataState.NotReady:
        txtDataState.Text = "未载入";
        btnCompileExcel.IsEnabled = false;
        txtDataState.Foreground = new SolidColorBrush(Colors.Gray);
        break;
      case LubanDataState.Loaded:
        txtDataState.Text = "已载入";
        btnCompileExcel.IsEnabled = true;
        txtDataState.Foreground = new SolidColorBrush(Colors.Green);
        break;
      case LubanDataState.Updated:
        txtDataState.Text = "已更新";
        btnCompileExcel.IsEnabled = true;
        txtDataState.Foreground = new SolidColorBrush(Colors.Green);
        break;
      case LubanDataState.Compiling:
        txtDataState.Text = "正在编译";
        btnCompileExcel.IsEnabled = false;
        txtDataState.Foreground = new SolidColorBrush(Colors.DarkCyan);
        break;
      case LubanDataState.Error:
        txtDataState.Text = "编译错误";
        btnCompileExcel.IsEnabled = true;
        txtDataState.Foreground = new SolidColorBrush(Colors.Red);
        break;
    }
  }

  private void BtnOpenDataFolder_Click(object sender, RoutedEventArgs e)
  {
    var dialog = new CommonOpenFileDialog()
    {
      IsFolderPicker = true
    };
    // Because IsFolderPicker is set, FileName holds the chosen folder.
    if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
    {
      var dir = dialog.FileName;
      // An invalid folder leaves the saved setting and the display unchanged and only shows the
      // error box.
      if (CheckIsLubanProject(dir))
      {
        SetupDataDir(dir);
      }
      else
      {
        MessageBox.Show("选择的文件夹不是一个有效的Luban数据文件夹，请从Github上clone DorraTo_GameData项目",
          "错误", MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }
  }

  private bool CheckIsLubanProject(string dir)
  {
    // A folder counts as a Luban project only when both the Configs and Tools subfolders exist. A
    // null or empty path is rejected without touching the disk.
    if (string.IsNullOrEmpty(dir)) { return false; }
    var configsFolder = System.IO.Path.Combine(dir, "Configs");
    var toolsFolder = System.IO.Path.Combine(dir, "Tools");
    return System.IO.Directory.Exists(configsFolder) && System.IO.Directory.Exists(toolsFolder);
  }

  private void btnCompileExcel_Click(object sender, RoutedEventArgs e)
  {
    // The folder is checked again on every click, because the saved folder may have been moved or
    // deleted since it was chosen.
    if (!CheckIsLubanProject(Config.Inst.DataFolderPath))
    {
      MessageBox.Show("需要先设置数据文件夹", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
      return;
    }
    var lubanService = ServiceManager.GetService<LubanDataService>();
    lubanService.CompileExcel();
  }

  private void btnRunServer_Click(object sender, RoutedEventArgs e)
  {
    if (!CheckIsLubanProject(Config.Inst.DataFolderPath))
    {
      MessageBox.Show("需要先设置数据文件夹", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
      return;
    }

    var serverService = ServiceManager.GetService<BattleServerService>();
    // The server is stopped whenever it is not Stopped, as the button then shows its stop form.
    if (serverService.State != BattleServerState.Stopped)
    {
      serverService.StopServer();
    }
    else
    {
      // Each log line from the server is appended through the dispatcher, so the text block is
      // only changed on its own thread.
      serverService.RunServer((log) =>
      {
        Action <TextBlock, string, Color> appendTextLine= AppendTextLine;
        txtServerLog.Dispatcher.BeginInvoke(appendTextLine, txtServerLog, log, Colors.White);
      });
    }
  }

  private void UpdateTextBlock(TextBlock textBlock, string text, Color color)
  {
    // A new brush is created on each call, and the color is set before the text.
    textBlock.Foreground = new SolidColorBrush(color);
    textBlock.Text = text;
  }

  private void AppendTextLine(TextBlock textBlock, string text, Color color)
  {
    textBlock.Foreground = new SolidColorBrush(color);
    // Appends one line to the existing text and recolors the whole block, not just the new line.
    // Only the server log has a scroll viewer, so only it is scrolled to the end.
    textBlock.Text = textBlock.Text + text + System.Environment.NewLine;
    if (textBlock == txtServerLog)
    {
      scrollServerLog.ScrollToEnd();
    }
  }

  private void btnRunClient_Click(object sender, RoutedEventArgs e)
  {
    if (!CheckIsLubanProject(Config.Inst.DataFolderPath))
    {
      MessageBox.Show("需要先设置数据文件夹", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
      return;
    }

    var clientService = ServiceManager.GetService<GameClientService>();
    // Unlike the server button, only Running counts as started here. Any other client state starts
    // the client.
    if (clientService.State == GameClientState.Running)
    {
      clientService.StopClient();
    }
    else
    {
      clientService.RunClient();
    }
  }

  private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
  {
    // Both are stopped on close whatever their state, so these calls also run when nothing is
    // running.
    ServiceManager.GetService<BattleServerService>().StopServer();
    ServiceManager.GetService<GameClientService>().StopClient();
  }
}
