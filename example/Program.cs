// The start: plays the app's scene against the backend (the server stand-in by default), reading
// commands from standard input, one a line.
//   dotnet run --project example -- [--server URL] [--data DIR] [--offline] [--model MODEL]
//   dotnet run --project example -- benchmark03 [SpawnType]
using System;
using System.IO;
using System.Linq;
using TMPro;
using TMPro.Examples;
using UnityEngine;

// Runs the app without a window. With "benchmark03" it builds that scene, runs one frame and
// prints each root text object's properties. Otherwise it reads options, builds the app's scene
// against the server, and loops over standard-input commands, running half a second of frames
// after each and printing the screen, until input ends or the app quits.
if (args.Length > 0 && args[0] == "benchmark03")
{
    // The optional second argument is the spawn type, parsed as an integer; without it 0 is used.
    Benchmark03 benchmark = SceneBuilder.BuildBenchmark03(args.Length > 1 ? int.Parse(args[1]) : 0);
    // One frame lets the benchmark spawn its text objects before the root objects are listed.
    Engine.Frame();
    foreach (GameObject go in Engine.RootObjects.Where(r => r != benchmark.gameObject))
    {
        TextMeshPro tmp = go.GetComponent<TextMeshPro>();
        TextMesh mesh = go.GetComponent<TextMesh>();
        Console.WriteLine(tmp != null
            ? $"{go.name} at {go.transform.position}: TextMeshPro \"{tmp.text}\" size {tmp.fontSize} {tmp.color} {tmp.alignment}"
            : $"{go.name} at {go.transform.position}: TextMesh \"{mesh.text}\" size {mesh.fontSize} {mesh.color} {mesh.anchor} font {mesh.font.name}, renderer material {(go.GetComponent<Renderer>().sharedMaterial == mesh.font.material ? "the font's" : "none")}");
    }
    return;
}

string server = "http://localhost:8765";
Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "app-store-client");
for (int i = 0; i < args.Length; i++)
{
    // Value-taking options consume the following argument through ++i, and a later repeat of an
    // option overrides an earlier one.
    if (args[i] == "--server") server = args[++i];
    else if (args[i] == "--data") Application.persistentDataPath = Path.GetFullPath(args[++i]);
    else if (args[i] == "--offline") Application.internetReachability = NetworkReachability.NotReachable;
    else if (args[i] == "--model") SystemInfo.deviceModel = args[++i];
}
Directory.CreateDirectory(Application.persistentDataPath);

SceneBuilder.Build(server.TrimEnd('/'));
Host.RunFrames(0.5);
Console.Write(Host.Screen());
string line;
// The quit flag is checked before reading, so a command that quits the app ends the loop without
// waiting for more input.
while (!Engine.QuitRequested && (line = Console.ReadLine()) != null)
{
    Console.WriteLine("> " + line);
    string said = Host.Execute(line);
    if (said != null) Console.WriteLine(said);
    Host.RunFrames(0.5);
    if (!Engine.QuitRequested) Console.Write(Host.Screen());
}
// Quit is called here only when input ran out, not when the app had already quit.
if (!Engine.QuitRequested) Application.Quit();
