using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Server;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The app's scene as the example builds it, against the server stand-in on a free localhost port,
// with a fresh persistent data folder and a device with nothing installed.
public sealed class AppRun : IDisposable
{
    public static readonly DateTime ValidUntil = new DateTime(2031, 5, 17, 8, 0, 0, DateTimeKind.Utc);
    readonly StringWriter output = new StringWriter();
    readonly TextWriter console = Console.Out;

    public BackendServer Server { get; }
    public string DataPath { get; } = Directory.CreateTempSubdirectory("app-test").FullName;

    public AppRun()
    {
        Application.persistentDataPath = DataPath;
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        SystemInfo.deviceModel = "Google Pixel 3";
        AndroidDevice.Serial = "TEST0001";
        AndroidDevice.InstalledPackages.Clear();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = new BackendServer("http://localhost:" + port, Path.Combine(AppContext.BaseDirectory, "data.json"));
        Server.Start();
        Console.SetOut(TextWriter.Synchronized(output));
    }

    // Starts the app, or starts it again as after a restart of the device.
    public void Start() => SceneBuilder.Build(Server.BaseUrl);

    public string Screen => Host.Screen();
    public string Output => output.ToString();
    public string Apk(int itemId) => Path.Combine(DataPath, "alice", "app_platform_items", itemId + ".apk");
    // The same file as the app's file provider shares it with the installer.
    public static string ApkUri(int itemId) => "content://" + AndroidDevice.PackageName + ".fileprovider/external_files/alice/app_platform_items/" + itemId + ".apk";

    public void Valid(int appId, string user = "alice") => Server.SetLicenceEnd(user, appId, ValidUntil);

    public void Do(params string[] commands)
    {
        foreach (string command in commands)
        {
            Assert.Null(Host.Execute(command));
            Engine.Frame();
        }
    }

    public void Until(Func<bool> done, double seconds = 10)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "Timed out. The screen:\n" + Screen);
            Engine.Frame();
            Thread.Sleep(10);
        }
    }

    public void Shows(string text) => Until(() => Screen.Contains(text));

    public void LogIn(string user = "alice", string password = "wonderland1")
    {
        Do("type Username " + user, "type Password " + password, "click Login");
        Until(() => Screen.Contains("Tab (button)") && ServerAPI.Instance.userID != string.Empty);
    }

    public void Open(int n)
    {
        Do("click App " + n);
        Shows("Content");
    }

    // Logs alice in with a valid licence for the first app and starts installing it.
    public void StartInstall()
    {
        Valid(1);
        Start();
        LogIn();
        Open(1);
        Do("click Install");
        Until(() => AppController.Instance.appPlatformItems[0].downloadProgress > 0);
    }

    public static string Text(string name) => Host.Objects(false).First(o => o.name == name).GetComponent<TMP_Text>().text;

    public void Dispose()
    {
        Console.SetOut(console);
        Server.Stop();
        Engine.Reset();
        Directory.Delete(DataPath, true);
    }
}
