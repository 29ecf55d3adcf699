/*
 * Sends JSON requests to a server through Unity's WWW class and hands each result to a callback as
 * a response type plus body text. Public request methods build a body, choose a relative URL and
 * whether to send the token, then call APICall, which joins the URL, sets headers and starts the
 * HandleRequest coroutine that waits for completion and classifies the result. The callbacks store
 * login and endpoint data in fields and PlayerPrefs, or pass raw text on to LoginController or
 * AppController. Authorised calls send the token stored after login, so login has to succeed
 * first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using SimpleJSON;

public class ServerAPI : MonoBehaviour {

    /// <summary>
    /// Set in Awake, so it is usable only after this component has awoken; a later instance
    /// replaces an earlier one.
    /// </summary>
    public static ServerAPI Instance { get; private set; }

    /// <summary>
    /// Prefix of every request URL; getFullURL appends serverAPIBaseURL and then the endpoint's
    /// relative path.
    /// </summary>
    public string serverBaseURL;
    
    [SerializeField]
    private string serverAPIBaseURL;
    [SerializeField]
    private string serverAPIUserAuthRelativeURL;
    [SerializeField]
    private string serverAPIXapiDetailsRelativeURL;
    [SerializeField]
    private string serverPlatformTypesRelativeURL;
    [SerializeField]
    private string serverAppsRelativeURL;
    [SerializeField]
    private string serverAppPlatformItemsRelativeURL;

    public string username;
    /// <summary>
    /// Sent in the Authorization header of authorised calls; filled from the login response or
    /// through SetAuthToken.
    /// </summary>
    [SerializeField]
    private string authToken;

    /// <summary>
    /// These six fields are filled from the xAPI details response and mirrored into PlayerPrefs
    /// under keys of the same names.
    /// </summary>
    public string endpointURL;
    public string endpointUsername;
    public string endpointPassword;
    public string userID;
    public string company;
    public string companyID;


    /// <summary>
    /// responseText is null for ClientError, PageNotFound and ParseError, and for a Success whose
    /// body could not be read but was empty.
    /// </summary>
    public delegate void RequestResponseDelegate(Enums.ResponseType responseType, string responseText);

    private void Awake() {
        Instance = this;
    }


    private string getFullURL(string relativeURL) {
        // Plain concatenation with no separators added, e.g. parts "A", "/api/" and "apps/" give
        // "A/api/apps/", so the slashes must already be in the configured values.
        string fullURL = serverBaseURL + serverAPIBaseURL + relativeURL;

        return fullURL;
    }

    /// <summary>
    /// Returns the GUID kept under the PlayerPrefs key deviceGuid, creating and saving a new one on
    /// first use so later calls return the same value.
    /// </summary>
    private string GetOrSetDeviceID() {
        Guid oGuid = new Guid();

        string strGuid = PlayerPrefs.GetString("deviceGuid");

        if (string.IsNullOrEmpty(strGuid)) {
            oGuid = System.Guid.NewGuid();
            PlayerPrefs.SetString("deviceGuid", oGuid.ToString());
        }
        else {
            oGuid = new Guid(strGuid);
        }

        return oGuid.ToString();
    }

    private IEnumerator HandleRequest(WWW request, RequestResponseDelegate onResponse) {
        // Polls once per frame, at end of frame, until the download finishes.
        while (!request.isDone) {
            yield return new WaitForEndOfFrame();
        }

        // Transport-level failures end here as ClientError with no text.
        if (!string.IsNullOrEmpty(request.error)) {
            print(request.error);
            if (onResponse != null)
                onResponse(Enums.ResponseType.ClientError, null);

            yield break;
        }

        // Without a REAL_STATUS header the response counts as 200.
        int statusCode = 200;

        if (request.responseHeaders.ContainsKey("REAL_STATUS")) {
            string[] status = request.responseHeaders["REAL_STATUS"].Split(' ');

            // Takes the first space-separated token as the code, e.g. "403 Forbidden" gives 403.
            statusCode = int.Parse(status[0]);
        }

        // Only 200 to 206 inclusive count as success.
        bool responseSuccessful = (statusCode >= 200 && statusCode <= 206);

        string responseText = string.Empty;
 
        // If reading the text throws, the catch maps the status: 404 to PageNotFound, other
        // failing codes to ParseError, a successful empty body to Success with null, and anything
        // else to ParseError.
        try {
            responseText = request.text;
        }
        catch (Exception exc) {
            if (onResponse != null) {
                if (!responseSuccessful) {
                    if (statusCode == 404) {
                        Debug.LogWarning("Page not found: " + request.url);
                        onResponse(Enums.ResponseType.PageNotFound, null);
                    }
                    else {
                        Debug.Log("Could not parse the response, request.text=" + request.text);
                        Debug.Log("Exception=" + exc.ToString());
                        onResponse(Enums.ResponseType.ParseError, null);
                    }
                }
                else if (request.text == string.Empty) {
                    onResponse(Enums.ResponseType.Success, null);
                }
                else {
                    Debug.Log("Could not parse the response, request.text=" + request.text);
                    Debug.Log("Exception=" + exc.ToString());
                    onResponse(Enums.ResponseType.ParseError, null);
                }
            }

            yield break;
        }

        // 403 gives PermissionDenied and any other failing code gives RequestError, both carrying
        // the body text.
        if (!responseSuccessful) {
            if (onResponse != null) {
                if (statusCode == 403) {
                    onResponse(Enums.ResponseType.PermissionDenied, responseText);
                }
                else {
                    onResponse(Enums.ResponseType.RequestError, responseText);
                }
            }
            
            yield break;
        }

        if (onResponse != null)
            onResponse(Enums.ResponseType.Success, responseText);

    }

    
    void APICall(Enums.RequestType requestType, string relativeURL, byte[] requestBody, RequestResponseDelegate onResponse = null, bool auth = true) {
        Dictionary<string, string> requestHeaders = new Dictionary<string, string>();
        // The enum name upper-cased, e.g. Post becomes "POST".
        requestHeaders.Add("X-UNITY-METHOD", requestType.ToString().ToUpper());
        requestHeaders.Add("Accept", "application/json");
        requestHeaders.Add("Content-Type", "application/json");
        
        if (auth) {
            // Login passes auth false, so the token is added only on calls made after one exists.
            requestHeaders.Add("Authorization", "Token " + authToken);
        }

        string fullURL = getFullURL(relativeURL);

        print("URL: " + fullURL);

        // GET callers pass the one-byte body {1} as a placeholder; it is dropped here so WWW is
        // built without post data and sends a GET, while the JSON bodies of POST calls are longer.
        if (requestBody.Length == 1) {
            requestBody = null;
        }

        WWW request = new WWW(fullURL, requestBody, requestHeaders);
        StartCoroutine(HandleRequest(request, onResponse));
    }

    public void GetAuthTokenRequest(string username, string password) {
        // Stored before the request because OnGetAuthTokenResponse saves this field to
        // PlayerPrefs.
        SetUsername(username);

        JSONObject content = new JSONObject();

        content.Add("username", username);
        content.Add("password", password);

        string deviceId = string.Empty;

        // Reads the static SERIAL field of android.os.Build through the Android Java bridge and
        // sends it as the device id.
        AndroidJavaClass androidOS = new AndroidJavaClass("android.os.Build");
        deviceId = androidOS.GetStatic<string>("SERIAL");

        content.Add("device_id", deviceId);

        byte[] body = System.Text.Encoding.Default.GetBytes(content.ToString());

        bool auth = false;

        // Sent without an Authorization header, as no token exists before login.
        APICall(Enums.RequestType.Post, serverAPIUserAuthRelativeURL, body, OnGetAuthTokenResponse, auth);
    }

    public void SetAuthToken(string authToken) {
        this.authToken = authToken;
    }

    public string GetAuthToken() {
        return this.authToken;
    }

    public void SetUsername(string username) {
        this.username = username;
    }

    void OnGetAuthTokenResponse(Enums.ResponseType responseType, string responseText) {
        if (responseType == Enums.ResponseType.Success) {
            // Expects a JSON object whose token field holds the token; it is kept in memory for
            // later calls and in PlayerPrefs with the username.
            JSONNode responseJSON = JSON.Parse(responseText);

            SetAuthToken(responseJSON["token"].Value);

            PlayerPrefs.SetString("authToken", responseJSON["token"].Value);
            PlayerPrefs.SetString("username", username);

            LoginController.Instance.OnLoginSuccess();
        }
        else {
            // Any non-Success type, including client and parse errors, is reported as a failed
            // login.
            LoginController.Instance.OnLoginFailure(); 
        }                
    }

    /// <summary>
    /// Sends the Authorization header, so a token must already be set.
    /// </summary>
    public void GetXapiDetailsRequest() {
        JSONObject content = new JSONObject();
        
        string deviceId = string.Empty;

        AndroidJavaClass androidOS = new AndroidJavaClass("android.os.Build");
        deviceId = androidOS.GetStatic<string>("SERIAL");

        content.Add("device_id", deviceId);

        byte[] body = System.Text.Encoding.Default.GetBytes(content.ToString());

        bool auth = true;

        APICall(Enums.RequestType.Post, serverAPIXapiDetailsRelativeURL, body, OnGetXapiDetailsResponse, auth);
    }

    void OnGetXapiDetailsResponse(Enums.ResponseType responseType, string responseText) {
        Debug.Log("Get xAPI details: " + responseType);

        // On failure only the log line is written, so the fields keep their earlier values.
        if (responseType == Enums.ResponseType.Success) {
            JSONNode responseJSON = JSON.Parse(responseText);

            endpointURL = responseJSON["endpoint_url"].Value;
            PlayerPrefs.SetString("endpointURL", responseJSON["endpoint_url"].Value);

            endpointUsername = responseJSON["endpoint_username"].Value;
            PlayerPrefs.SetString("endpointUsername", responseJSON["endpoint_username"].Value);

            endpointPassword = responseJSON["endpoint_password"].Value;
            PlayerPrefs.SetString("endpointPassword", responseJSON["endpoint_password"].Value);

            userID = responseJSON["user_id"].Value;
            PlayerPrefs.SetString("userID", responseJSON["user_id"].Value);
            
            company = responseJSON["company"].Value;
            PlayerPrefs.SetString("company", responseJSON["company"].Value);

            companyID = responseJSON["company_id"].Value;
            PlayerPrefs.SetString("companyID", responseJSON["company_id"].Value);
        }
    }

    public void GetPlatformTypes() {
        // Placeholder body that APICall discards.
        byte[] body = { 1 };

        bool auth = true;

        APICall(Enums.RequestType.Get, serverPlatformTypesRelativeURL, body, OnGetPlatformTypesResponse, auth);
    }

    private void OnGetPlatformTypesResponse(Enums.ResponseType responseType, string responseText) {
        if (responseType == Enums.ResponseType.Success) {
            print(responseText);            
            // The coroutine runs on this component, so it stops if this object is disabled or
            // destroyed.
            StartCoroutine(AppController.Instance.OnGetPlatformTypesResponseSuccess(responseText));
        }
        else {
            print(responseType);
            // The text passed on can be null, e.g. for ClientError.
            StartCoroutine(AppController.Instance.OnGetPlatformTypesResponseFailure(responseText));
        }
    }

    public void GetLicencedApps() {
        byte[] body = { 1 };

        bool auth = true;

        APICall(Enums.RequestType.Get, serverAppsRelativeURL, body, OnGetLicencedAppsResponse, auth);
    }

    private void OnGetLicencedAppsResponse(Enums.ResponseType responseType, string responseText) {
        if (responseType == Enums.ResponseType.Success) {
            print(responseText);
            StartCoroutine(AppController.Instance.OnGetLicencedAppsResponseSuccess(responseText));
        }
        else {
            print(responseType);
            StartCoroutine(AppController.Instance.OnGetLicencedAppsResponseFailure(responseText));
        }
    }

    public void GetAppPlatformItems() {
        byte[] body = { 1 };

        bool auth = true;

        APICall(Enums.RequestType.Get, serverAppPlatformItemsRelativeURL, body, OnGetAppPlatformItemsResponse, auth);
    }

    private void OnGetAppPlatformItemsResponse(Enums.ResponseType responseType, string responseText) {
        if (responseType == Enums.ResponseType.Success) {
            print(responseText);
            StartCoroutine(AppController.Instance.OnGetAppPlatformItemsResponseSuccess(responseText));
        }
        else {
            print(responseType);
            StartCoroutine(AppController.Instance.OnGetAppPlatformItemsResponseFailure(responseText));
        }
    }
}
