/*
 * Shows the detail panel for one AppPlatformItem and keeps its buttons and progress bar in step
 * with the item's state. Initialise fills the static texts. SetCurrentState works out the state
 * from download progress, licence expiry, device compatibility, link and installed version, then
 * sets the item's stateChanged flag. Update consumes that flag by calling UpdateUIState, which
 * picks the visible controls for the state. State and flags live on the shared AppPlatformItem, so
 * changes made to it elsewhere are picked up on the next frame, and the button handlers forward
 * that item to AppController.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using AppClasses;

public class AppDetailView : MonoBehaviour
{
    [SerializeField]
    private AppPlatformItem appPlatformItem;

    [SerializeField]
    RawImage icon;

    [SerializeField]
    TextMeshProUGUI title;

    [SerializeField]
    TextMeshProUGUI versionNumber;

    [SerializeField]
    TextMeshProUGUI description;

    [SerializeField]
    TextMeshProUGUI licenceExpiry;

    [SerializeField]
    TextMeshProUGUI incompatibleText;

    [SerializeField]
    TextMeshProUGUI linkButtonText;

    [SerializeField]
    GameObject expiryTextObject;

    [SerializeField]
    GameObject incompatibleTextObject;

    [SerializeField]
    ScrollRect scrollRect;

    [SerializeField]
    string packageName;

    [SerializeField]
    GameObject installUpdateButton;

    [SerializeField]
    TextMeshProUGUI installUpdateButtonText;

    [SerializeField]
    GameObject launchButton;

    [SerializeField]
    GameObject linkButton;

    [SerializeField]
    GameObject progressBox;

    [SerializeField]
    TextMeshProUGUI progressText;

    [SerializeField]
    Slider progressSlider;

    [SerializeField]
    GameObject progressStopButton;

    /// <summary>
    /// Setting this true makes the next Update run SetCurrentState once and then clear the flag.
    /// </summary>
    public bool setCurrentState;

    [SerializeField]
    GameObject refreshObject;

    /// <summary>
    /// True from Initialise until the next SetCurrentState; ForceRefresh polls it before showing
    /// refreshObject again.
    /// </summary>
    [SerializeField]
    bool initialising;

    /// <summary>
    /// Assigned in Awake, so it is null until this component has been awakened.
    /// </summary>
    public static AppDetailView Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    // Initialises the object and resets all coroutines
    private void OnEnable()
    {
        // Re-evaluates the state on every enable, which also clears initialising and marks the UI
        // for refresh in the next Update.
        SetCurrentState();
        // A normalized position of (1, 1) puts the scroll view at its top end.
        scrollRect.normalizedPosition = new Vector2(1, 1);

        StartCoroutine(ForceRefresh());
    }

    /// <summary>
    /// Hides refreshObject, polls every 0.01 s until initialising is false, waits for the end of
    /// the frame, then shows it again, so the object comes back only after the content has been
    /// set.
    /// </summary>
    IEnumerator ForceRefresh()
    {
        refreshObject.SetActive(false);

        while (initialising)
        {
            yield return new WaitForSeconds(0.01f);
        }

        yield return new WaitForEndOfFrame();

        refreshObject.SetActive(true);
    }

    public void SetCurrentState()
    {
        // An empty string from GetAppVersion is treated below as not installed.
        string version = AppController.Instance.GetAppVersion(packageName);

        // Set the state
        if (appPlatformItem.downloadProgress > 0)
        {
            // Any positive download progress wins over every other rule, even over building.
            appPlatformItem.state = Enums.AppState.downloading;
        }
        else if (appPlatformItem.state != Enums.AppState.building)
        {
            // Checks run in priority order: expired, incompatible, external link, then installed
            // version, while a building item keeps its state. The expiry string needs at least 19
            // characters, and Substring keeps the date and time to whole seconds, dropping any
            // fraction or zone suffix before parsing.
            if (appPlatformItem.appObject.expiry_datetime != string.Empty && System.DateTime.ParseExact(appPlatformItem.appObject.expiry_datetime.Substring(0, 19), "yyyy-MM-dd'T'HH:mm:ss", null) < System.DateTime.UtcNow)
            {
                appPlatformItem.state = Enums.AppState.expired;
            }
            else if (!PlatformTabController.Instance.IsCompatibleWithDevice(appPlatformItem.platformObject))
            {
                appPlatformItem.state = Enums.AppState.incompatible;
            }
            else if (!string.IsNullOrEmpty(appPlatformItem.url_link))
            {
                appPlatformItem.state = Enums.AppState.external;
            }
            else if (version != string.Empty)
            {
                if (version == appPlatformItem.version)
                {
                    appPlatformItem.state = Enums.AppState.installed;
                }
                else
                {
                    appPlatformItem.state = Enums.AppState.to_update;
                }

                // Once an installed version is found, this item's downloaded package is deleted
                // through AppController.
                AppController.DeleteDownloadedFile(appPlatformItem);
            }
            else if (appPlatformItem.state == Enums.AppState.installed || appPlatformItem.state == Enums.AppState.to_update)
            {
                // An item marked installed or to_update whose package no longer reports a version
                // falls back to to_download; other states such as downloaded are left as they are.
                appPlatformItem.state = Enums.AppState.to_download;
            }
        }

        // Flags the UI for refresh in the next Update and releases the wait in ForceRefresh.
        appPlatformItem.stateChanged = true;
        initialising = false;
    }

    public void Initialise(AppPlatformItem appPlatformItem)
    {
        // Raised so ForceRefresh keeps refreshObject hidden until SetCurrentState runs again.
        initialising = true;
        this.appPlatformItem = appPlatformItem;
        // packageName is the key SetCurrentState passes to AppController.GetAppVersion.
        packageName = appPlatformItem.package_name;

        // Set texts
        icon.texture = appPlatformItem.appObject.iconTexture;
        title.text = appPlatformItem.appObject.name;

        if (string.IsNullOrEmpty(appPlatformItem.version))
        {
            versionNumber.text = string.Empty;
        }
        else
        {
            versionNumber.text = "Version: " + appPlatformItem.version;
        }

        string versionNotes = "Latest version: " + appPlatformItem.version_note;
        // The description and the version notes are separated by three line breaks.
        description.text = appPlatformItem.appObject.description + "\n\n\n" + versionNotes;
       
        // convert the "2024-03-09T23:19:24.000000Z" to "2024-03-09T23:19:24" then to "09/03/2024"
        if (appPlatformItem.appObject.expiry_datetime != string.Empty)
        {
            string lastDateString = System.DateTime.ParseExact(appPlatformItem.appObject.expiry_datetime.Substring(0, 19), "yyyy-MM-dd'T'HH:mm:ss", null).ToString("dd/MM/yyyy");
            licenceExpiry.text = "Licence expires on: " + lastDateString;
        }
        else
        {
            licenceExpiry.text = string.Empty;
        }

        incompatibleText.text = "Sorry, this app is only compatible with " + appPlatformItem.platformObject.name + " devices";
    }

    private void Update()
    {
        // Consumes the flag set by SetCurrentState or by other code changing the item, so
        // UpdateUIState runs once per change.
        if (appPlatformItem.stateChanged)
        {           
            UpdateUIState();
            appPlatformItem.stateChanged = false;
        }

        if (setCurrentState)
        {
            setCurrentState = false;
            SetCurrentState();
        }

        // The progress bar is still in initial build mode when progress is first set
        if (appPlatformItem.state == Enums.AppState.building)
        {
            // While building, a positive download progress fills the bar at 0.5 per second until
            // it reaches 1 and then switches to downloading; the slow creep below still runs in
            // the same frames.
            if (appPlatformItem.downloadProgress > 0)
            {
                if (progressSlider.value < 1)
                {
                    progressSlider.value += Time.deltaTime * 0.5f;
                }
                else
                {
                    appPlatformItem.state = Enums.AppState.downloading;
                    appPlatformItem.stateChanged = true;
                }
            }

            // Without real progress the bar creeps at falling speeds and stops at 0.8. At 0.8 / 20
            // = 0.04 per second it takes 12.5 s to reach 0.5, then 4 s more at 0.025 per second to
            // reach 0.6, then 20 s more at 0.01 per second to reach 0.8.
            float speedMultiplier = 20;

            if (progressSlider.value < 0.5f)
            {
                progressSlider.value += (Time.deltaTime * 0.8f) / speedMultiplier;
            }
            else if (progressSlider.value < 0.6f)
            {
                progressSlider.value += (Time.deltaTime * 0.5f) / speedMultiplier;
            }
            else if (progressSlider.value < 0.8f)
            {
                progressSlider.value += (Time.deltaTime * 0.2f) / speedMultiplier;
            }
        }
        else
        {
            if (appPlatformItem.downloadProgress > 0)
            {
                // downloadProgress is a percentage, so 45 maps to 0.45; zero leaves the bar where
                // it is.
                progressSlider.value = (float)appPlatformItem.downloadProgress / 100;
            }
        }
    }

    public void UpdateUIState()
    {
        // Each case sets every panel and button it relies on, so the result does not depend on the
        // previous state; the stop button is only set in the building and downloading cases.
        switch (appPlatformItem.state)
        {
            case Enums.AppState.to_download:
                progressBox.SetActive(false);
                launchButton.SetActive(false);
                expiryTextObject.SetActive(false);
                incompatibleTextObject.SetActive(false);
                linkButton.SetActive(false);
                installUpdateButtonText.text = "Install";
                installUpdateButton.SetActive(true);

                progressSlider.value = 0;
                break;

            case Enums.AppState.building:
                installUpdateButton.SetActive(false);
                launchButton.SetActive(false);
                progressStopButton.SetActive(false);
                expiryTextObject.SetActive(false);
                incompatibleTextObject.SetActive(false);
                linkButton.SetActive(false);
                progressBox.SetActive(true);

                // The text reflects the queue count only at the moment the state changes and is
                // not refreshed while building continues.
                if (APKDownloader.Instance.Downloader.ItemsInQueue > 0)
                {
                    progressText.text = "Building and in download queue...";
                }
                else
                {
                    progressText.text = "Building...";
                }
                break;

            case Enums.AppState.downloading:
                installUpdateButton.SetActive(false);
                launchButton.SetActive(false);
                expiryTextObject.SetActive(false);
                incompatibleTextObject.SetActive(false);
                linkButton.SetActive(false);
                progressBox.SetActive(true);
                progressStopButton.SetActive(true);
                progressText.text = "Downloading...";
                break;

            case Enums.AppState.downloaded:
                progressBox.SetActive(false);
                launchButton.SetActive(false);
                expiryTextObject.SetActive(false);
                incompatibleTextObject.SetActive(false);
                linkButton.SetActive(false);
                installUpdateButtonText.text = "Install";
                installUpdateButton.SetActive(true);

                progressSlider.value = 0;           
                break;

            case Enums.AppState.installed:
                progressBox.SetActive(false);
                installUpdateButton.SetActive(false);
                expiryTextObject.SetActive(false);
                incompatibleTextObject.SetActive(false);
                linkButton.SetActive(false);
                launchButton.SetActive(true);

                progressSlider.value = 0;
                break;

            // An outdated install can still be launched, so both the Update and Launch buttons
            // show.
            case Enums.AppState.to_update:
                progressBox.SetActive(false);
                expiryTextObject.SetActive(false);
                incompatibleTextObject.SetActive(false);
                linkButton.SetActive(false);
                installUpdateButtonText.text = "Update";
                installUpdateButton.SetActive(true);
                launchButton.SetActive(true);

                progressSlider.value = 0;
                break;

            case Enums.AppState.expired:
                progressBox.SetActive(false);
                installUpdateButton.SetActive(false);
                launchButton.SetActive(false);
                progressSlider.value = 0;
                incompatibleTextObject.SetActive(false);
                linkButton.SetActive(false);
                expiryTextObject.SetActive(true);
                break;

            case Enums.AppState.incompatible:
                progressBox.SetActive(false);
                installUpdateButton.SetActive(false);
                launchButton.SetActive(false);
                progressSlider.value = 0;
                expiryTextObject.SetActive(false);
                linkButton.SetActive(false);
                incompatibleTextObject.SetActive(true);           
                break;

            case Enums.AppState.external:
                progressBox.SetActive(false);
                installUpdateButton.SetActive(false);
                launchButton.SetActive(false);
                progressSlider.value = 0;
                expiryTextObject.SetActive(false);
                incompatibleTextObject.SetActive(false);

                // With no direct url, OpenLink falls back to url_link, so the button is labelled
                // as a plain link.
                if (string.IsNullOrEmpty(appPlatformItem.url))
                {
                    linkButtonText.text = "Open link";
                }
                else
                {
                    linkButtonText.text = "Download from link";
                }

                linkButton.SetActive(true);
                break;
        }
    }

    /// <summary>
    /// Each button handler passes this view's item to the matching AppController method.
    /// </summary>
    public void DownloadAndInstall()
    {
        AppController.Instance.DownloadAndInstall(appPlatformItem);
    }

    public void StopDownloadCoroutine()
    {
        AppController.Instance.StopDownloadCoroutine(appPlatformItem);
    }

    public void LaunchApp()
    {
        AppController.Instance.LaunchApp(appPlatformItem);
    }

    public void OpenLink()
    {
        // url can contain a url to an apk file, or any url 
        string url = string.IsNullOrEmpty(appPlatformItem.url) ? appPlatformItem.url_link : appPlatformItem.url;

        // url is preferred over url_link. A value ending exactly in .apk (the check is
        // case-sensitive) starts DownloadAndInstall for this item, and anything else goes to
        // Application.OpenURL.
        if (url.EndsWith(".apk"))
        {
            DownloadAndInstall();
        }
        else
        {
            Application.OpenURL(url);
        }
    }
}
