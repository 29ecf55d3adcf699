/*
 * Builds the row of platform tabs from the platform types of AppController's items and decides
 * which types this device can run. Initialise destroys the old tabs and gives each compatible type
 * its own tab. All incompatible types are gathered into one final Other tab, the grid cells are
 * sized to share 1080 units of width, and the app grid is refreshed. activeTabIndex survives
 * rebuilds and is the index that ActivateTab and GetActiveTab use in tabButtons.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using AppClasses;
using TMPro;

public class PlatformTabController : MonoBehaviour
{
    [SerializeField]
    GameObject prefabTabButton;

    [SerializeField]
    List<PlatformTab> tabButtons;

    [SerializeField]
    int activeTabIndex = 0;

    [SerializeField]
    private TextMeshProUGUI loadingText;

    public static PlatformTabController Instance { get; private set; }

    /// <summary>
    /// Upper-case prefixes matched against the normalised device model by IsGearVRCompatibleDevice;
    /// the field is serialized, so an inspector value replaces this default.
    /// </summary>
    [SerializeField]
    string[] gearVRCompatibleCodesBeginWith = { "SAMSUNG-SM-G92", "SAMSUNG-SM-G93", "SAMSUNG-SM-G95", "SAMSUNG-SM-G96", "SAMSUNG-SM-G97", "SAMSUNG-SM-G98", "SAMSUNG-SM-G99",
                    "SAMSUNG-SM-N92", "SAMSUNG-SM-N95", "SAMSUNG-SM-N96", "SAMSUNG-SM-N97", "SAMSUNG-SM-N98", "SAMSUNG-SM-N99", 
                    "SAMSUNG-SM-A53", "SAMSUNG-SM-A73", "SAMSUNG-SM-A54", "SAMSUNG-SM-A74", "SAMSUNG-SM-A55", "SAMSUNG-SM-A75"};

    private void Awake()
    {
        Instance = this;
    }

    public void Initialise()
    {
        ClearTabs();

        // get number of platformtypes
        List<PlatformType> platformTypes = new List<PlatformType>();
        List<AppPlatformItem> appPlatformItems = new List<AppPlatformItem>();

        // Without AppController the list stays empty and no tabs are made.
        if (AppController.Instance != null)
        {
            appPlatformItems = AppController.Instance.appPlatformItems;
        }

        for (int i = 0; i < appPlatformItems.Count; i++)
        {
            // Keeps distinct types by List.Contains equality in first-seen order, which becomes
            // the tab order.
            if (!platformTypes.Contains(appPlatformItems[i].platformObject))
            {
                platformTypes.Add(appPlatformItems[i].platformObject);
            }
        }

        // Get a list of incompatible platform types
        List<PlatformType> incompatiblePlatformTypes = new List<PlatformType>();

        for (int i = 0; i < platformTypes.Count; i++)
        {
            if (!IsCompatibleWithDevice(platformTypes[i]))
            {
                incompatiblePlatformTypes.Add(platformTypes[i]);
            }
        }

        for (int i = 0; i < incompatiblePlatformTypes.Count; i++)
        {
            platformTypes.Remove(incompatiblePlatformTypes[i]);
        }

        // 1 platformTab for each platform type
        int numberOfTabs = platformTypes.Count;

        // if there are incompatible platform types, then there should be an extra tab for them
        bool hasIncompatiblePlatformTypes = false;

        if (incompatiblePlatformTypes.Count > 0)
        {
            numberOfTabs++;
            hasIncompatiblePlatformTypes = true;
        }

        // Example: two compatible types plus Other gives 3 tabs, each 360 wide and 150 high.
        float cellSize = 1080f / numberOfTabs;

        gameObject.GetComponent<GridLayoutGroup>().cellSize = new Vector2(cellSize, 150);

        // for each tab
        for (int i = 0; i < numberOfTabs; i++)
        {
            GameObject tabButton = Instantiate(prefabTabButton);
            tabButton.transform.SetParent(this.transform);
            tabButton.transform.localScale = Vector3.one;

            bool isActive = false;
            // activeTabIndex keeps its value from before the rebuild; if it is past the new tab
            // count, no tab starts active.
            if (i == activeTabIndex)
            {
                isActive = true;
            }

            // Make sure the last tab is the incompatible platform type tab
            List<PlatformType> platformList = new List<PlatformType>();
            string tabTitle;

            if (i == (numberOfTabs - 1) && hasIncompatiblePlatformTypes)
            {
                tabTitle = "Other";
                platformList = incompatiblePlatformTypes;
            }
            else
            {
                tabTitle = platformTypes[i].name;
                platformList.Add(platformTypes[i]);
            }

            PlatformTab tabButtonScript = tabButton.GetComponent<PlatformTab>();
            tabButtonScript.Initialise(tabTitle, i, platformList, isActive);
            tabButtons.Add(tabButtonScript);
        }

        // Replaces the Loading... text set by ClearTabs.
        if (numberOfTabs == 0)
        {
            loadingText.text = "You have no apps yet";
        }

        UIController.Instance.ClearAppGrid();
        UIController.Instance.PopulateAppGrid();
    }

    public void ClearTabs()
    {
        loadingText.text = "Loading...";

        for (int i = 0; i < tabButtons.Count; i++)
        {
            // Destroy takes effect at the end of the frame, and the list is cleared straight
            // after, so later lookups only see new tabs.
            Destroy(tabButtons[i].gameObject);
        }

        tabButtons.Clear();
    }

    public bool IsCompatibleWithDevice(AppClasses.PlatformType platformType)
    {
        // Android-compatible types always pass. Otherwise only types flagged is_gear_vr_compatible
        // can pass, and then only on a matching device model.
        if (!platformType.is_android_compatible)
        {
            if (platformType.is_gear_vr_compatible)
            {
                return IsGearVRCompatibleDevice();
            }

            return false;
        }

        return true;
    }

    private bool IsGearVRCompatibleDevice()
    {
        // Normalises the model for prefix matching, so "abc sm-x1" becomes "ABC-SM-X1".
        string model = SystemInfo.deviceModel.ToUpper().Replace(' ', '-');

        for (int i = 0; i < gearVRCompatibleCodesBeginWith.Length; i++)
        {
            if (model.StartsWith(gearVRCompatibleCodesBeginWith[i]))
            {
                return true;
            }
        }

        return false;
    }

    public PlatformTab GetActiveTab()
    {
        return tabButtons[activeTabIndex];
    }

    public void ActivateTab(int index)
    {
        // Deactivate current tab
        if (index != activeTabIndex)
        {
            // Only a different index deactivates the old tab, and only if that index is still
            // inside the list. The target tab is activated in every case, so clicking Other again
            // shows its notice again.
            if (tabButtons.Count > activeTabIndex && tabButtons[activeTabIndex] != null)
            {
                tabButtons[activeTabIndex].Deactivate();
            }

            activeTabIndex = index;
        }

        tabButtons[index].Activate();
    }
}
