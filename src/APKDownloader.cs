/*
 * Queues file downloads through a FileDownloader and, for each download URL, keeps track of the
 * AppPlatformItem that download belongs to. DownloadThenInstall registers an item under its URL.
 * The downloader's static progress and completion events then look the item up by the event's URL,
 * update its progress or state, and drop it from the dictionary when the download finishes. A
 * successful download is passed to Update through a single pending field, and Update calls
 * AppController.Install on it the next frame. Awake must run before any other member is used,
 * because it creates the downloader and the dictionary and subscribes the handlers.
 */
using System.Collections.Generic;
using UnityEngine;
using LargeFileDownloader;
using TMPro;
using AppClasses;

public class APKDownloader : MonoBehaviour
{
    /// <summary>
    /// Set in Awake to the most recently awoken instance, so other scripts reach the downloader
    /// through this property.
    /// </summary>
    public static APKDownloader Instance { get; private set; }
    [SerializeField]
    private TextMeshProUGUI debugText;
    /// <summary>
    /// Shown in debugText by Update and overwritten by the progress and completion handlers.
    /// </summary>
    string debugMessage;
    public FileDownloader Downloader
    {
        get { return downloader; }
    }
    FileDownloader downloader;
    /// <summary>
    /// Keyed by download URL. An entry lives from DownloadThenInstall until OnDownloadComplete
    /// removes it, and the handlers use it to map an event back to its item.
    /// </summary>
    Dictionary<string, AppPlatformItem> downloadsInQueue;
    /// <summary>
    /// Holds at most one item waiting for installation, so a second success before the next Update
    /// replaces the first.
    /// </summary>
    AppPlatformItem appPlatformItemToInstall;
    private void Awake()
    {
        Instance = this;
        debugMessage = "test download";
        downloader = new FileDownloader();
        downloadsInQueue = new Dictionary<string, AppPlatformItem>();
        FileDownloader.onComplete += OnDownloadComplete;
        FileDownloader.onProgress += OnProgress;
    }

    /// <summary>
    /// A URL that is already queued is only logged, so the item passed in that second call gets no
    /// URL or file path.
    /// </summary>
    public void DownloadThenInstall(string downloadUrl, string downloadLocation, AppClasses.AppPlatformItem appPlatformItem)
    {
        if (!downloadsInQueue.ContainsKey(downloadUrl))
        {
            appPlatformItem.downloadUrl = downloadUrl;
            appPlatformItem.downloadedFile = downloadLocation;
            downloader.DownloadInQueue(downloadUrl, downloadLocation);
            downloadsInQueue.Add(downloadUrl, appPlatformItem);
            Debug.Log("Downloding: " + downloadUrl);
            Debug.Log("Downloding to: " + downloadLocation);
        }
        else
        {
            Debug.Log("Download already in queue");
        }
    }

    public bool IsInQueue(AppPlatformItem appPlatformItem)
    {
        return downloader.IsInQueue(appPlatformItem.downloadUrl);
    }

    public void CancelInQueue(AppPlatformItem appPlatformItem)
    {
        // An item that was never queued, or whose download has completed, has a null downloadUrl
        // and is skipped.
        if (appPlatformItem.downloadUrl != null)
        {
            Debug.Log("Cancelling downlod: " + appPlatformItem.downloadUrl);
            downloader.CancelInQueue(appPlatformItem.downloadUrl);
        }
    }

    void OnProgress(DownloadEvent e)
    {
        if (e.status == DownloadStatus.IN_PROGRESS)
        {
            string progress = e.progress.ToString();
            string fileUrl = e.fileURL.ToString();
            AppPlatformItem appPlatformItem = null;
            // An event for a URL not queued here still updates debugMessage but changes no item.
            if (downloadsInQueue.TryGetValue(fileUrl, out appPlatformItem))
            {
                appPlatformItem.downloadProgress = e.progress;
            }
            debugMessage = "Download progress: " + progress + " (" + fileUrl + ")";
        }
    }

    void OnDownloadComplete(DownloadEvent e)
    {
        string fileUrl = e.fileURL.ToString();
        AppPlatformItem appPlatformItem = null;
        downloadsInQueue.TryGetValue(fileUrl, out appPlatformItem);
        // A completion that was not cancelled and did not reach progress 100 is treated as
        // incomplete. An ERROR at 40, or even a SUCCESS at 99, becomes IN_PROGRESS and falls into
        // the connection message below. So the ERROR branch runs only at progress 100.
        if (e.progress != 100 && e.status != DownloadStatus.CANCEL)
        {
            e.status = DownloadStatus.IN_PROGRESS;
        }
        if (e.status == DownloadStatus.SUCCESS)
        {
            //sucess
            debugMessage = "Download success (" + fileUrl + ")";
            Debug.Log(debugMessage);
            if (appPlatformItem != null)
            {
                // Items with a url_link are marked external instead of downloaded, but both are
                // still passed on for installation.
                if (string.IsNullOrEmpty(appPlatformItem.url_link))
                {
                    appPlatformItem.state = Enums.AppState.downloaded;
                }
                else
                {
                    appPlatformItem.state = Enums.AppState.external;
                }
                appPlatformItem.stateChanged = true;
                appPlatformItem.downloadedVersion = appPlatformItem.version;
                appPlatformItemToInstall = appPlatformItem; //we have to do installation on main thread
            }
        }
        else if (e.status == DownloadStatus.CANCEL)
        {
            debugMessage = "Download cancelled (" + fileUrl + ")";
            Debug.Log(debugMessage);
            if (appPlatformItem != null)
            {
                appPlatformItem.state = Enums.AppState.to_download;
                AppDetailView.Instance.setCurrentState = true;
            }
        }
        else if (e.status == DownloadStatus.ERROR)
        {
            if (e.error != null)
            {
                debugMessage = "Download failed with error : " + e.error.ToString() + " (" + fileUrl + ")";
                Debug.Log(debugMessage);
            }
            UIController.Instance.errorMessageScript.ShowMessage("Download error", "There was a problem with saving the app on your device\nPlease make sure you have enough space on your device");

            if (appPlatformItem != null)
            {
                appPlatformItem.state = Enums.AppState.to_download;
                AppDetailView.Instance.setCurrentState = true;
            }
        }
        else if (e.status == DownloadStatus.IN_PROGRESS)
        {
            if (e.error != null)
            {
                debugMessage = "Download failed with error : " + e.error.ToString() + " (" + fileUrl + ")";
                Debug.Log(debugMessage);
            }
            UIController.Instance.errorMessageScript.ShowMessage("Download error", "The download did not complete\nPlease make sure you are on a stable internet connection");
            if (appPlatformItem != null)
            {
                appPlatformItem.state = Enums.AppState.to_download;
                AppDetailView.Instance.setCurrentState = true;
            }
        }
        // Reset on every outcome, so IsInQueue and CancelInQueue no longer treat this item as
        // downloading. Once the entry is removed below, the same URL can be queued again.
        if (appPlatformItem != null)
        {
            appPlatformItem.downloadUrl = null;
            appPlatformItem.downloadProgress = 0;
        }
        downloadsInQueue.Remove(fileUrl);
    }

    private void Update()
    {
        // Unity's object bool check skips a text field that is unassigned or destroyed.
        if (debugText)
        {
            debugText.text = debugMessage;
        }
        if (appPlatformItemToInstall != null)
        {
            AppPlatformItem api = appPlatformItemToInstall;
            // Cleared before Install, so the item is handed over once even if Install throws.
            appPlatformItemToInstall = null;
            AppController.Instance.Install(api);
        }
    }
}
