/*
 * Modal error panel: ShowMessage fills the title and message and activates the object, while
 * CloseMessage clears both texts and hides it.
 */
using UnityEngine;
using TMPro;

public class ErrorMessage : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI errorTitle;

    [SerializeField]
    TextMeshProUGUI errorMessage;

    public void ShowMessage(string title, string message)
    {
        // Only an exact empty string gets the default text; null is passed through unchanged.
        if (title == string.Empty)
        {
            title = "There was a problem";
        }

        if (message == string.Empty)
        {
            message = "Please try again in a minute\nContact support if the issue persists";
        }

        errorTitle.text = title;
        errorMessage.text = message;
        gameObject.SetActive(true);
    }

    public void CloseMessage()
    {
        errorTitle.text = string.Empty;
        errorMessage.text = string.Empty;
        gameObject.SetActive(false);
    }

}
