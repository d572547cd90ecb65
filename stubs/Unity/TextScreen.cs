// Stand-in for the Unity player's screen and input: the screen is text (one printed line per label change and
// per object shown or hidden) and the user types commands that act on objects by name or path:
//   click NAME | type NAME TEXT | toggle NAME on|off | select NAME INDEX | key KEYCODE | hold KEYCODE on|off
//   axis NAME VALUE | mouse X Y | wait SECONDS | show | quit
// Also where the project's folders are found (Resources folders, StreamingAssets). Not Unity.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UnityStandIn
{
    public static class Project
    {
        static string root;
        /// <summary>The repository folder: the one holding Moxi.csproj, above the running program.</summary>
        public static string Root
        {
            get
            {
                if (root != null) return root;
                for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                    if (File.Exists(Path.Combine(d.FullName, "Moxi.csproj"))) return root = d.FullName;
                return root = Directory.GetCurrentDirectory();
            }
            set => root = value;
        }
        static string[] Parts => Directory.GetDirectories(Root, "00*");
        public static IEnumerable<string> ResourceFolders =>
            Parts.SelectMany(p => Directory.GetDirectories(p, "Resources", SearchOption.AllDirectories)).OrderBy(p => p);
        /// <summary>The one StreamingAssets folder among the parts.</summary>
        public static string StreamingAssets =>
            Parts.SelectMany(p => Directory.GetDirectories(p, "StreamingAssets", SearchOption.AllDirectories)).FirstOrDefault()
            ?? Path.Combine(Root, "StreamingAssets");
    }

    public static class TextScreen
    {
        static readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
        static readonly List<string> guiClicks = new List<string>();
        static float waitUntil;
        static bool inputClosed;
        public static bool Typing { get; private set; }
        /// <summary>Where the screen's lines go (stdout).</summary>
        public static TextWriter Out = Console.Out;

        static string Label(Component c) => Engine.Label(c.gameObject);

        // what changed on the screen since the last flush: printed once, with its net change, at the end of the frame
        static readonly List<object> order = new List<object>();
        static readonly Dictionary<object, (string kind, string before, string after, object who)> changes = new Dictionary<object, (string, string, string, object)>();

        static void Changed(object key, string kind, string before, string after, object who)
        {
            if (Engine.Loading) return;
            lock (changes)
            {
                if (changes.TryGetValue(key, out var c)) changes[key] = (kind, c.before, after, who);
                else { changes[key] = (kind, before, after, who); order.Add(key); }
            }
        }

        internal static void TextChanged(Component c, string before, string text) => Changed(c, "text", before, text, c);
        internal static void SpriteChanged(Component c, string before, string sprite) => Changed(c, "image", before, sprite, c);

        /// <summary>Prints the net changes since the last flush.</summary>
        public static void Flush()
        {
            lock (changes)
            {
                foreach (var key in order)
                {
                    var c = changes[key];
                    if (c.before == c.after) continue;
                    if (c.kind == "active")
                    {
                        var g = (GameObject)c.who;
                        Out.WriteLine($"[{(c.after == "on" ? "show" : "hide")}] {Engine.Label(g)}");
                    }
                    else Out.WriteLine($"[{c.kind}] {Label((Component)c.who)}: {c.after}");
                }
                order.Clear();
                changes.Clear();
            }
        }

        internal static void Reset() { lock (changes) { order.Clear(); changes.Clear(); } }

        static TextScreen()
        {
            Engine.ActiveChanged += (g, on) => Changed(g, "active", on ? "off" : "on", on ? "on" : "off", g);
            Engine.FrameEnded += Flush;
        }

        internal static bool GuiClicked(string label)
        {
            if (!guiClicks.Contains(label)) return false;
            guiClicks.Remove(label);
            return true;
        }

        /// <summary>The player's loop: frames at the target frame rate, commands from stdin, until quit or the end of input.</summary>
        public static void Run(TextReader input)
        {
            var reader = new System.Threading.Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null) commands.Enqueue(line);
                inputClosed = true;
            }) { IsBackground = true };
            reader.Start();
            while (!Engine.QuitRequested)
            {
                Engine.RunFor(1f / 30, () => Pending);
                // one command a frame, as a user's clicks come
                if (Time.time >= waitUntil && commands.TryDequeue(out var cmd)) { Execute(cmd); Engine.Frame(); }
                if (inputClosed && commands.IsEmpty && Time.time >= waitUntil) Engine.Quit();
            }
        }
        static bool Pending => Time.time >= waitUntil && !commands.IsEmpty;

        /// <summary>Runs one typed command; returns false when it could not act.</summary>
        public static bool Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return true;
            Flush();
            Out.WriteLine("> " + line);
            var parts = line.Split(' ', 2);
            var verb = parts[0].ToLowerInvariant();
            var rest = parts.Length > 1 ? parts[1].Trim() : "";
            Typing = true;
            try
            {
                switch (verb)
                {
                    case "click": return Click(rest);
                    case "type": return WithArgument(rest, Type);
                    case "toggle": return WithArgument(rest, (g, v) => SetToggle(g, v == "on"));
                    case "select": return WithArgument(rest, Select);
                    case "key":
                        if (!Enum.TryParse<KeyCode>(rest, true, out var k)) return Fail("no such key: " + rest);
                        Input.Tap(k); return true;
                    case "hold":
                        var hp = rest.Split(' ');
                        if (!Enum.TryParse<KeyCode>(hp[0], true, out var hk)) return Fail("no such key: " + hp[0]);
                        Input.Hold(hk, hp.Length < 2 || hp[1] != "off"); return true;
                    case "axis":
                        var i = rest.LastIndexOf(' ');
                        if (i < 0 || !float.TryParse(rest.Substring(i + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var av)) return Fail("axis NAME VALUE");
                        Input.SetAxis(rest.Substring(0, i), av); return true;
                    case "mouse":
                        var mp = rest.Split(' ');
                        if (mp.Length != 2 || !float.TryParse(mp[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var mx)
                            || !float.TryParse(mp[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var my)) return Fail("mouse X Y");
                        Input.mousePosition = new Vector3(mx, my, 0); return true;
                    case "wait":
                        if (!float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var s)) return Fail("wait SECONDS");
                        waitUntil = Time.time + s; return true;
                    case "show": Show(); return true;
                    case "quit": Engine.Quit(); return true;
                    default: return Fail("commands: click NAME | type NAME TEXT | toggle NAME on|off | select NAME INDEX | key KEYCODE | hold KEYCODE on|off | axis NAME VALUE | mouse X Y | wait SECONDS | show | quit");
                }
            }
            finally { Typing = false; Flush(); }
        }

        static bool Fail(string message) { Out.WriteLine("! " + message); return false; }

        static bool WithArgument(string rest, Func<GameObject, string, bool> act)
        {
            // the name may hold spaces: take the longest prefix that names an object
            var words = rest.Split(' ');
            for (var n = words.Length - 1; n >= 1; n--)
            {
                var g = Target(string.Join(" ", words.Take(n)));
                if (g != null) return act(g, string.Join(" ", words.Skip(n)));
            }
            return Fail("nothing named " + words[0]);
        }

        /// <summary>An active object by path or name; among several of one name, the one with a control.</summary>
        static GameObject Target(string name)
        {
            var all = Engine.AllGameObjects(false).Where(g => g.activeInHierarchy).ToList();
            var hits = all.Where(g => Engine.Matches(g, name)).ToList();
            return hits.FirstOrDefault(g => g.GetComponent<Selectable>() != null) ?? hits.FirstOrDefault();
        }

        static bool Click(string name)
        {
            var g = Target(name);
            if (g == null)
            {
                // an immediate-mode button (GUI.Button in OnGUI) of that label, if any behaviour draws one
                if (!Engine.DrawsGui) return Fail("nothing named " + name + " is shown");
                guiClicks.Add(name);
                return true;
            }
            var b = g.GetComponent<Button>();
            if (b != null) { if (!b.IsInteractable()) return Fail(name + " is not interactable"); b.onClick.Invoke(); return true; }
            var t = g.GetComponent<Toggle>();
            if (t != null) return SetToggle(g, !t.isOn);
            return Fail(name + " has no button");
        }

        static bool SetToggle(GameObject g, bool on)
        {
            var t = g.GetComponent<Toggle>();
            if (t == null) return Fail(g.name + " has no toggle");
            if (!t.IsInteractable()) return Fail(g.name + " is not interactable");
            t.isOn = on; return true;
        }

        static bool Type(GameObject g, string text)
        {
            var f = g.GetComponent<InputField>();
            if (f != null) { if (!f.IsInteractable() || f.readOnly) return Fail(g.name + " is read-only"); f.text = text; f.onEndEdit.Invoke(text); return true; }
            var tf = g.GetComponent<TMP_InputField>();
            if (tf != null) { if (!tf.IsInteractable() || tf.readOnly) return Fail(g.name + " is read-only"); tf.text = text; tf.onEndEdit.Invoke(text); tf.onSubmit.Invoke(text); return true; }
            var s = g.GetComponent<Slider>();
            if (s != null && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) { s.value = v; return true; }
            return Fail(g.name + " takes no text");
        }

        static bool Select(GameObject g, string index)
        {
            if (!int.TryParse(index, out var i)) return Fail("select NAME INDEX");
            var d = g.GetComponent<TMP_Dropdown>();
            if (d != null) { if (!d.IsInteractable()) return Fail(g.name + " is not interactable"); d.value = i; return true; }
            var dd = g.GetComponent<Dropdown>();
            if (dd != null) { if (!dd.IsInteractable()) return Fail(g.name + " is not interactable"); dd.value = i; return true; }
            return Fail(g.name + " has no options");
        }

        /// <summary>Prints every active object that shows something, with its state.</summary>
        public static void Show()
        {
            foreach (var g in Engine.AllGameObjects(false).Where(g => g.activeInHierarchy))
            {
                var parts = new List<string>();
                foreach (var c in g.GetComponents<Component>())
                {
                    switch (c)
                    {
                        case Text t when t.enabled: parts.Add($"text \"{t.text}\""); break;
                        case TMP_Text t when t.enabled: parts.Add($"text \"{t.text}\""); break;
                        case Button b: parts.Add(b.interactable ? "button" : "button (off)"); break;
                        case Image i when i.sprite != null: parts.Add($"image {i.sprite.name}{(i.enabled ? "" : " (off)")}"); break;
                        case Toggle t: parts.Add($"toggle {(t.isOn ? "on" : "off")}"); break;
                        case TMP_Dropdown d: parts.Add($"select {d.value} of [{string.Join(", ", d.options.Select(o => o.text))}]"); break;
                        case Dropdown d: parts.Add($"select {d.value} of [{string.Join(", ", d.options.Select(o => o.text))}]"); break;
                        case InputField f: parts.Add($"input \"{f.text}\""); break;
                        case TMP_InputField f: parts.Add($"input \"{f.text}\""); break;
                        case Slider s: parts.Add($"slider {s.value}"); break;
                    }
                }
                if (parts.Count > 0) Out.WriteLine($"  {Engine.ShownPath(g)}: {string.Join(", ", parts)}");
            }
        }
    }
}
