// Runs the plug-in in the stand-in game: one frame for each line of standard input, then unloads it.
var host = new ArcadeHoe.Example.Host();
string line;
while ((line = System.Console.ReadLine()) != null) host.Frame(line);
UnityEngine.Object.Destroy(host.Plugin.gameObject);
