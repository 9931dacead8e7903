/*
 * Holds the tool's folder settings in an INI file named config.ini, which is created empty if it
 * does not exist. A single lazily created instance opens the file in its constructor. Each path
 * property reads its key through the nested Win32 profile wrapper on first access and caches a
 * non-empty result. The data folder setter writes straight back to the file, and the two Luban
 * paths are built from the data folder.
 */
using static BattleTestUtility.Common.Constants;
using System.Runtime.InteropServices;
using System.Text;

namespace BattleTestUtility
{
  internal class Config
  {
    static readonly string ConfigFile = "config.ini";
    static Config? _inst;
    /// <summary>
    /// The instance is created on first access. The constructor is private, so this property is the
    /// only way to get an instance.
    /// </summary>
    public static Config Inst
    {
      get
      {
        if (_inst == null)
        {
          _inst = new Config();
        }
        return _inst;
      }
    }

    class IniFile
    {
      [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
      private static extern int GetPrivateProfileInt(string lpAppName, string lpKeyName, int nDefault, string lpFileName);

      [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
      private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName,
          string lpDefault, StringBuilder lpReturnedString, int nSize, string lpFileName);

      [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
      private static extern int WritePrivateProfileString(string lpAppName, string lpKeyName,
          string lpString, string lpFileName);

      public string File { get { return _file; } }
      private string _file;

      public IniFile(string file)
      {
        this._file = file;
      }
      public int ReadInt(string section, string name, int def)
      {
        return GetPrivateProfileInt(section, name, def, this._file);
      }
      public string ReadString(string section, string name, string def)
      {
        // The Win32 call cuts off values longer than the 2047 characters this 2048 buffer can
        // hold. A missing key yields def.
        StringBuilder strTemp = new StringBuilder(2048);
        GetPrivateProfileString(section, name, def, strTemp, 2048, this._file);
        return strTemp.ToString();
      }
      public void WriteInt(string section, string name, int Ival)
      {
        WritePrivateProfileString(section, name, Ival.ToString(), this._file);
      }
      public void WriteString(string section, string name, string strVal)
      {
        WritePrivateProfileString(section, name, strVal, this._file);
      }
      public void DeleteSection(string section)
      {
        // A null key makes the Win32 call remove the whole section.
        WritePrivateProfileString(section, null, null, this._file);
      }
      public void DeleteAllSection()
      {
        WritePrivateProfileString(null, null, null, this._file);
      }
      public string IniReadValue(string section, string name)
      {
        StringBuilder strValue = new StringBuilder(256);
        // Unlike ReadString, this uses a smaller 256-character buffer and an empty default.
        GetPrivateProfileString(section, name, "", strValue, 256, this._file);
        return strValue.ToString();
      }
      public void IniWriteValue(string section, string name, string value)
      {
        WritePrivateProfileString(section, name, value, this._file);
      }
    }

    IniFile _iniFile;
    void Load()
    {
      // The path is relative to the current working directory, not to the executable's folder.
      var input = System.IO.Path.Combine(".", ConfigFile);
      if (!System.IO.File.Exists(input))
      {
        System.IO.File.CreateText(input).Dispose();
      }
      _iniFile = new IniFile(input);
    }

    private Config()
    {
      Load();
    }

    string _dataFolderPath;
    string _serverFolderPath;
    public string ServerFolderPath
    {
      get
      {
        // Only a non-empty result is cached. A missing key gives "." and is cached, but a key
        // present with an empty value is read again on every access.
        if(string.IsNullOrEmpty(_serverFolderPath))
        {
          _serverFolderPath = _iniFile.ReadString("BattleServer", "Dir", ".");
        }
        return _serverFolderPath;
      }
    }

    string _clientFolderPath;
    public string ClientFolderPath
    {
      get
      {
        if (string.IsNullOrEmpty(_clientFolderPath))
        {
          _clientFolderPath = _iniFile.ReadString("GameClient", "Dir", ".");
        }
        return _clientFolderPath;
      }
    }

    public string DataFolderPath
    {
      get
      {
        if(string.IsNullOrEmpty(_dataFolderPath))
        {
          // The default is empty, so until a folder is set, the file is read on every access and
          // callers get an empty path.
          _dataFolderPath = _iniFile.ReadString("Luban数据", "Dir", "");
        }
        return _dataFolderPath;
      }
      set
      {
        // The value is cached and written to the file at once, so the chosen folder is still there
        // after a restart.
        _dataFolderPath = value;
        _iniFile.WriteString("Luban数据", "Dir", value);
      }
    }

    public string LubanDataServerPath
    {
      get
      {
        // For example, a data folder of C:\Data gives C:\Data\Configs\GameData-Server. With an
        // empty data folder, the result is just the relative Configs path.
        return System.IO.Path.Combine(DataFolderPath, @"Configs\GameData-Server");
      }
    }

    public string LubanDataClientPath
    {
      get
      {
        return System.IO.Path.Combine(DataFolderPath, @"Configs\GameData-Client");
      }
    }
  }
}
