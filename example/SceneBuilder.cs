// The host's part of the app's Unity scene, written in code: it creates the GameObjects of src/'s
// classes, fills their serialized fields and wires the buttons and events, as the scene and its
// inspector would. The example and the tests both build their scene here.
using System.Reflection;
using TMPro;
using TMPro.Examples;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static class SceneBuilder
{
    // Drops any scene there was and builds the app's scene against the given server.
    public static GameObject Build(string serverBaseURL)
    {
        Engine.Reset();
        GameObject canvas = new GameObject("Canvas");
        canvas.SetActive(false); // filled first; Awake runs when the scene is loaded, at the end

        // All five manager components share the Managers object, which stays inactive along with
        // the canvas until the end.
        GameObject managers = Make("Managers", canvas);
        ServerAPI serverAPI = managers.AddComponent<ServerAPI>();
        Set(serverAPI, "serverBaseURL", serverBaseURL);
        // These fixed paths match what BackendServer answers: /api with /auth-token/ gives its
        // login path /api/auth-token/, and the others pair up the same way.
        Set(serverAPI, "serverAPIBaseURL", "/api");
        Set(serverAPI, "serverAPIUserAuthRelativeURL", "/auth-token/");
        Set(serverAPI, "serverAPIXapiDetailsRelativeURL", "/xapi-details/");
        Set(serverAPI, "serverPlatformTypesRelativeURL", "/platform-types/");
        Set(serverAPI, "serverAppsRelativeURL", "/apps/");
        Set(serverAPI, "serverAppPlatformItemsRelativeURL", "/app-platform-items/");
        AppController appController = managers.AddComponent<AppController>();
        UIController uiController = managers.AddComponent<UIController>();
        LoginController loginController = managers.AddComponent<LoginController>();
        managers.AddComponent<APKDownloader>();

        // The names given here are what Host's commands look up, as in type Username, type
        // Password and click Login. Renaming an object changes the command a test must send.
        GameObject loginPanel = Make("LoginPanel", canvas);
        // Public fields are assigned directly; private serialized fields go through Set.
        loginController.usernameInput = Make("Username", loginPanel).AddComponent<InputField>();
        loginController.passwordInput = Make("Password", loginPanel).AddComponent<InputField>();
        MakeButton("Login", loginPanel, "Login", loginController.Login);
        // Created hidden; the onLoginFailure listener below shows it.
        GameObject loginFailed = Text("LoginFailed", loginPanel, "Login failed").gameObject;
        loginFailed.SetActive(false);

        GameObject mainPanel = Make("MainPanel", canvas);
        // Stays hidden until onLoginSuccess shows it, and is hidden again on onLogout.
        mainPanel.SetActive(false);
        GameObject tabs = Make("Tabs", mainPanel);
        tabs.AddComponent<GridLayoutGroup>();
        PlatformTabController tabController = tabs.AddComponent<PlatformTabController>();
        Set(tabController, "loadingText", Text("Loading", mainPanel, "Loading..."));
        GameObject appGrid = Make("AppGrid", mainPanel);
        uiController.refreshDatetimeText = Text("RefreshTime", mainPanel, "");
        MakeButton("Refresh", mainPanel, "Refresh", uiController.RefreshAppGrid);
        // A null label adds no Label child; the button's text is LogoutText instead, which
        // UIController gets as logoutText.
        GameObject logout = MakeButton("Logout", mainPanel, null, loginController.Logout);
        Set(uiController, "logoutText", Text("LogoutText", logout, "Logout"));

        GameObject appDetail = Make("AppDetail", canvas);
        appDetail.SetActive(false);
        AppDetailView detail = appDetail.AddComponent<AppDetailView>();
        GameObject scroll = Make("Scroll", appDetail);
        Set(detail, "scrollRect", scroll.AddComponent<ScrollRect>());
        GameObject content = Make("Content", scroll);
        // The view's refreshObject is Content, the object that holds every detail widget below.
        Set(detail, "refreshObject", content);
        Set(detail, "icon", Make("Icon", content).AddComponent<RawImage>());
        Set(detail, "title", Text("Title", content, ""));
        Set(detail, "versionNumber", Text("Version", content, ""));
        Set(detail, "description", Text("Description", content, ""));
        GameObject expiry = Make("Expiry", content);
        Set(detail, "expiryTextObject", expiry);
        Set(detail, "licenceExpiry", Text("ExpiryText", expiry, ""));
        GameObject incompatible = Make("Incompatible", content);
        Set(detail, "incompatibleTextObject", incompatible);
        Set(detail, "incompatibleText", Text("IncompatibleText", incompatible, ""));
        // Link and Install get no fixed label: their empty LinkText and InstallText go to the
        // view. Launch and Stop keep a Label child that the view does not hold.
        GameObject link = MakeButton("Link", content, null, detail.OpenLink);
        Set(detail, "linkButton", link);
        Set(detail, "linkButtonText", Text("LinkText", link, ""));
        GameObject install = MakeButton("Install", content, null, detail.DownloadAndInstall);
        Set(detail, "installUpdateButton", install);
        Set(detail, "installUpdateButtonText", Text("InstallText", install, ""));
        Set(detail, "launchButton", MakeButton("Launch", content, "Launch", detail.LaunchApp));
        GameObject progress = Make("Progress", content);
        Set(detail, "progressBox", progress);
        Set(detail, "progressText", Text("ProgressText", progress, ""));
        // Host prints this slider's value with two decimals, e.g. 0.00 before anything moves it.
        Set(detail, "progressSlider", Make("ProgressSlider", progress).AddComponent<Slider>());
        Set(detail, "progressStopButton", MakeButton("Stop", progress, "Stop", detail.StopDownloadCoroutine));

        GameObject errorPopup = Make("ErrorPopup", canvas);
        errorPopup.SetActive(false);
        ErrorMessage errorMessage = errorPopup.AddComponent<ErrorMessage>();
        Set(errorMessage, "errorTitle", Text("ErrorTitle", errorPopup, ""));
        Set(errorMessage, "errorMessage", Text("ErrorText", errorPopup, ""));
        MakeButton("OK", errorPopup, "OK", errorMessage.CloseMessage);
        // The same ErrorMessage is also handed to UIController, whose field for it is public.
        uiController.errorMessageScript = errorMessage;

        // Prefabs are assets, not part of the scene: they sit under an inactive holder.
        GameObject prefabs = new GameObject("Prefabs");
        // Prefabs is a root of its own, not under the canvas, so activating the canvas leaves it
        // off and Objects(true) never reaches the templates. Objects(false) does reach them: with
        // no visible App copy, click App answers that App is hidden.
        prefabs.SetActive(false);
        GameObject gridItem = Make("App", prefabs);
        AppGridItem gridItemScript = gridItem.AddComponent<AppGridItem>();
        gridItem.AddComponent<Button>().onClick.AddListener(gridItemScript.OnClick);
        Set(gridItemScript, "icon", Make("Icon", gridItem).AddComponent<RawImage>());
        Set(gridItemScript, "title", Text("Title", gridItem, ""));
        GameObject tab = Make("Tab", prefabs);
        PlatformTab tabScript = tab.AddComponent<PlatformTab>();
        tab.AddComponent<Button>().onClick.AddListener(tabScript.OnClick);
        Set(tabScript, "title", Text("Title", tab, ""));
        Set(tabScript, "activeHighlightBar", Make("Highlight", tab));
        // PlatformTabController gets the Tab template; UIController gets the App template, the
        // grid to fill and the detail view.
        Set(tabController, "prefabTabButton", tab);
        Set(uiController, "prefabAppGridItem", gridItem);
        Set(uiController, "appGridContent", appGrid);
        Set(uiController, "appDetail", appDetail);
        uiController.notLoadedTexture = new Texture2D(2, 2);

        // A UnityEvent calls its listeners in the order they were added, so on login the login
        // panel is hidden and the main panel shown before the logout text is set and the two loads
        // run.
        Event(loginController, "onLoginSuccess", () => loginPanel.SetActive(false));
        Event(loginController, "onLoginSuccess", () => mainPanel.SetActive(true));
        Event(loginController, "onLoginSuccess", uiController.SetLogoutText);
        Event(loginController, "onLoginSuccess", appController.LoadLastUpdated);
        Event(loginController, "onLoginSuccess", uiController.LoadAppData);
        Event(loginController, "onLoginFailure", () => loginFailed.SetActive(true));
        // On logout, ClearAll runs first, while the main panel is still shown.
        Event(loginController, "onLogout", appController.ClearAll);
        Event(loginController, "onLogout", () => mainPanel.SetActive(false));
        Event(loginController, "onLogout", () => loginPanel.SetActive(true));

        // The panels switched off above stay inactive, because their own flag is off; only
        // Managers, LoginPanel and the objects under them become active, except LoginFailed, which
        // stays off.
        canvas.SetActive(true);
        return canvas;
    }

    // The scene of src/TMPro/Examples/Benchmark03.cs: one object with Benchmark03, and a font.
    public static Benchmark03 BuildBenchmark03(int spawnType)
    {
        Engine.Reset();
        GameObject holder = new GameObject("Benchmark03");
        // As in Build, the component is filled while its holder is off, and the SetActive(true)
        // below wakes it.
        holder.SetActive(false);
        Benchmark03 benchmark = holder.AddComponent<Benchmark03>();
        benchmark.SpawnType = spawnType;
        benchmark.TheFont = new Font { name = "Arial" };
        holder.SetActive(true);
        return benchmark;
    }

    /// <summary>
    /// Parents the new object to an existing one; roots are made with new GameObject directly.
    /// </summary>
    static GameObject Make(string name, GameObject parent)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        return go;
    }

    /// <summary>
    /// Returns the TextMeshProUGUI, so a caller takes .gameObject when it needs the object itself,
    /// as for LoginFailed.
    /// </summary>
    static TextMeshProUGUI Text(string name, GameObject parent, string text)
    {
        TextMeshProUGUI label = Make(name, parent).AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    /// <summary>
    /// A null label adds no text child, which leaves the caller to add a named text of its own.
    /// </summary>
    static GameObject MakeButton(string name, GameObject parent, string label, UnityAction onClick)
    {
        GameObject go = Make(name, parent);
        go.AddComponent<Button>().onClick.AddListener(onClick);
        if (label != null) Text("Label", go, label);
        return go;
    }

    // What the inspector does: sets a serialized field, private or not.
    static void Set(object component, string field, object value) =>
        component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(component, value);

    /// <summary>
    /// Unlike Set, this searches only non-public fields, so each event must be declared private or
    /// protected in that class. In both helpers a misspelled field makes GetField return null and
    /// the call throw NullReferenceException; Event's cast throws InvalidCastException if the field
    /// is not a UnityEvent.
    /// </summary>
    static void Event(object component, string field, UnityAction call) =>
        ((UnityEvent)component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(component)).AddListener(call);
}
