/*
 * Drives the app end to end as a user would, through AppRun: each test builds the scene, types,
 * clicks and presses keys through Host commands, then checks the text dump of the screen,
 * PlayerPrefs, files under the temporary data folder and the console output where intents and
 * opened URLs are printed. Start may be called more than once in one AppRun to play a device
 * restart, so saved tokens and cached files carry over between starts. Settings such as device
 * model, reachability and installed packages are set before Start or before the step that reads
 * them, because the app reads them when it runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using TMPro.Examples;
using UnityEngine;
using Xunit;

// One test a job of ../shared/JOBS.md, run as a user runs it.
public class JobTests
{
    [Fact]
    public void Job01_LogIn_fails_on_a_wrong_password_an_empty_field_or_no_server_then_succeeds()
    {
        using var app = new AppRun();
        // The three attempts are a wrong password, an empty password and an empty username; Start
        // before each rebuilds the scene so every attempt begins at a fresh login panel.
        foreach (string[] attempt in new[] { new[] { "alice", "nope" }, new[] { "alice", "" }, new[] { "", "wonderland1" } })
        {
            app.Start();
            app.Do("type Username " + attempt[0], "type Password " + attempt[1], "click Login");
            app.Shows("LoginFailed \"Login failed\"");
            Assert.DoesNotContain("MainPanel", app.Screen);
        }

        // A correct login after the failures must still work, so a failed attempt leaves nothing
        // behind that blocks the next one.
        app.Start();
        app.LogIn();
        Assert.DoesNotContain("LoginPanel", app.Screen);
        Assert.Contains("LogoutText \"Not alice?\\nLogout\"", app.Screen);
        // The saved token is checked only for its shape: exactly 32 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{32}$", PlayerPrefs.GetString("authToken"));
        Assert.Equal("alice", PlayerPrefs.GetString("username"));

        // The token is blanked so the restart can't restore the saved session and must log in over
        // the network, which fails with the server stopped.
        app.Server.Stop();
        PlayerPrefs.SetString("authToken", string.Empty);
        app.Start();
        app.Do("type Username alice", "type Password wonderland1", "click Login");
        app.Shows("LoginFailed \"Login failed\"");
    }

    [Fact]
    public void Job02_a_saved_token_skips_the_login_and_restores_the_session()
    {
        using var app = new AppRun();
        app.Start();
        app.LogIn();

        // The second Start, with the token still saved, plays a restart; one frame is enough for
        // the login panel to be gone without typing anything.
        app.Start();
        Engine.Frame();
        Assert.DoesNotContain("LoginPanel", app.Screen);
        // The xAPI endpoint, its credentials and the user and company fields all come back from
        // the saved session, not from a login in this scene.
        Assert.Equal(app.Server.BaseUrl + "/xapi/", ServerAPI.Instance.endpointURL);
        Assert.Equal(new[] { "alice-lrs", "lrs-key-4471", "11", "Acme Training", "3" },
            new[] { ServerAPI.Instance.endpointUsername, ServerAPI.Instance.endpointPassword, ServerAPI.Instance.userID, ServerAPI.Instance.company, ServerAPI.Instance.companyID });
        app.Shows("Title \"Forklift Safety\"");
    }

    [Fact]
    public void Job03_the_catalogue_is_fetched_cached_and_shown_in_tabs()
    {
        using var app = new AppRun();
        app.Start();
        app.LogIn();

        string screen = app.Screen;
        // "(.|\n)*" is used because "." doesn't match a newline, so this checks that the Android
        // tab comes before the Other tab anywhere in the dump.
        Assert.Matches("Title \"Android\"(.|\n)*Title \"Other\"", screen);
        Assert.Equal(new[] { "Android", "Gear VR", "iOS" }, AppController.Instance.platformTypes.Select(p => p.name)); // iOS has no icon
        Assert.Equal(new[] { "Forklift Safety", "Safety Handbook", "Fire Drill" }, // Fire Drill has no icon
            UIController.Instance.appGridItems.Select(i => i.transform.GetChild(1).GetComponent<TMP_Text>().text));
        Assert.Matches("RefreshTime \"Last refreshed at \\d\\d:\\d\\d on \\d\\d/\\d\\d/\\d{4}\"", screen);
        Assert.Equal(app.Server.BaseUrl + "/xapi/", PlayerPrefs.GetString("endpointURL"));
        // The cache: the platform list at the top of the data folder, per-user lists in the user's
        // folder, and icons under platforms/<id> and <user>/apps/<id>.
        foreach (string file in new[] { "platforms.json", "alice/apps.json", "alice/app_platform_items.json", "platforms/2/icon.png", "alice/apps/5/icon.png" })
            Assert.True(File.Exists(Path.Combine(app.DataPath, file)), file);

        // The icon's write time is taken before Refresh and compared after, so an icon already on
        // disk must not be written again.
        string icon = Path.Combine(app.DataPath, "alice/apps/1/icon.png");
        DateTime written = File.GetLastWriteTimeUtc(icon);
        GameObject first = UIController.Instance.appGridItems[0];
        app.Do("click Refresh");
        // Refresh is done once the grid is rebuilt: three items again, with the first one a new
        // object.
        app.Until(() => UIController.Instance.appGridItems.Count == 3 && UIController.Instance.appGridItems[0] != first);
        Assert.Equal(written, File.GetLastWriteTimeUtc(icon));
    }

    [Fact]
    public void Job04_offline_or_with_the_server_down_the_cached_catalogue_shows()
    {
        using var app = new AppRun();
        app.Start();
        app.LogIn();
        // The server stops only after a login has filled the cache.
        app.Server.Stop();

        // Offline, the cached catalogue shows and, even after half a second of frames, no error
        // popup appears, so a missing network is not reported.
        Application.internetReachability = NetworkReachability.NotReachable;
        app.Start();
        app.Shows("Title \"Forklift Safety\"");
        Host.RunFrames(0.5);
        Assert.DoesNotContain("ErrorPopup", app.Screen);

        // With the network reachable but the server down, the cached catalogue still shows, this
        // time with a connection error.
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        app.Start();
        app.Shows("ErrorTitle \"Connection error\"");
        app.Shows("Title \"Forklift Safety\"");
    }

    [Fact]
    public void Job05_a_tab_moves_the_highlight_and_shows_its_apps()
    {
        using var app = new AppRun();
        app.Start();
        app.LogIn();

        app.Do("click Tab 2");
        // "\s+Highlight" right after a tab's title means that tab holds the highlight.
        Assert.Matches("Title \"Other\"\\s+Highlight", app.Screen);
        Assert.DoesNotMatch("Title \"Android\"\\s+Highlight", app.Screen);
        Assert.Contains("Title \"Crane Simulator\"", app.Screen);
        Assert.DoesNotContain("Title \"Forklift Safety\"", app.Screen);
        // The second tab's apps don't suit the default device, so a popup opens and must be closed
        // with OK before Tab 1 can be clicked.
        Assert.Contains("ErrorTitle \"Incompatible Apps\"", app.Screen);

        app.Do("click OK", "click Tab 1");
        Assert.Matches("Title \"Android\"\\s+Highlight", app.Screen);
        Assert.Contains("Title \"Forklift Safety\"", app.Screen);
    }

    [Fact]
    public void Job06_the_detail_shows_the_app_and_refuses_an_ended_licence()
    {
        // No licence has been made valid here, so the first app's licence has ended: its expiry
        // shows and neither Install nor Launch is offered.
        using var app = new AppRun();
        app.Start();
        app.LogIn();
        app.Open(1);
        string screen = app.Screen;
        Assert.Contains("Title \"Forklift Safety\"", screen);
        Assert.Contains("Version \"Version: 1.2.0\"", screen);
        Assert.Contains("Description \"Learn to drive a forklift safely.\\n\\n\\nLatest version: Night shift scenarios.\"", screen);
        Assert.Contains("ExpiryText \"Licence expires on: 09/03/2024\"", screen);
        Assert.DoesNotContain("Install (button)", screen);
        Assert.DoesNotContain("Launch (button)", screen);

        // The new licence end is set on the server, so a restart is needed for the app to fetch
        // it; the session comes back from the saved token.
        app.Valid(1);
        app.Start();
        app.Shows("Tab (button)");
        app.Open(1);
        Assert.Contains("InstallText \"Install\"", app.Screen);
        Assert.DoesNotContain("Expiry", app.Screen);
    }

    [Fact]
    public void Job07_a_Gear_VR_app_is_built_downloaded_and_installed_then_installed_again_without_download()
    {
        using var app = new AppRun();
        // The model is set before Start; on this listed model the second tab offers a Gear VR app
        // that can be installed.
        SystemInfo.deviceModel = "samsung SM-G930F";
        app.Valid(2);
        app.Start();
        app.LogIn();
        app.Do("click Tab 2");
        app.Open(1);
        app.Do("click Install");
        // The app reports "Building" first, so the package is built before it is downloaded.
        app.Shows("ProgressText \"Building");
        app.Until(() => app.Output.Contains("startActivity"));

        // The installer gets a VIEW intent on the file provider's URI for item 12, not on the file
        // path.
        Assert.Contains("startActivity: Intent { act=android.intent.action.VIEW data=" + AppRun.ApkUri(12)
            + " type=application/vnd.android.package-archive flags=0x10000001 }", app.Output);
        // The whole package arrived; Job08 compares a cut-off download against this size.
        Assert.Equal(1500000, new FileInfo(app.Apk(12)).Length);
        Assert.DoesNotContain("AppDetail", app.Screen);

        // A second Install sends a second intent but leaves the file's write time unchanged, so
        // the package already on disk is reused and not downloaded again.
        DateTime written = File.GetLastWriteTimeUtc(app.Apk(12));
        app.Open(1);
        app.Do("click Install");
        Assert.Equal(2, Regex.Matches(app.Output, "startActivity").Count);
        Assert.Equal(written, File.GetLastWriteTimeUtc(app.Apk(12)));
    }

    [Fact]
    public void Job08_stop_cancels_the_download_and_shows_install_again()
    {
        using var app = new AppRun();
        // StartInstall returns once progress is above zero, so Stop lands in the middle of the
        // download.
        app.StartInstall();
        app.Do("click Stop");
        app.Shows("InstallText \"Install\"");

        // A second of frames after Stop with no popup shows that a cancel is not treated as an
        // error; the queue is empty and the partial file is shorter than a full one.
        Host.RunFrames(1);
        Assert.DoesNotContain("ErrorPopup", app.Screen);
        Assert.Equal(0, APKDownloader.Instance.Downloader.ItemsInQueue);
        Assert.True(new FileInfo(app.Apk(11)).Length < 1500000);
        Assert.DoesNotContain("startActivity", app.Output);
        Assert.Contains("Install (button)", app.Screen);
    }

    [Fact]
    public void Job09_launch_hands_the_session_to_the_installed_app()
    {
        using var app = new AppRun();
        app.Valid(1);
        // The installed version equals the app's latest version, so the detail offers only Launch.
        AndroidDevice.InstalledPackages["com.acme.forklift"] = "1.2.0";
        app.Start();
        app.LogIn();
        app.Open(1);
        Assert.DoesNotContain("Install (button)", app.Screen);
        app.Do("click Launch");

        string b = app.Server.BaseUrl;
        // The session goes to the app as extras on a MAIN intent; expiry is the licence end in UTC
        // with six fractional digits, and homePage is the server's base URL.
        Assert.Contains("startActivity: Intent { act=android.intent.action.MAIN package=com.acme.forklift flags=0x10000000 extras={"
            + "expiry=2031-05-17T08:00:00.000000Z, userToken=" + PlayerPrefs.GetString("authToken") + ", username=alice, endpointURL=" + b
            + "/xapi/, endpointUsername=alice-lrs, endpointPassword=lrs-key-4471, homePage=" + b
            + ", userID=11, company=Acme Training, companyID=3} }", app.Output);
    }

    [Fact]
    public void Job10_a_link_opens_a_page_or_downloads_its_apk()
    {
        using var app = new AppRun();
        app.Valid(3);
        app.Valid(4);
        app.Start();
        app.LogIn();
        // The second grid item links to a web page, which is opened with OpenURL; the third links
        // to a package, which is downloaded as item 14 and handed to the installer.
        app.Open(2);
        Assert.Contains("LinkText \"Open link\"", app.Screen);
        app.Do("click Link");
        Assert.Contains("OpenURL: " + app.Server.BaseUrl + "/pages/handbook", app.Output);

        app.Do("key escape");
        app.Open(3);
        Assert.Contains("LinkText \"Download from link\"", app.Screen);
        app.Do("click Link");
        app.Until(() => app.Output.Contains("startActivity"));
        Assert.Contains("data=" + AppRun.ApkUri(14) + " type=application/vnd.android.package-archive", app.Output);
    }

    [Fact]
    public void Job11_logout_clears_the_session_and_the_downloads()
    {
        using var app = new AppRun();
        app.StartInstall();
        // Waiting for the installer intent makes sure the package file exists before Logout.
        app.Until(() => app.Output.Contains("startActivity"));
        Assert.True(File.Exists(app.Apk(11)));

        app.Do("click Logout");
        Assert.Contains("LoginPanel", app.Screen);
        Assert.DoesNotContain("MainPanel", app.Screen);
        // Token and username are both emptied: the concatenation is empty only if each is.
        Assert.Equal("", PlayerPrefs.GetString("authToken") + PlayerPrefs.GetString("username"));
        Assert.False(File.Exists(app.Apk(11)));
        Assert.Empty(AppController.Instance.apps);
        Assert.Empty(AppController.Instance.appPlatformItems);
        Assert.Empty(UIController.Instance.appGridItems);
        // Logout also clears the catalogue lists, the grid, the tab copies and resets the loading
        // text, so the next user starts from nothing.
        Assert.DoesNotContain(Host.Objects(false), o => o.name == "Tab(Clone)");
        Assert.Equal("Loading...", AppRun.Text("Loading"));
    }

    [Fact]
    public void Job12_escape_closes_the_detail_then_quits_deleting_the_downloads()
    {
        using var app = new AppRun();
        app.Start();
        app.LogIn();
        // A three-byte package is written by hand, so the quit deletes downloads whether or not
        // they were fetched by the app.
        Directory.CreateDirectory(Path.GetDirectoryName(app.Apk(11)));
        File.WriteAllBytes(app.Apk(11), new byte[] { 1, 2, 3 });
        app.Open(1);

        // The first escape only closes the detail; the quit comes with the second.
        app.Do("key escape");
        Assert.DoesNotContain("AppDetail", app.Screen);
        Assert.False(Engine.QuitRequested);
        app.Do("key escape");
        Assert.True(Engine.QuitRequested);
        Assert.False(File.Exists(app.Apk(11)));
    }

    [Fact]
    public void Job13_the_error_popup_shows_fallback_texts_and_OK_clears_it()
    {
        using var app = new AppRun();
        app.Start();
        // Empty title and text are replaced by fallback texts.
        UIController.Instance.errorMessageScript.ShowMessage("", "");
        Assert.Contains("ErrorTitle \"There was a problem\"", app.Screen);
        Assert.Contains("ErrorText \"Please try again in a minute\\nContact support if the issue persists\"", app.Screen);

        app.Do("click OK");
        Assert.DoesNotContain("ErrorPopup", app.Screen);
        // OK hides the popup and also clears both texts.
        Assert.Equal("", AppRun.Text("ErrorTitle") + AppRun.Text("ErrorText"));
    }

    [Fact]
    public void Job14_Benchmark03_spawns_yellow_at_signs_with_either_text_component()
    {
        // With argument 0 the benchmark spawns TextMeshPro objects: twelve root objects besides
        // its own, all a yellow centred "@" of size 96 at the origin.
        Benchmark03 benchmark = SceneBuilder.BuildBenchmark03(0);
        Engine.Frame();
        var spawned = Engine.RootObjects.Where(o => o != benchmark.gameObject).ToList();
        Assert.Equal(12, spawned.Count);
        Assert.All(spawned.Select(o => o.GetComponent<TextMeshPro>()), t =>
            Assert.Equal(("@", 96f, "RGBA(1, 1, 0, 1)", TextAlignmentOptions.Center, "(0, 0, 0)"),
                (t.text, t.fontSize, t.color.ToString(), t.alignment, t.transform.position.ToString())));

        // With argument 1 the last root object carries a TextMesh that uses the benchmark's font
        // and that font's material.
        benchmark = SceneBuilder.BuildBenchmark03(1);
        Engine.Frame();
        TextMesh mesh = Engine.RootObjects.Last().GetComponent<TextMesh>();
        Assert.Equal(13, Engine.RootObjects.Count);
        Assert.Equal(("@", 96, "RGBA(1, 1, 0, 1)", TextAnchor.MiddleCenter), (mesh.text, mesh.fontSize, mesh.color.ToString(), mesh.anchor));
        Assert.Same(benchmark.TheFont, mesh.font);
        Assert.Same(benchmark.TheFont.material, mesh.GetComponent<Renderer>().sharedMaterial);
        // No AppRun is used here, so the engine has to be reset by hand for the next test.
        Engine.Reset();
    }
}
