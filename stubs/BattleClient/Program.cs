// Stand-in for the battle client that GameClientService starts. It loads the table files in the
// folder after -p and, each time a file named reload appears there, deletes it and loads them
// again, until it is killed.
var tableDir = args[Array.IndexOf(args, "-p") + 1];
var reloadFile = Path.Combine(tableDir, "reload");

void LoadTables()
{
  var tables = Directory.Exists(tableDir) ? Directory.GetFiles(tableDir) : [];
  Console.WriteLine($"Loaded {tables.Length} tables from {tableDir}");
}

LoadTables();
while (true)
{
  Thread.Sleep(200);
  if (!File.Exists(reloadFile)) continue;
  try { File.Delete(reloadFile); }
  catch (IOException) { continue; } // the tool may still hold the file open
  Console.WriteLine("Reload requested");
  LoadTables();
}
