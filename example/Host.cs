// The host's part of the Unity player: runs the frames, takes the user's typed commands and prints
// the visible screen as text.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Host
{
    /// <summary>
    /// Runs at least one frame, even for zero seconds, because the time is checked only after each
    /// frame, and stops early once Engine.QuitRequested is true. With the 15 ms sleep, wait 1 runs
    /// at most about 66 frames.
    /// </summary>
    public static void RunFrames(double seconds)
    {
        Stopwatch clock = Stopwatch.StartNew();
        do
        {
            Engine.Frame();
            Thread.Sleep(15);
        }
        while (clock.Elapsed.TotalSeconds < seconds && !Engine.QuitRequested);
    }

    // Runs one command line; returns what it has to say, or null.
    public static string Execute(string line)
    {
        // The line splits into at most three words, so everything after the second word, spaces
        // and all, stays in words[2]: type Username hello world sets the text hello world. A blank
        // line, or a command whose guard fails, falls through to the help text.
        string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        switch (words.FirstOrDefault())
        {
            case "type" when words.Length >= 2:
                // Among the visible objects of that name, the first one that has an InputField is
                // used.
                InputField field = Objects(true).Where(o => Name(o) == words[1]).Select(o => o.GetComponent<InputField>()).FirstOrDefault(f => f != null);
                if (field == null) return "There is no visible field " + words[1];
                field.text = words.Length > 2 ? words[2] : string.Empty;
                return null;
            case "click" when words.Length >= 2:
                // A count that is missing or not a number means 1; a count of 0 or less makes
                // Click answer with a failure.
                return Click(words[1], words.Length > 2 && int.TryParse(words[2], out int n) ? n : 1);
            case "key" when words.Length == 2 && words[1] == "escape":
                Engine.PressKey(KeyCode.Escape);
                return null;
            case "wait" when words.Length == 2 && double.TryParse(words[1], out double seconds):
                RunFrames(seconds);
                return null;
            case "quit":
                Application.Quit();
                return null;
        }
        return "Commands: type FIELD TEXT | click NAME [N] | key escape | wait SECONDS | quit";
    }

    // Clicks the Nth visible button of that name.
    static string Click(string name, int n)
    {
        // N counts from 1 over the visible matches, in screen order.
        List<Button> visible = Objects(true).Where(o => Name(o) == name).Select(o => o.GetComponent<Button>()).Where(b => b != null).ToList();
        if (n >= 1 && n <= visible.Count)
        {
            // A handler's exception is logged and not rethrown, so the click still returns null as
            // if it had succeeded.
            try { visible[n - 1].onClick.Invoke(); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); }
            return null;
        }
        // A button of that name that is inactive, itself or through a parent, gives the hidden
        // answer instead of the no-visible-button answer.
        bool hidden = Objects(false).Any(o => Name(o) == name && o.GetComponent<Button>() != null && !o.activeInHierarchy);
        return hidden ? name + " is hidden: it cannot be clicked" : "There is no visible button " + name + (n > 1 ? " number " + n : "");
    }

    // Each active object with its text, input value, slider value and whether it is a button.
    public static string Screen()
    {
        var screen = new StringBuilder();
        // Inactive roots, and in Print inactive children, are skipped along with their whole
        // subtrees, so the lines come in the same order as Objects(true).
        foreach (GameObject root in Engine.RootObjects.Where(r => r.activeInHierarchy)) Print(root, 0, screen);
        return screen.ToString();
    }

    static void Print(GameObject go, int depth, StringBuilder screen)
    {
        screen.Append(' ', depth * 2).Append(Name(go));
        TMP_Text text = go.GetComponent<TMP_Text>();
        // Writing newlines as backslash n keeps one line per object.
        if (text != null) screen.Append(" \"").Append(text.text.Replace("\n", "\\n")).Append('"');
        InputField input = go.GetComponent<InputField>();
        if (input != null) screen.Append(" [").Append(input.text).Append(']');
        Slider slider = go.GetComponent<Slider>();
        if (slider != null) screen.Append(" ").Append(slider.value.ToString("0.00"));
        if (go.GetComponent<Button>() != null) screen.Append(" (button)");
        screen.AppendLine();
        for (int i = 0; i < go.transform.childCount; i++)
        {
            GameObject child = go.transform.GetChild(i).gameObject;
            if (child.activeInHierarchy) Print(child, depth + 1, screen);
        }
    }

    // The scene's objects in screen order, all or only the active ones.
    public static IEnumerable<GameObject> Objects(bool activeOnly)
    {
        // Roots are pushed in reverse and children from last to first, so the pops run depth-first
        // in the order Print writes them: a root, its first child's subtree, then the next child.
        // An inactive object's children are never pushed, so its whole subtree is skipped.
        var stack = new Stack<GameObject>(Engine.RootObjects.Reverse());
        while (stack.Count > 0)
        {
            GameObject go = stack.Pop();
            if (activeOnly && !go.activeInHierarchy) continue;
            yield return go;
            for (int i = go.transform.childCount - 1; i >= 0; i--) stack.Push(go.transform.GetChild(i).gameObject);
        }
    }

    /// <summary>
    /// Unity names an instantiated copy App(Clone), so this lets commands refer to a copy by its
    /// prefab's name.
    /// </summary>
    static string Name(GameObject go) => go.name.Replace("(Clone)", string.Empty);
}
