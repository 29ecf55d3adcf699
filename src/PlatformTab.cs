/*
 * One platform tab button that holds the platform types it filters by. Initialise stores its index
 * and platforms, sets the title and calls Activate or Deactivate. A click makes
 * PlatformTabController switch to this index and then rebuilds the app grid through UIController.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

public class PlatformTab : MonoBehaviour
{
    public List<AppClasses.PlatformType> Platforms;

    [SerializeField]
    private bool isActive;

    [SerializeField]
    private int index;

    [SerializeField]
    private TextMeshProUGUI title;

    [SerializeField]
    GameObject activeHighlightBar;

    public void Initialise(string titleString, int index, List<AppClasses.PlatformType> platforms, bool isActive = false)
    {
        this.index = index;
        Platforms = platforms;

        title.text = titleString;

        if (isActive)
        {
            Activate();
        }
        else
        {
            Deactivate();
        }
    }

    public void OnClick()
    {
        PlatformTabController.Instance.ActivateTab(index);
        UIController.Instance.ClearAppGrid();
        UIController.Instance.PopulateAppGrid();
    }

    public void Activate()
    {
        isActive = true;
        activeHighlightBar.SetActive(true);

        // Every activation of the tab titled Other, including the one during Initialise, opens the
        // incompatible-apps notice.
        if (title.text == "Other")
        {
            // Show overlay message
            UIController.Instance.errorMessageScript.ShowMessage("Incompatible Apps", "These are apps which are not compatible with your current device, but would be available on other platforms");
        }
    }

    public void Deactivate()
    {
        isActive = false;
        activeHighlightBar.SetActive(false);
    }
}
