/*
 * Handles sign-in state through ServerAPI and the inspector-assigned events. On Start, a non-empty
 * authToken saved in PlayerPrefs restores the session: the token and username go to ServerAPI, the
 * success event fires, and the saved endpoint, user and company fields are then copied in. Login
 * sends the typed credentials to ServerAPI.GetAuthTokenRequest. Logout blanks the token and
 * username in both ServerAPI and PlayerPrefs and fires onLogout.
 */
using UnityEngine;
using UnityEngine.UI;

public class LoginController : MonoBehaviour
{
    public InputField usernameInput;
    public InputField passwordInput;

    [SerializeField]
    private Button.ButtonClickedEvent onLoginSuccess;
    [SerializeField]
    private Button.ButtonClickedEvent onLoginFailure;
    [SerializeField]
    private Button.ButtonClickedEvent onLogout;

    public static LoginController Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void Start()
    {
        string authToken = PlayerPrefs.GetString("authToken");
        string username = PlayerPrefs.GetString("username");

        if (authToken != string.Empty)
        {
            ServerAPI.Instance.SetAuthToken(authToken);
            ServerAPI.Instance.SetUsername(username);
            // Listeners of onLoginSuccess run before the endpoint, user and company fields below
            // are restored.
            OnLoginSuccess();

            ServerAPI.Instance.endpointURL = PlayerPrefs.GetString("endpointURL");
            ServerAPI.Instance.endpointUsername = PlayerPrefs.GetString("endpointUsername");
            ServerAPI.Instance.endpointPassword = PlayerPrefs.GetString("endpointPassword");

            ServerAPI.Instance.userID = PlayerPrefs.GetString("userID");

            ServerAPI.Instance.company = PlayerPrefs.GetString("company");
            ServerAPI.Instance.companyID = PlayerPrefs.GetString("companyID");
        }
    }

    public void Login()
    {
        ServerAPI.Instance.GetAuthTokenRequest(usernameInput.text, passwordInput.text);
    }

    public void Logout()
    {
        // Endpoint, user and company values stay in PlayerPrefs; only the token, whose emptiness
        // Start checks, and the username are cleared.
        ServerAPI.Instance.SetAuthToken(string.Empty);
        ServerAPI.Instance.SetUsername(string.Empty);
        PlayerPrefs.SetString("authToken", string.Empty);
        PlayerPrefs.SetString("username", string.Empty);
        onLogout.Invoke();
    }

    public void OnLoginSuccess()
    {
        onLoginSuccess.Invoke();
    }

    public void OnLoginFailure()
    {
        onLoginFailure.Invoke();
    }
}
