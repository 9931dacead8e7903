// Stand-in for the folder picker library (Microsoft.WindowsAPICodePack.Dialogs), which NuGet does not
// serve here. It has only the members MainWindow calls and hands on to WPF's OpenFolderDialog.
namespace Microsoft.WindowsAPICodePack.Dialogs
{
  public enum CommonFileDialogResult
  {
    Ok,
    Cancel
  }

  public class CommonOpenFileDialog
  {
    public bool IsFolderPicker { get; set; }
    public string FileName { get; private set; }

    public CommonFileDialogResult ShowDialog()
    {
      var dialog = new Microsoft.Win32.OpenFolderDialog();
      if (dialog.ShowDialog() == true)
      {
        FileName = dialog.FolderName;
        return CommonFileDialogResult.Ok;
      }
      return CommonFileDialogResult.Cancel;
    }
  }
}
