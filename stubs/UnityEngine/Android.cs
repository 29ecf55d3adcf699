// Stand-in for the Android device behind Unity's Java bridge (not Unity's code). It answers the
// Java calls that src/ makes; startActivity prints the intent where the system installer or the
// launched app would take over. The serial number and the installed packages are set by the host.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class AndroidDevice
    {
        public static string Serial = "STANDIN0001";
        // The app's own package name.
        public static string PackageName = "com.example.appstoreclient";
        // Package name to installed version.
        public static readonly Dictionary<string, string> InstalledPackages = new Dictionary<string, string>();
    }

    public class AndroidJavaException : Exception
    {
        public AndroidJavaException(string message) : base(message) { }
    }

    public class AndroidJavaObject
    {
        protected readonly string className;
        readonly Dictionary<string, object> fields = new Dictionary<string, object>();
        readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        /// <summary>
        /// Makes no Java object: only a File's path and an Intent's action and flags are recorded,
        /// and any class name is accepted, whereas Unity creates the Java object.
        /// </summary>
        public AndroidJavaObject(string className, params object[] args)
        {
            this.className = className;
            if (className == "java.io.File") fields["path"] = args[0];
            if (className == "android.content.Intent")
            {
                fields["action"] = args.Length > 0 ? args[0] : null;
                fields["flags"] = 0;
            }
        }

        /// <summary>
        /// Reads only what this stub has stored; a field it never set throws KeyNotFoundException,
        /// whereas Unity reads the Java field.
        /// </summary>
        public T Get<T>(string fieldName) => (T)fields[fieldName];

        public void Call(string methodName, params object[] args) => Call<object>(methodName, args);

        public T Call<T>(string methodName, params object[] args) => (T)Invoke(methodName, args);

        object Invoke(string methodName, object[] args)
        {
            // Only these class and method pairs answer. Any other, even one that Android has,
            // throws NoSuchMethodError here, whereas Unity would call it.
            switch (className + "." + methodName)
            {
                case "android.app.Activity.getPackageManager":
                    return new AndroidJavaObject("android.content.pm.PackageManager");
                case "android.app.Activity.getPackageName":
                    return AndroidDevice.PackageName;
                case "android.app.Activity.startActivity":
                    Console.WriteLine("startActivity: " + args[0]);
                    return null;
                case "android.content.pm.PackageManager.getPackageInfo":
                    // The flags argument is ignored, and the PackageInfo carries only versionName.
                    if (!AndroidDevice.InstalledPackages.TryGetValue((string)args[0] ?? string.Empty, out string version))
                        throw new AndroidJavaException("android.content.pm.PackageManager$NameNotFoundException: " + args[0]);
                    var info = new AndroidJavaObject("android.content.pm.PackageInfo");
                    info.fields["versionName"] = version;
                    return info;
                case "android.content.pm.PackageManager.getLaunchIntentForPackage":
                    if (!AndroidDevice.InstalledPackages.ContainsKey((string)args[0] ?? string.Empty)) return null;
                    var launch = new AndroidJavaObject("android.content.Intent", "android.intent.action.MAIN");
                    launch.fields["package"] = args[0];
                    launch.fields["flags"] = 0x10000000;
                    return launch;
                case "android.content.Intent.setDataAndType":
                    fields["data"] = args[0];
                    fields["type"] = args[1];
                    return this;
                case "android.content.Intent.addFlags":
                    fields["flags"] = (int)fields["flags"] | (int)args[0];
                    return this;
                case "android.content.Intent.putExtra":
                    extras[(string)args[0]] = args[1];
                    return this;
            }
            throw new AndroidJavaException("java.lang.NoSuchMethodError: " + className + "." + methodName);
        }

        public override string ToString()
        {
            if (className == "android.net.Uri") return (string)fields["uri"];
            if (className != "android.content.Intent") return className;
            string text = "Intent { act=" + fields["action"];
            foreach (string key in new[] { "data", "type", "package" })
            {
                if (fields.TryGetValue(key, out object value)) text += " " + key + "=" + value;
            }
            text += " flags=0x" + ((int)fields["flags"]).ToString("x8");
            if (extras.Count > 0) text += " extras={" + string.Join(", ", extras.Select(e => e.Key + "=" + e.Value)) + "}";
            return text + " }";
        }

        internal static AndroidJavaObject Uri(string uri)
        {
            var result = new AndroidJavaObject("android.net.Uri");
            result.fields["uri"] = uri;
            return result;
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className) { }

        public T GetStatic<T>(string fieldName)
        {
            switch (className + "." + fieldName)
            {
                case "com.unity3d.player.UnityPlayer.currentActivity": return (T)(object)new AndroidJavaObject("android.app.Activity");
                case "android.content.Intent.ACTION_VIEW": return (T)(object)"android.intent.action.VIEW";
                case "android.content.Intent.FLAG_ACTIVITY_NEW_TASK": return (T)(object)0x10000000;
                case "android.content.Intent.FLAG_GRANT_READ_URI_PERMISSION": return (T)(object)0x00000001;
                case "android.os.Build.SERIAL": return (T)(object)AndroidDevice.Serial;
            }
            throw new AndroidJavaException("java.lang.NoSuchFieldError: " + className + "." + fieldName);
        }

        public T CallStatic<T>(string methodName, params object[] args)
        {
            // The app's provider shares the files folder (Application.persistentDataPath) as external_files.
            if (className + "." + methodName == "androidx.core.content.FileProvider.getUriForFile")
                return (T)(object)Uri("content://" + args[1] + "/external_files/"
                    + System.IO.Path.GetRelativePath(Application.persistentDataPath, ((AndroidJavaObject)args[2]).Get<string>("path")));
            throw new AndroidJavaException("java.lang.NoSuchMethodError: " + className + "." + methodName);
        }
    }
}
