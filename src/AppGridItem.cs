/*
 * Grid cell for one AppPlatformItem: Initialise shows the app's icon and name, and a click asks
 * UIController to open the detail view for the stored item.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using AppClasses;

public class AppGridItem : MonoBehaviour
{
    [SerializeField]
    private AppPlatformItem appPlatformItem;

    [SerializeField]
    RawImage icon;

    [SerializeField]
    TextMeshProUGUI title;

    public void Initialise(AppPlatformItem appPlatformItem)
    {
        this.appPlatformItem = appPlatformItem;

        icon.texture = appPlatformItem.appObject.iconTexture;
        title.text = appPlatformItem.appObject.name;
    }

    public void OnClick()
    {
        UIController.Instance.ShowAppDetail(appPlatformItem);
    }
}
