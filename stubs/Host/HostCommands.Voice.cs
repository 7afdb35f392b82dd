// Host commands for VoiceChat: the player's eyes and mouse on IMGUI panels and ears on the sound output.
// `!gui` prints the labels and controls the last frame laid out (numbered), `!guiclick INDEX|TEXT` clicks a button or
// toggle (TEXT: the first whose text contains it), `!guislide INDEX VALUE` sets a slider, and `!audio` prints the
// microphones and what each sound source has played.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public static partial class HostCommands
{
    private static void RegisterVoice()
    {
        Add("gui", "", a =>
        {
            var list = GUI.LastFrame;
            for (int i = 0; i < list.Count; i++) Console.WriteLine("[GUI] " + i + " " + Describe(list[i]));
            Console.WriteLine("[GUI] " + list.Count + " item(s)");
        });
        Add("guiclick", "INDEX|TEXT", a =>
        {
            var list = GUI.LastFrame;
            string text = Collapse(string.Join(" ", a));
            int index = int.TryParse(text, out var n) ? n
                : list.ToList().FindIndex(c => (c.Kind == "button" || c.Kind == "toggle") && Collapse(c.Text).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
            if (index < 0 || index >= list.Count) { Console.WriteLine("[GUI] No control " + text); return; }
            GUI.Act(index, 0f);
            Console.WriteLine("[GUI] click " + index + " " + Describe(list[index]));
        });
        Add("guislide", "INDEX VALUE", a =>
        {
            GUI.Act(int.Parse(a[0]), F(a[1]));
            Console.WriteLine("[GUI] slide " + a[0] + " to " + a[1]);
        });
        Add("audio", "", a =>
        {
            foreach (var d in Microphone.devices) Console.WriteLine("[Audio] microphone " + d + (Microphone.IsRecording(d) ? " recording" : ""));
            var sources = UnityEngine.Object.FindObjectsOfType<AudioSource>();
            foreach (var s in sources)
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[Audio] source {0} {1} rate={2} played={3} peak={4:F3} at {5}",
                    s.name, s.isPlaying ? "playing" : "stopped", s.clip != null ? s.clip.frequency : 0, s.PlayedSamples, s.PeakLevel, s.transform.position));
            Console.WriteLine("[Audio] " + sources.Length + " source(s)");
        });
    }

    private static string Collapse(string s) { return Regex.Replace(s ?? string.Empty, @"\s+", " ").Trim(); }

    private static string Describe(GUI.Control c)
    {
        string text = Collapse(c.Text.Replace("\n", " | "));
        string d = c.Kind == "toggle" ? "toggle [" + (c.On ? "x" : " ") + "] " + text
            : c.Kind == "slider" ? string.Format(CultureInfo.InvariantCulture, "slider {0:0.###} ({1:0.###}..{2:0.###})", c.Value, c.Min, c.Max)
            : c.Kind == "button" ? "button [" + text + "]"
            : c.Kind + ": " + text;
        return c.Enabled ? d : d + " (disabled)";
    }
}
