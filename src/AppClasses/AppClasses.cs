/*
 * Plain serializable data holders. PlatformType and App describe a platform and an app, and
 * AppPlatformItem links them by id. AppPlatformItem also carries the runtime download and install
 * state that APKDownloader writes.
 */
using UnityEngine;

namespace AppClasses
{
    [System.Serializable]
    public class PlatformType
    {
        public string name;
        public int id;
        public string icon_url;
        public bool is_android_compatible;
        public bool is_gear_vr_compatible;
        public bool is_ios_compatible;
        public bool is_installable;


        public string iconFile;
        public Texture2D iconTexture;
    }

    [System.Serializable]
    public class App
    {
        public string name;
        public int app;
        public string icon_url;
        public string description;
        public string expiry_datetime;

        public string iconFile;
        public Texture2D iconTexture;
    }


    [System.Serializable]
    public class AppPlatformItem
    {
        public int id;
        public int app;
        public int platform;
        public string url;
        public string url_link;
        public string package_name;
        public string version;
        public string version_note;
        
        /// <summary>
        /// The download flow sets state, stateChanged, downloadedVersion, downloadedFile,
        /// downloadUrl and downloadProgress. downloadUrl is set when a download is queued and
        /// cleared to null when it completes.
        /// </summary>
        public Enums.AppState state;
        public bool stateChanged;
        public Coroutine downloadCoroutine;
        public string downloadedVersion;
        public string downloadedFile;
        public string downloadUrl;
        public string description;
        public int downloadProgress;

        public App appObject;
        public PlatformType platformObject;

    }

}
