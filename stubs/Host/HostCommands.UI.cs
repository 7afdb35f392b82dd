// Host commands for the uGUI/TextMeshPro panels (the renderer's stand-in): `!ui` prints every open canvas's texts,
// buttons (with their labels) and input fields, then their counts; `!click LABEL [N]` clicks the Nth open button with that label;
// `!fill N TEXT` types TEXT into the Nth open input field and leaves it (ending the edit).
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class HostCommands
{
    private static void RegisterUI()
    {
        Add("ui", "", a =>
        {
            int buttons = 0, fields = 0;
            foreach (var canvas in UnityEngine.Object.FindObjectsOfType<Canvas>().Where(c => c.gameObject.activeInHierarchy))
            {
                Console.WriteLine("[UI] canvas " + canvas.name);
                foreach (var go in Walk(canvas.transform).Select(t => t.gameObject).Where(g => g.activeInHierarchy))
                {
                    if (go.GetComponent<Button>() != null) Console.WriteLine("[UI] button " + (++buttons) + ": " + Label(go));
                    else if (go.GetComponent<TMP_InputField>() is TMP_InputField f)
                        Console.WriteLine("[UI] field " + (++fields) + ": '" + f.text + "' (" + ((f.placeholder as TMP_Text)?.text ?? string.Empty) + ")");
                    else if (go.GetComponent<TMP_Text>() is TMP_Text t && t.text.Length > 0 && t.GetComponentInParent<Button>() == null
                             && t.GetComponentInParent<TMP_InputField>() == null)
                        Console.WriteLine("[UI] text: " + t.text.Replace("\n", " | "));
                }
            }
            Console.WriteLine("[UI] " + buttons + " button(s), " + fields + " field(s)");
        });
        Add("click", "LABEL [N]", a =>
        {
            var button = OpenUI<Button>().Where(b => Label(b.gameObject) == a[0]).Skip(a.Length > 1 ? int.Parse(a[1]) - 1 : 0).FirstOrDefault();
            if (button == null) { Console.WriteLine("[Host] No open button '" + a[0] + "'"); return; }
            Console.WriteLine("[Host] Clicked " + a[0]);
            // The listeners are called directly, so a button that is not interactable still fires.
            // A real click in Unity goes through Button, which ignores the press unless the button
            // is active and interactable.
            button.onClick.Invoke();
        });
        Add("fill", "N TEXT", a =>
        {
            var field = OpenUI<TMP_InputField>().Skip(int.Parse(a[0]) - 1).FirstOrDefault();
            if (field == null) { Console.WriteLine("[Host] No open field " + a[0]); return; }
            field.ActivateInputField();
            field.text = string.Join(" ", a.Skip(1));
            field.DeactivateInputField();
        });
    }

    private static IEnumerable<Transform> Walk(Transform t)
    {
        yield return t;
        foreach (var c in t.Cast<Transform>()) foreach (var d in Walk(c)) yield return d;
    }

    private static IEnumerable<T> OpenUI<T>() where T : Component
    {
        return UnityEngine.Object.FindObjectsOfType<Canvas>().Where(c => c.gameObject.activeInHierarchy)
            .SelectMany(c => Walk(c.transform)).Where(t => t.gameObject.activeInHierarchy)
            .Select(t => t.GetComponent<T>()).Where(x => x != null);
    }

    private static string Label(GameObject go)
    {
        return string.Join(" ", go.GetComponentsInChildren<TMP_Text>().Select(t => t.text).Where(s => s.Length > 0));
    }
}
