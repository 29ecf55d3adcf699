/*
 * Checks the rules the jobs rest on: the order in which the detail picks its state, when a Gear VR
 * platform counts as compatible, the skipping of cached entries whose ids would leave their
 * folder, and the message each failing install step shows. The state order is checked by giving
 * one app two competing states at once and seeing which one the detail shows. Install_errors runs
 * three AppRuns in turn so each failure starts with a fresh server, data folder and device.
 */
using System.IO;
using UnityEngine;
using Xunit;

// The rules and error paths that the jobs rest on.
public class RuleTests
{
    [Fact]
    public void The_detail_state_is_picked_in_order_downloading_expired_incompatible_external_installed_reset()
    {
        using var app = new AppRun();
        app.Start();
        app.LogIn();
        app.Do("click Tab 2");
        app.Open(2);
        // No licence is valid yet, so this app is both ended and incompatible; the ended licence
        // wins.
        Assert.Contains("ExpiryText", app.Screen); // an ended licence comes before an incompatible platform
        Assert.DoesNotContain("IncompatibleText", app.Screen);
        app.Do("key escape", "click Tab 1");
        app.Open(2);
        Assert.Contains("ExpiryText", app.Screen); // and before a link
        Assert.DoesNotContain("Link (button)", app.Screen);

        // Licences become valid and an older version of the first app is installed; the restart
        // fetches the new licence ends.
        foreach (int appId in new[] { 1, 3, 5 }) app.Valid(appId);
        AndroidDevice.InstalledPackages["com.acme.forklift"] = "1.1.0";
        app.Start();
        app.Shows("Tab (button)");
        app.Do("click Tab 2");
        app.Open(2);
        Assert.Contains("IncompatibleText \"Sorry, this app is only compatible with iOS devices\"", app.Screen);
        app.Do("key escape", "click OK", "click Tab 1");
        app.Open(2);
        Assert.Contains("LinkText \"Open link\"", app.Screen);
        app.Do("key escape");
        app.Open(1);
        // An installed version older than the latest gives Update together with Launch.
        Assert.Contains("InstallText \"Update\"", app.Screen);
        Assert.Contains("Launch (button)", app.Screen);

        // The installed packages are read again when the detail opens, so no restart is needed
        // between these cases.
        AndroidDevice.InstalledPackages["com.acme.forklift"] = "1.2.0";
        app.Do("key escape");
        app.Open(1);
        Assert.Contains("Launch (button)", app.Screen);
        Assert.DoesNotContain("Install (button)", app.Screen);

        AndroidDevice.InstalledPackages.Clear();
        app.Do("key escape");
        app.Open(1);
        Assert.Contains("InstallText \"Install\"", app.Screen);
        Assert.DoesNotContain("Launch (button)", app.Screen);

        // The download is started and the detail closed; an older version installed afterwards
        // must not change the state, since an active download comes first.
        app.Do("click Install", "key escape");
        app.Until(() => AppController.Instance.appPlatformItems[0].downloadProgress > 0);
        AndroidDevice.InstalledPackages["com.acme.forklift"] = "1.1.0"; // a download comes before an installed version
        app.Open(1);
        Assert.Contains("ProgressText \"Downloading...\"", app.Screen);
        Assert.DoesNotContain("Launch (button)", app.Screen);
    }

    [Fact]
    public void Gear_VR_counts_as_compatible_on_a_listed_model_only()
    {
        using var app = new AppRun();
        app.Start();
        app.LogIn();
        var platforms = AppController.Instance.platformTypes;
        SystemInfo.deviceModel = "samsung SM-G930F";
        // The platforms are Android, Gear VR and iOS; compatibility is read from the model at call
        // time, so Gear VR passes only on the listed model while iOS never passes.
        Assert.Equal(new[] { true, true, false }, platforms.ConvertAll(PlatformTabController.Instance.IsCompatibleWithDevice));
        SystemInfo.deviceModel = "samsung SM-G900F";
        Assert.Equal(new[] { true, false, false }, platforms.ConvertAll(PlatformTabController.Instance.IsCompatibleWithDevice));
    }

    [Fact]
    public void A_platform_or_app_whose_id_would_leave_its_folder_is_skipped()
    {
        using var app = new AppRun();
        string data = app.DataPath;
        // A cache is written by hand with one good and one bad entry per list; the bad ids are
        // strings that climb out of their folder.
        Directory.CreateDirectory(Path.Combine(data, "alice"));
        File.WriteAllText(Path.Combine(data, "platforms.json"),
            "[{\"id\":1,\"name\":\"Android\",\"icon_url\":\"a.png\",\"is_android_compatible\":true,\"date_updated\":\"2024-01-01T00:00:00\"},"
            + "{\"id\":\"../../escaped\",\"name\":\"Bad\",\"icon_url\":\"b.png\",\"date_updated\":\"2024-01-01T00:00:00\"}]");
        File.WriteAllText(Path.Combine(data, "alice", "apps.json"),
            "[{\"app\":1,\"name\":\"Good\",\"icon_url\":\"a.png\",\"expiry_datetime\":\"2024-01-01T00:00:00Z\",\"date_updated\":\"2024-01-01T00:00:00\"},"
            + "{\"app\":\"../../escaped\",\"name\":\"Bad\",\"icon_url\":\"b.png\",\"expiry_datetime\":\"2024-01-01T00:00:00Z\",\"date_updated\":\"2024-01-01T00:00:00\"}]");
        File.WriteAllText(Path.Combine(data, "alice", "app_platform_items.json"), "[{\"id\":7,\"app\":1,\"platform\":1,\"url\":\"\",\"url_link\":\"\"}]");
        // A saved token and no network make the app start straight from this cache.
        PlayerPrefs.SetString("authToken", "saved");
        PlayerPrefs.SetString("username", "alice");
        Application.internetReachability = NetworkReachability.NotReachable;

        app.Start();
        app.Shows("Title \"Good\"");
        Assert.Equal("Android", Assert.Single(AppController.Instance.platformTypes).name);
        Assert.Equal("Good", Assert.Single(AppController.Instance.apps).name);
        // The bad entries are dropped and nothing is created outside the data folder.
        Assert.False(Directory.Exists(Path.Combine(data, "..", "escaped")));
    }

    [Fact]
    public void Install_errors_show_their_messages_and_leave_the_detail_at_install()
    {
        using (var app = new AppRun())
        {
            // The second user's app fails with a configuration error and the detail stays at
            // Install; offline, the same button then gives a connection error.
            app.Valid(6, "bob");
            app.Start();
            app.LogIn("bob", "builder2");
            app.Open(1);
            app.Do("click Install");
            app.Shows("ErrorTitle \"Configuration error\"");
            Assert.Contains("InstallText \"Install\"", app.Screen);

            app.Do("click OK");
            Application.internetReachability = NetworkReachability.NotReachable;
            app.Do("click Install");
            app.Shows("ErrorTitle \"Connection error\"");
        }

        using (var app = new AppRun())
        {
            SystemInfo.deviceModel = "samsung SM-G930F";
            app.Valid(2);
            app.Start();
            app.LogIn();
            app.Do("click Tab 2");
            app.Open(1);
            // Stopping the server before Install makes the build step fail.
            app.Server.Stop();
            app.Do("click Install");
            app.Shows("ErrorTitle \"Build error\"");
            app.Shows("InstallText \"Install\"");
        }

        using (var app = new AppRun())
        {
            app.StartInstall();
            // Stopping the server during the download gives a download error, and the installer is
            // never started.
            app.Server.Stop();
            app.Shows("ErrorTitle \"Download error\"");
            app.Shows("InstallText \"Install\"");
            Assert.DoesNotContain("startActivity", app.Output);
        }
    }
}
