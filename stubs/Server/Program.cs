// Stand-in for the app's backend server: starts BackendServer on localhost until it is stopped.
// Options: --url BASE (default http://localhost:8765), --data FILE (default data.json beside it).
using System;
using System.IO;
using System.Threading;
using Server;

string url = "http://localhost:8765";
string dataFile = Path.Combine(AppContext.BaseDirectory, "data.json");
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--url") url = args[i + 1];
    else if (args[i] == "--data") dataFile = args[i + 1];
}
var server = new BackendServer(url, dataFile);
server.Start();
Console.WriteLine("Backend stand-in listening on " + server.BaseUrl);
Thread.Sleep(Timeout.Infinite);
