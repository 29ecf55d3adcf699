/*
 * Drives the app list screen: it rebuilds a grid of app items filtered by the active platform tab,
 * starts the server requests that refresh the data, shows or hides a detail view and handles the
 * back key. Data comes from the AppController, ServerAPI and PlatformTabController singletons, so
 * they must be awake before these methods run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using LargeFileDownloader;
using SimpleJSON;
using TMPro;

public class UIController : MonoBehaviour {

    public static UIController Instance { get; private set; }

    [SerializeField]
    private GameObject prefabAppGridItem;
    [SerializeField]
    private GameObject appGridContent;
    public TextMeshProUGUI refreshDatetimeText;
    public List<GameObject> appGridItems;

    public Texture2D notLoadedTexture;

    [SerializeField]
    private GameObject appDetail;

    [SerializeField]
    private TextMeshProUGUI logoutText;

    public ErrorMessage errorMessageScript;

    private void Awake() {
        Instance = this;
    }

    // Use this for initialization
    void Start () {
        Screen.fullScreen = false;
    }

    // Update is called once per frame
    void Update () {
        // On Android the back button arrives as Escape; it closes the detail view first and quits
        // only from the grid.
        if (Input.GetKeyDown(KeyCode.Escape)) {
            if (appDetail.activeSelf) {
                HideAppDetail();
            }
            else {
                Application.Quit();
            }
        }
    }

    public void ClearAppGrid() {
        // Destroy takes effect at the end of the frame; the list is cleared at once so old entries
        // are not kept with new ones.
        for (int i = 0; i < appGridItems.Count; i++) {
            Destroy(appGridItems[i]);
        }

        appGridItems.Clear();
    }

    /// <summary>
    /// Appends without clearing, so ClearAppGrid has to run first or items repeat.
    /// </summary>
    public void PopulateAppGrid() {
        foreach (AppClasses.AppPlatformItem appPlatformItem in AppController.Instance.appPlatformItems) {
            List<AppClasses.PlatformType> platforms = PlatformTabController.Instance.GetActiveTab().Platforms;

            // Contains uses PlatformType equality; items whose platform is not in the active tab
            // get no grid entry.
            if (platforms.Contains(appPlatformItem.platformObject)) {
                GameObject appGridItem = Instantiate(prefabAppGridItem);
                appGridItem.transform.SetParent(appGridContent.transform);
                // SetParent keeps world scale by default, which changes local scale under a scaled
                // canvas; resetting to one keeps the prefab's size.
                appGridItem.transform.localScale = Vector3.one;

                appGridItem.GetComponent<AppGridItem>().Initialise(appPlatformItem);

                appGridItems.Add(appGridItem);
            }
        }
    }

    public void LoadAppData() {
        if (Application.internetReachability == NetworkReachability.NotReachable) {
            // Offline, the three success handlers get empty text instead of server data.
            StartCoroutine(AppController.Instance.OnGetPlatformTypesResponseSuccess(string.Empty));
            StartCoroutine(AppController.Instance.OnGetLicencedAppsResponseSuccess(string.Empty));
            StartCoroutine(AppController.Instance.OnGetAppPlatformItemsResponseSuccess(string.Empty));
        }
        else {
            RefreshAppGrid();
        }
    }

    public void RefreshAppGrid() {
        AppController.Instance.getPlatformsInProgress = true;
        AppController.Instance.getLicencedAppsInProgress = true;

        // The four requests run as separate coroutines, so their responses can arrive in any
        // order.
        ServerAPI.Instance.GetXapiDetailsRequest();
        ServerAPI.Instance.GetPlatformTypes();
        ServerAPI.Instance.GetLicencedApps();
        ServerAPI.Instance.GetAppPlatformItems();
    }

    public void ShowAppDetail(AppClasses.AppPlatformItem appPlatformItem) {
        appDetail.GetComponent<AppDetailView>().Initialise(appPlatformItem);

        appDetail.SetActive(true);
    }

    public void HideAppDetail() {
        appDetail.SetActive(false);
    }

    public void SetLogoutText() {
        // Falls back to plain "Logout" when the username is empty.
        if (ServerAPI.Instance.username != string.Empty) {
            logoutText.text = "Not " + ServerAPI.Instance.username + "?\nLogout";
        }
        else {
            logoutText.text = "Logout";
        }
    }
}
