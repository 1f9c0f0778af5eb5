// Stand-in for the player's screen, keyboard, mouse and window: commands on standard input, one a line, run at frame starts.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UIElements;

sealed class Devices {
    readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
    readonly List<KeyCode> pressed = new List<KeyCode>();
    float resumeAt;

    public Devices() {
        new Thread(() => {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Enqueue(line);
        }) { IsBackground = true }.Start();
    }

    public void Frame() {
        foreach (var key in pressed) Input.Release(key);
        pressed.Clear();
        // Nothing is on screen before the first frame has run.
        if (Engine.frame == 1) return;
        while (Time.realtimeSinceStartup >= resumeAt && lines.TryDequeue(out var line)) Run(line.Trim());
    }

    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    void Run(string line) {
        int space = line.IndexOf(' ');
        string verb = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1);
        switch (verb) {
            case "screen": Print(); break;
            case "click": Click(rest); break;
            case "type":
                var field = Visible().Select(v => v.element).OfType<TextField>().FirstOrDefault();
                if (field != null) field.value = rest;
                else Console.Error.WriteLine("No text field");
                break;
            case "press": Input.Hold(Key(rest)); pressed.Add(Key(rest)); break;
            case "hold": Input.Hold(Key(rest)); break;
            case "release": Input.Release(Key(rest)); break;
            case "mouse":
                var xy = rest.Split(' ');
                Input.mousePosition = new Vector3(Number(xy[0]), Number(xy[1]), 0);
                break;
            case "focus": Engine.Focus(rest == "on"); break;
            case "wait": resumeAt = Time.realtimeSinceStartup + Number(rest); break;
            case "quit": Application.Quit(); break;
            case "": break;
            default: Console.Error.WriteLine("Unknown command: " + line); break;
        }
    }

    static KeyCode Key(string name) => Enum.Parse<KeyCode>(name);

    /// <summary>Every element shown, in tree order with its depth, leaving out display:none branches.</summary>
    static IEnumerable<(VisualElement element, int depth)> Visible() {
        var documents = Engine.scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<UIDocument>()).ToArray();
        var stack = new Stack<(VisualElement, int)>(documents.Select(d => (d.rootVisualElement, 0)).Reverse());
        while (stack.Count > 0) {
            var (element, depth) = stack.Pop();
            if (element.Hidden) continue;
            yield return (element, depth);
            for (int i = element.children.Count - 1; i >= 0; i--) stack.Push((element.children[i], depth + 1));
        }
    }

    static void Print() {
        Console.WriteLine("== screen");
        foreach (var (element, depth) in Visible()) {
            string text = element switch {
                Button button => "[" + button.text + "]",
                TextElement label => label.text,
                TextField field => "<" + (field.value != "" ? field.value : field.hint) + ">",
                _ => null
            };
            if (!string.IsNullOrEmpty(text)) Console.WriteLine(new string(' ', depth * 2) + text);
        }
        Console.WriteLine("== end");
    }

    static void Click(string target) {
        int nth = 1, mark = target.LastIndexOf(" #", StringComparison.Ordinal);
        if (mark >= 0 && int.TryParse(target.Substring(mark + 2), out nth)) target = target.Substring(0, mark);
        else nth = 1;
        var shown = Visible().ToArray();
        var matches = shown.Select(v => v.element).OfType<Button>().Where(b => b.text == target
            || shown.Any(v => v.element is Label label && label.text == target && Inside(label, b))).ToArray();
        if (matches.Length >= nth) matches[nth - 1].Click();
        else Console.Error.WriteLine("No button: " + target);
    }

    static bool Inside(VisualElement element, VisualElement ancestor) {
        for (var e = element.parent; e != null; e = e.parent) if (e == ancestor) return true;
        return false;
    }
}
