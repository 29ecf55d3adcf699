using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using System;
using SimpleJSON;
using TMPro;

public class AppController : MonoBehaviour
{
    //A singleton for Appontroller, allowing access from different scripts
    public static AppController Instance { get; private set; }

    //Lists to store the data for platforms, apps and app-platform-items (mapping of apps to 
    //platforms). These are loaded from charts on the server
    public List<AppClasses.PlatformType> platformTypes;
    public List<AppClasses.App> apps;
    public List<AppClasses.AppPlatformItem> appPlatformItems;

    [SerializeField]
    private string platformTypesLastUpdated;
    [SerializeField]
    private string appsLastUpdated;
    [SerializeField]
    private string appPlatformItemsLastUpdatedHumanReadable;

    [SerializeField]
    private string platformsDirectory;
    [SerializeField]
    private string platformsJsonFilePath;

    public bool getPlatformsInProgress = false;
    public bool getLicencedAppsInProgress = false;

    [SerializeField]
    private string deviceID;
    private AndroidJavaObject ca;
    private AndroidJavaObject packageManager;
    private AndroidJavaClass uriClass;
    private string ACTION_VIEW;
    private int FLAG_ACTIVITY_NEW_TASK;
    private int FLAG_GRANT_READ_URI_PERMISSION;

    //---------------------------------------------------------------------
    void Awake()
    {
        // Set unconditionally, so the most recently awakened instance is the one other scripts
        // reach.
        Instance = this;

        // Make sure directory to store platform information is created in the persistant data path
        platformsDirectory = Path.Combine(Application.persistentDataPath, "platforms");
        // Check if it exists and if not, create it
        if (!Directory.Exists(platformsDirectory))
        {
            Directory.CreateDirectory(platformsDirectory);
        }

        // Platform data is shared by all users on the device, while apps and items are stored
        // under the username.
        platformsJsonFilePath = Path.Combine(Application.persistentDataPath, "platforms.json");
        
        // Create java objects that we'll need for opening the apk
        AndroidJavaClass activityClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        ca = activityClass.GetStatic<AndroidJavaObject>("currentActivity");
        packageManager = ca.Call<AndroidJavaObject>("getPackageManager");
        uriClass = new AndroidJavaClass("android.net.Uri");

        // create constants
        AndroidJavaClass intentObj = new AndroidJavaClass("android.content.Intent");
        ACTION_VIEW = intentObj.GetStatic<string>("ACTION_VIEW");
        FLAG_ACTIVITY_NEW_TASK = intentObj.GetStatic<int>("FLAG_ACTIVITY_NEW_TASK");
        FLAG_GRANT_READ_URI_PERMISSION = intentObj.GetStatic<int>("FLAG_GRANT_READ_URI_PERMISSION");

        AndroidJavaClass buildClass = new AndroidJavaClass("android.os.Build");
        // Used to build the signed-apk request URL in DownloadThenInstall.
        deviceID = buildClass.GetStatic<string>("SERIAL");
    }

    //---------------------------------------------------------------------
    public void ClearAll() {
        // Clear data for apps and platforms
        DeleteCachedFilesForCurrentUser();
        // The lists are cleared only after the cached apks were deleted, because the deletion
        // walks appPlatformItems.
        ClearPlatformTypes();
        ClearApps();
        ClearAppPlatformItems();

        // Clear the tabs with platform types
        PlatformTabController.Instance.ClearTabs();

        platformTypesLastUpdated = string.Empty;
        appsLastUpdated = string.Empty;
        appPlatformItemsLastUpdatedHumanReadable = string.Empty;
        // Persisting empty markers makes the next load treat every platform and app as updated and
        // download its icon again.
        SaveLastUpdated();
    }

    //---------------------------------------------------------------------
    public void SaveLastUpdated() {
        PlayerPrefs.SetString("platformTypesLastUpdated", platformTypesLastUpdated);
        PlayerPrefs.SetString("appsLastUpdated", appsLastUpdated);
        PlayerPrefs.SetString("appPlatformItemsLastUpdatedHumanReadable", appPlatformItemsLastUpdatedHumanReadable);
    }

    //---------------------------------------------------------------------
    public void LoadLastUpdated() {
        platformTypesLastUpdated = PlayerPrefs.GetString("platformTypesLastUpdated");
        appsLastUpdated = PlayerPrefs.GetString("appsLastUpdated");
        appPlatformItemsLastUpdatedHumanReadable = PlayerPrefs.GetString("appPlatformItemsLastUpdatedHumanReadable");

        UIController.Instance.refreshDatetimeText.text = appPlatformItemsLastUpdatedHumanReadable;
    }

    //---------------------------------------------------------------------
    //Becasue architecture data stored in a List, this function is used to find
    // the object with the appropriate architecture ID. Returns the object
    // if found, else null
    private AppClasses.PlatformType GetPlatformByID(int id) {
        // Returns null when no platform has this id.
        return platformTypes.Find(x => x.id == id);
    }

    //---------------------------------------------------------------------
    //Returns true if path is the base directory itself or lies inside it
    private static bool IsWithinDirectory(string baseDirectory, string path) {
        string fullBase = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        // Adding the separator before the prefix test stops a sibling from matching: with base
        // "/d/platforms", "/d/platforms2/x" is rejected while "/d/platforms/7" is accepted. Both
        // sides are trimmed first so a trailing separator on either makes no difference.
        return fullPath == fullBase || fullPath.StartsWith(fullBase + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    //---------------------------------------------------------------------
    //Clears the architecture list so that is does not contain out of date data
    private void ClearPlatformTypes() {
        platformTypes.Clear();
    }

    //---------------------------------------------------------------------
    //This function is called when a response to a request for the architecture
    // chart info has returned from the server. The response text containing
    // the JSON chart info is added to the list of architectures
    public IEnumerator OnGetPlatformTypesResponseSuccess(string responseText)
    {
        // Polled by OnGetAppPlatformItemsResponseSuccess before it links items to platforms, so
        // every exit path must reset it to false.
        getPlatformsInProgress = true;

        bool emptyResponse = false;
        //check that the response is not empty, if the response is empty it means the
        //cache is still fine and the previous response can be used
        if (responseText != string.Empty) {
            //save the response text as a json file
            File.WriteAllText(platformsJsonFilePath, responseText);
        } else {
            if (File.Exists(platformsJsonFilePath)) {
                //use cached response
                responseText = File.ReadAllText(platformsJsonFilePath);
                // Marks the data as cached. Icons are then read from disk only, and the
                // last-updated marker is left unchanged.
                emptyResponse = true;
            } else {
                Debug.Log("Warning: No response and previous response not cached");
                getPlatformsInProgress = false;
                yield break;
            }
        }

        JSONNode jsonResponse = JSON.Parse(responseText);
        ClearPlatformTypes();

        foreach (JSONNode platformTypeJsonData in jsonResponse.Children) {
            AppClasses.PlatformType newPlatformType = JsonUtility.FromJson<AppClasses.PlatformType>(platformTypeJsonData.ToString());

            string id = platformTypeJsonData.AsObject["id"];
            string iconUrl = platformTypeJsonData.AsObject["icon_url"];

            // Find or create directory for platform
            string platformDirectory = Path.Combine(platformsDirectory, id);
            // The id comes straight from the server JSON. Path.Combine returns the second argument
            // unchanged when it is rooted, and ".." segments can climb out of the base, so such
            // entries are dropped rather than given a directory outside platformsDirectory.
            if (!IsWithinDirectory(platformsDirectory, platformDirectory)) {
                Debug.Log("Warning: Skipping platform with invalid id " + id);
                continue;
            }
            
            // Determine file path
            string iconFilePath = Path.Combine(platformDirectory, "icon." + iconUrl?.Split('.').Last());
            newPlatformType.iconFile = iconFilePath;

            // Add icon
            Texture2D iconTexture = new Texture2D(2, 2);
            string platformTypeLastUpdated = platformTypeJsonData.AsObject["date_updated"];
            // The timestamps are compared as plain strings. This only orders them by time while
            // both use the fixed-width "yyyy-MM-ddTHH:mm:ss" form. An empty stored value (first
            // run, or after ClearAll) sorts before any date, so every icon is downloaded again.
            if (!emptyResponse && string.Compare(platformTypeLastUpdated, platformTypesLastUpdated) == 1) {
                if (iconUrl != null)
                {
                    // Download icon and save to file
                    WWW iconWWW = new WWW(iconUrl);
                    yield return iconWWW;

                    // Check directory exists
                    if (!Directory.Exists(platformDirectory)) {
                        Directory.CreateDirectory(platformDirectory);
                    }

                    if (iconWWW.error == null) {
                        File.WriteAllBytes(iconFilePath, iconWWW.bytes);

                        iconTexture = iconWWW.texture;
                    } else {
                        iconTexture = UIController.Instance.notLoadedTexture;
                    }
                    iconWWW.Dispose();
                }
            } else if (File.Exists(iconFilePath) && File.ReadAllBytes(iconFilePath).Count() > 0) {
                iconTexture.LoadImage(File.ReadAllBytes(iconFilePath));
            } else {
                iconTexture = UIController.Instance.notLoadedTexture;
            }
            newPlatformType.iconTexture = iconTexture;

            // Add new platform
            platformTypes.Add(newPlatformType);
        }

        if (!emptyResponse) {
            // Stored five minutes behind the fetch time so entries updated around the moment of
            // fetching still compare as newer next time. For example, a fetch at 12:00:00 UTC
            // stores "...T11:55:00". It is skipped for cached data so a cache read never moves the
            // marker forward.
            platformTypesLastUpdated = DateTime.UtcNow.AddMinutes(-5).ToString("yyyy-MM-ddTHH:mm:ss");
        }

        getPlatformsInProgress = false;
    }

    //---------------------------------------------------------------------
    //When the response to the architecture chart request is a failure, an empty JSON
    //is sent through to OnGetPlatformTypesResponseSuccess so that cached version is used
    public IEnumerator OnGetPlatformTypesResponseFailure(string responseText) {
        // An empty string is the success handler's signal to fall back to the cached JSON file.
        StartCoroutine(OnGetPlatformTypesResponseSuccess(string.Empty));
        yield break;
    }

    //---------------------------------------------------------------------
    //Becasue apps data stored in a List, this function is used to find
    // the object with the appropriate app ID. Returns the object
    // if found, else null
    private AppClasses.App GetAppByID(int id) {
        // Matches on the app field. Returns null when no app has this id.
        return apps.Find(x => x.app == id);
    }

    //---------------------------------------------------------------------
    //Clears the app list so that is does not contain out of date data
    private void ClearApps() {
        apps.Clear();
    }

    //---------------------------------------------------------------------
    //This function is called when a response to a request for the app
    // chart info has returned from the server. The response text containing
    // the JSON chart info is added to the list of apps
    public IEnumerator OnGetLicencedAppsResponseSuccess(string responseText)
    {
        // Polled by OnGetAppPlatformItemsResponseSuccess. It must be reset on every exit path, or
        // the item handler waits out its full timeout.
        getLicencedAppsInProgress = true;

        // Apps are kept per user, so switching username reads and writes a separate cache.
        string userDirectory = Path.Combine(Application.persistentDataPath, ServerAPI.Instance.username);
        string appsDirectory = Path.Combine(userDirectory, "apps");
        if (!Directory.Exists(userDirectory)) {
            Directory.CreateDirectory(userDirectory);
        }
        if (!Directory.Exists(appsDirectory)) {
            Directory.CreateDirectory(appsDirectory);
        }

        string appsJsonFilePath = Path.Combine(userDirectory, "apps.json");

        bool emptyResponse = false;
        //check that the response is not empty, if the response is empty it means the
        //cache is still fine and the previous response can be used
        if (responseText != string.Empty) {
            //save the response text as a json file
            File.WriteAllText(appsJsonFilePath, responseText);
        } else {
            if (File.Exists(appsJsonFilePath)) {
                //use cached response
                responseText = File.ReadAllText(appsJsonFilePath);
                emptyResponse = true;
            } else {
                Debug.Log("Warning: No response and previous response not cached");
                getLicencedAppsInProgress = false;
                yield break;
            }
        }
        
        JSONNode jsonResponse = JSON.Parse(responseText);

        //first clear app list
        ClearApps();

        //Create the app list by converting the JSON to a AppClasses.App and add it
        //to the list overidding the old list
        foreach (JSONNode appJsonData in jsonResponse.Children) {

            AppClasses.App newApp = JsonUtility.FromJson<AppClasses.App>(appJsonData.ToString());

            string id = appJsonData.AsObject["app"];
            string iconUrl = appJsonData.AsObject["icon_url"];

            // Find or create directory for app
            string appDirectory = Path.Combine(appsDirectory, id);
            if (!IsWithinDirectory(appsDirectory, appDirectory)) {
                Debug.Log("Warning: Skipping app with invalid id " + id);
                continue;
            }
            if (!Directory.Exists(appDirectory)) {
                Directory.CreateDirectory(appDirectory);
            }
            
            // Determine file path
            string iconFilePath = Path.Combine(appDirectory, "icon." + iconUrl?.Split('.').Last());
            newApp.iconFile = iconFilePath;

            // Add icon
            Texture2D iconTexture = new Texture2D(2, 2);
            string appLastUpdated = appJsonData.AsObject["date_updated"];
            if (!emptyResponse && string.Compare(appLastUpdated, appsLastUpdated) == 1) {
                if (iconUrl != null)
                {
                    // Download icon and save to file
                    WWW iconWWW = new WWW(iconUrl);
                    yield return iconWWW;
                    if (iconWWW.error == null) {
                        File.WriteAllBytes(iconFilePath, iconWWW.bytes);

                        iconTexture = iconWWW.texture;
                    } else {
                        iconTexture = UIController.Instance.notLoadedTexture;
                    }
                    iconWWW.Dispose();
                }
            } else if (File.Exists(iconFilePath) && File.ReadAllBytes(iconFilePath).Count() > 0) {
                iconTexture.LoadImage(File.ReadAllBytes(iconFilePath));
            } else {
                iconTexture = UIController.Instance.notLoadedTexture;
            }
            newApp.iconTexture = iconTexture;

            // Add new app
            apps.Add(newApp);
        }

        if (!emptyResponse) {
            appsLastUpdated = DateTime.UtcNow.AddMinutes(-5).ToString("yyyy-MM-ddTHH:mm:ss");
        }

        getLicencedAppsInProgress = false;
    }

    //---------------------------------------------------------------------
    //When the response to the app chart request is a failure, an empty JSON
    //is sent through to OnGetLicencedAppsResponseSuccess so that cached version is used
    public IEnumerator OnGetLicencedAppsResponseFailure(string responseText) {
        // An empty string is the success handler's signal to fall back to the cached JSON file.
        StartCoroutine(OnGetLicencedAppsResponseSuccess(string.Empty));
        yield break;
    }

    //---------------------------------------------------------------------
    //This function uses the app and architecture ID in the app-architecture mapping
    // array to update the object references (the ID fields are used to load the JSON
    // into the array.
    private void CalculatePlatformItemRelations() {
        foreach (AppClasses.AppPlatformItem item in appPlatformItems) {
            AppClasses.App app = GetAppByID(item.app);
            if (app != null) {
                item.appObject = app;
            }
            AppClasses.PlatformType platformType = GetPlatformByID(item.platform);
            if (platformType != null) {
                item.platformObject = platformType;
            }
        }
    }

    //---------------------------------------------------------------------
    //Clears the app-architecture list so that is does not contain out of date data
    private void ClearAppPlatformItems() {
        UIController.Instance.ClearAppGrid();

        appPlatformItems.Clear();
    }

    //---------------------------------------------------------------------
    //this function is called when a response to a request for the app-architecture
    // mapping chart info has returned from the server. The response text containing
    // the JSON mapping chart info is added to the arry
    public IEnumerator OnGetAppPlatformItemsResponseSuccess(string responseText)
    {
        string userDirectory = Path.Combine(Application.persistentDataPath, ServerAPI.Instance.username);
        if (!Directory.Exists(userDirectory)) {
            Directory.CreateDirectory(userDirectory);
        }

        string appPlatformItemsJsonFilePath = Path.Combine(userDirectory, "app_platform_items.json");

        bool emptyResponse = false;
        //check that the response is not empty, if the response is empty it means the
        //cache is still fine and the previous response can be used
        if (responseText != string.Empty) {
            //save the response text as a json file
            File.WriteAllText(appPlatformItemsJsonFilePath, responseText);
        } else {
            if (File.Exists(appPlatformItemsJsonFilePath)) {
                //use cached response
                responseText = File.ReadAllText(appPlatformItemsJsonFilePath);
                emptyResponse = true;
            } else {
                Debug.Log("Warning: No response and previous response not cached");
                yield break;
            }
        }
        

        JSONNode jsonResponse = JSON.Parse(responseText);
        //clear the app-architecture list 
        ClearAppPlatformItems();
        
        foreach (JSONNode jsonData in jsonResponse.Children) {
            //Create the item list by converting the JSON to a AppClasses.AppPlatformItem and add it
            //to the list overidding the old list
            AppClasses.AppPlatformItem newAppPlatformItem = JsonUtility.FromJson<AppClasses.AppPlatformItem>(jsonData.ToString());
            appPlatformItems.Add(newAppPlatformItem);
        }

        if (!emptyResponse) {
            // Local time is used here because this text is only shown to the user and never
            // compared.
            appPlatformItemsLastUpdatedHumanReadable = DateTime.Now.ToString("'Last refreshed at 'HH:mm' on 'dd/MM/yyyy");
            UIController.Instance.refreshDatetimeText.text = appPlatformItemsLastUpdatedHumanReadable;
        }
        
        // Check that the data in all the arrays is loaded, waiting if not
        int checkCount = 0;
        int maxChecks = 30;
        // Waits at most 30 × 0.1 s = 3 s for the platform and app handlers to finish. After that,
        // relations are built from whatever has loaded. An account with no licensed apps always
        // waits the full 3 s, because apps.Count stays 0.
        while ((getPlatformsInProgress || getLicencedAppsInProgress || apps.Count == 0) && checkCount < maxChecks) {
            checkCount++;
            yield return new WaitForSeconds(0.1f);
        }
        // Items whose app or platform id is not found keep whatever object reference they already
        // hold, which is none for items just parsed from JSON.
        CalculatePlatformItemRelations();
        
        PlatformTabController.Instance.Initialise();

        // This is the only place the three markers reach PlayerPrefs. A newer platform or app
        // marker is lost if the app exits before this handler completes.
        SaveLastUpdated();
    }

    //---------------------------------------------------------------------
    //When the response to the app-architecture chart request is a failure, an empty JSON
    //is sent through to OnGetAppPlatformItemsResponseSuccess so that cached version is used
    public IEnumerator OnGetAppPlatformItemsResponseFailure(string responseText) {
        // An empty string makes the success handler use the cached JSON file. The error message is
        // still shown even if the cache loads.
        StartCoroutine(OnGetAppPlatformItemsResponseSuccess(string.Empty));
        UIController.Instance.errorMessageScript.ShowMessage("Connection error", 
            "Could not connect to the server\n" +
            "Please make sure you are connected to the internet");
        yield break;
    }

    //---------------------------------------------------------------------
    public void DownloadAndInstall(AppClasses.AppPlatformItem appPlatformItem) {
        // The handle is kept on the item so StopDownloadCoroutine can stop this exact coroutine.
        appPlatformItem.downloadCoroutine = StartCoroutine(Instance.DownloadThenInstall(appPlatformItem));
    }

    //---------------------------------------------------------------------
    public void StopDownloadCoroutine(AppClasses.AppPlatformItem appPlatformItem) {
        if (appPlatformItem.downloadCoroutine != null) {
            StopCoroutine(appPlatformItem.downloadCoroutine);
        }

        // The coroutine may already have handed the item to the downloader queue, so stopping it
        // alone would not cancel the download.
        APKDownloader.Instance.CancelInQueue(appPlatformItem);

        appPlatformItem.state = Enums.AppState.to_download;
        appPlatformItem.stateChanged = true;
    }

    //---------------------------------------------------------------------
    public IEnumerator DownloadThenInstall(AppClasses.AppPlatformItem appPlatformItem) {
        // If the file already on disk is the current version, it is installed without any network
        // access.
        if (appPlatformItem.downloadedVersion == appPlatformItem.version) {
            Install(appPlatformItem);
        } else {
            // Check connection
            if (Application.internetReachability == NetworkReachability.NotReachable) {
                UIController.Instance.errorMessageScript.ShowMessage("Connection error", 
                "Could not connect to the server\n" +
                "Please make sure you are connected to the internet");
                Debug.Log("Download error: Not connected to the internet");
                yield break;
            }
            
            appPlatformItem.state = Enums.AppState.downloading;
            appPlatformItem.stateChanged = true;

            string downloadURL = appPlatformItem.url;
            // Only an empty string is rejected here. The state is reset so the detail view offers
            // the download again.
            if (downloadURL == "") {
                UIController.Instance.errorMessageScript.ShowMessage("Configuration error", 
                "This app has nothing to download\n" +
                "Please contact support to let them know");

                appPlatformItem.state = Enums.AppState.to_download;
                AppDetailView.Instance.SetCurrentState();

                Debug.Log("Download error: Nothing to download");
                yield break;
            }

            // Determine file names/locations
            string fileName = appPlatformItem.id.ToString() + ".apk";
            
            string userDirectory = Path.Combine(Application.persistentDataPath, ServerAPI.Instance.username);
            string appPlatformItemsDirectory = Path.Combine(userDirectory, "app_platform_items");
            if (!Directory.Exists(userDirectory)) {
                Directory.CreateDirectory(userDirectory);
            }
            if (!Directory.Exists(appPlatformItemsDirectory)) {
                Directory.CreateDirectory(appPlatformItemsDirectory);
            }
            string saveLocation = Path.Combine(appPlatformItemsDirectory, fileName);
            
            Dictionary<string, string> header = new Dictionary<string, string>();
            string userAgent = "Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/55.0.2883.87 Safari/537.36";
            header.Add("User-Agent", userAgent);
            header.Add("X-From-App", "1");

            // GearVR apks need building before downloading
            if (appPlatformItem.platformObject.is_gear_vr_compatible == true) {
                // Request the build
                string authToken = ServerAPI.Instance.GetAuthToken();
                header.Add("Authorization", "Token " + authToken);
                // The build is requested for this device's Build.SERIAL, read in Awake.
                string buildURL = ServerAPI.Instance.serverBaseURL + "/app/get_signed_apk/" + appPlatformItem.id + "/" + deviceID;

                appPlatformItem.state = Enums.AppState.building;
                appPlatformItem.stateChanged = true;

                WWW wwwBuild = new WWW(buildURL, null, header);
                yield return wwwBuild;

                if (wwwBuild.error != null) {
                    UIController.Instance.errorMessageScript.ShowMessage("Build error", 
                    "There was a problem during the build\n" +
                    "Please contact support to let them know");

                    Debug.Log("Build request error: " + wwwBuild.error);
                    // Removed from the download queue as well, so no stale entry is left behind
                    // for this item.
                    APKDownloader.Instance.CancelInQueue(appPlatformItem);
                    
                    appPlatformItem.state = Enums.AppState.to_download;
                    AppDetailView.Instance.SetCurrentState();
                    yield break;
                }

                // The build response body is treated as a path relative to the server base URL.
                downloadURL = ServerAPI.Instance.serverBaseURL + wwwBuild.text;
                Debug.Log(downloadURL);
            }

            // Queue download
            APKDownloader.Instance.DownloadThenInstall(downloadURL, saveLocation, appPlatformItem);
        }
    }
    
    //---------------------------------------------------------------------
    public static bool DeleteDownloadedFile(AppClasses.AppPlatformItem appPlatformItem) {
        // Check if the app has already been downloaded
        if (appPlatformItem.downloadedFile != string.Empty && File.Exists(appPlatformItem.downloadedFile)) {
            File.Delete(appPlatformItem.downloadedFile);
            appPlatformItem.downloadedFile = string.Empty;
            appPlatformItem.downloadedVersion = string.Empty;
            return true;
        }
        
        // Otherwise set locations
        string fileName = appPlatformItem.id.ToString() + ".apk";
        string userDirectory = Path.Combine(Application.persistentDataPath, ServerAPI.Instance.username);
        string appPlatformItemsDirectory = Path.Combine(userDirectory, "app_platform_items");
        string filePath = Path.Combine(appPlatformItemsDirectory, fileName);
        
        // Check if the app has already been downloaded
        if ((File.Exists(filePath)) && (File.ReadAllBytes(filePath).Count() > 0)) {
            File.Delete(filePath);
            return true;
        }

        return false;
    }

    //---------------------------------------------------------------------
    private void DeleteCachedFilesForCurrentUser() {
        //Loop through apps and delete any apk in the apps persistent data directory
        for (int i=0; i < appPlatformItems.Count; i++) {
            DeleteDownloadedFile(appPlatformItems[i]);
        }
    }

    //---------------------------------------------------------------------
    void OnApplicationQuit() {
        // Downloaded apks are removed on every quit, so each session downloads again.
        DeleteCachedFilesForCurrentUser();
    }

    //---------------------------------------------------------------------
    public bool Install(AppClasses.AppPlatformItem appPlatformItem) {
        bool success = false;

        Debug.Log("Installing App");
        try {
            string fileLocation = appPlatformItem.downloadedFile;

            // create file object
            AndroidJavaObject fileObject = new AndroidJavaObject("java.io.File", fileLocation);
            // convert to a content URI of the app's file provider, which the installer may read
            AndroidJavaObject uriObject = new AndroidJavaClass("androidx.core.content.FileProvider").CallStatic<AndroidJavaObject>("getUriForFile", ca, ca.Call<string>("getPackageName") + ".fileprovider", fileObject);

            // set intent
            AndroidJavaObject intentObject = new AndroidJavaObject("android.content.Intent", ACTION_VIEW);
            intentObject.Call<AndroidJavaObject>("setDataAndType", uriObject, "application/vnd.android.package-archive");
            intentObject.Call<AndroidJavaObject>("addFlags", FLAG_ACTIVITY_NEW_TASK);
            // Without read permission on the content URI, the package installer cannot open the
            // apk.
            intentObject.Call<AndroidJavaObject>("addFlags", FLAG_GRANT_READ_URI_PERMISSION);
            // Returning here means the installer was started, not that installation finished.
            ca.Call("startActivity", intentObject);

            Debug.Log("Install Success");

            UIController.Instance.HideAppDetail();

            success = true;
        } catch (Exception e) {
            Debug.Log("Error: " + e.Message);
        }

        return success;
    }

    //---------------------------------------------------------------------
    public string GetAppVersion(string bundleID) {
        try {
            // Throws when the package is not installed, which yields an empty string below.
            AndroidJavaObject packageInfo = packageManager.Call<AndroidJavaObject>("getPackageInfo", bundleID, 0);
            return packageInfo.Get<string>("versionName");
				 
        } catch (Exception e) {
            Debug.Log("exception" + e.Message);
        }

        return string.Empty;
    }

    //---------------------------------------------------------------------
    public void LaunchApp(AppClasses.AppPlatformItem appPlatformItem) {
        try {
            // Returns null for a package that is not installed. The first putExtra then throws,
            // and the catch only logs it.
            AndroidJavaObject launchIntent = packageManager.Call<AndroidJavaObject>("getLaunchIntentForPackage", appPlatformItem.package_name);
            
            // Pass data to subscription app using intent extras
            launchIntent.Call<AndroidJavaObject>("putExtra", "expiry", appPlatformItem.appObject.expiry_datetime);
            launchIntent.Call<AndroidJavaObject>("putExtra", "userToken", ServerAPI.Instance.GetAuthToken());
            launchIntent.Call<AndroidJavaObject>("putExtra", "username", ServerAPI.Instance.username);
            launchIntent.Call<AndroidJavaObject>("putExtra", "endpointURL", ServerAPI.Instance.endpointURL);
            launchIntent.Call<AndroidJavaObject>("putExtra", "endpointUsername", ServerAPI.Instance.endpointUsername);
            launchIntent.Call<AndroidJavaObject>("putExtra", "endpointPassword", ServerAPI.Instance.endpointPassword);
            launchIntent.Call<AndroidJavaObject>("putExtra", "homePage", ServerAPI.Instance.serverBaseURL);
            launchIntent.Call<AndroidJavaObject>("putExtra", "userID", ServerAPI.Instance.userID);
            launchIntent.Call<AndroidJavaObject>("putExtra", "company", ServerAPI.Instance.company);
            launchIntent.Call<AndroidJavaObject>("putExtra", "companyID", ServerAPI.Instance.companyID);


            ca.Call("startActivity", launchIntent);

        } catch (Exception e) {
            Debug.Log("Error: " + e.Message);
        }
    }
}
