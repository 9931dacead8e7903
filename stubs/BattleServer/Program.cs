// Stand-in for the battle server that BattleServerService starts as jdks/bin/java.exe. It loads the
// table files in the folder given by -DGameDataGameService.cfg-table.dir=, prints the load line the
// tool waits for, and loads them again on GET /battle/local/reload_data at localhost:8881, until it
// is killed.
const string TableDirArg = "-DGameDataGameService.cfg-table.dir=";
var tableDir = args.First(arg => arg.StartsWith(TableDirArg)).Substring(TableDirArg.Length);

string LoadTables()
{
  var tables = Directory.Exists(tableDir) ? Directory.GetFiles(tableDir) : [];
  var text = $"Loaded {tables.Length} tables from {tableDir}";
  Console.WriteLine(text);
  return text;
}

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();
app.MapGet("/battle/local/reload_data", LoadTables);
app.Urls.Add("http://localhost:8881");
await app.StartAsync();
LoadTables();
Console.WriteLine("GameData Table Load Successful!");
await app.WaitForShutdownAsync();
