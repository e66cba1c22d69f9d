// Stand-in for the Unity player (the host that boots the first scene, runs the frame loop and takes the
// user's input); not the engine. The screen is shown as text and the user types commands.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EltaTia.Client.Unity.App;
using EltaTia.Client.Unity.Creator;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace UnityPlayer
{
    internal static class Player
    {
        private const float FrameTime = 1f / 60f;
        private const int MaxAnimationFrames = 60 * 60;

        private const string Usage =
            "usage: UnityPlayer [--resources DIR] [--data DIR] [--editor CORE_DATA_DIR]";

        private const string Help =
            "commands:\n" +
            "  click <text> | click #n     click a button (or a text) by what it shows, or the control numbered n\n" +
            "  set <label or name> = <v>   fill a field, choose in a dropdown, set a toggle (on/off) or a slider\n" +
            "  key <name>                  press a key for one frame: space, escape, f1, v, s, y, z,\n" +
            "                              with ctrl+ and shift+ (ctrl+s, ctrl+z, ctrl+shift+z, ctrl+y)\n" +
            "  hover <object>              move the pointer onto a board object\n" +
            "  pick <object>               click a board object\n" +
            "  wait [n]                    let n frames pass (default 30), then wait for the animations\n" +
            "  show                        print the screen\n" +
            "  quit                        end the player (so does the end of the input)\n" +
            "  // ...                      a comment (in a file of commands)";

        private static bool _quit;
        private static bool _echo;
        private static AppRoot _root;
        private static readonly ScreenText View = new ScreenText();
        private static string _shown;
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        private static int Main(string[] args)
        {
            string resources = null, data = null, editor = null;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--resources" when value != null: resources = value; i++; break;
                    case "--data" when value != null: data = value; i++; break;
                    case "--editor" when value != null: editor = value; i++; break;
                    default:
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
            }
            resources = Path.GetFullPath(resources ?? Path.Combine(RepoRoot(), "003_client", "src", "Runtime", "Unity", "Resources"));
            data = Path.GetFullPath(data ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".eltatia"));
            Directory.CreateDirectory(data);

            Resources.Folder = resources;
            // These paths are assigned here from the command-line options or their defaults. In
            // the Unity player they are read-only and the engine sets them.
            Application.persistentDataPath = data;
            Application.dataPath = Path.Combine(data, "Assets");
            Application.streamingAssetsPath = Path.Combine(Application.dataPath, "StreamingAssets");
            // The build's device config names the online server: the server program on this machine, by default.
            string online = Path.Combine(Application.streamingAssetsPath, "online.json");
            if (!File.Exists(online))
            {
                Directory.CreateDirectory(Application.streamingAssetsPath);
                File.WriteAllText(online, "{ \"server\": \"ws://127.0.0.1:7777/ws\" }\n");
            }
            // The screen has a fixed size here, unlike Unity, where Screen.width and Screen.height
            // report the actual window or display and can't be assigned.
            UnityEngine.Screen.width = 1920;
            UnityEngine.Screen.height = 1080;
            Application.logMessageReceived += (message, stack, type) =>
            {
                if (type != LogType.Log) Console.Error.WriteLine($"[{type}] {message}");
            };
            Application.quitting += () => _quit = true;
            _echo = Console.IsInputRedirected;

            if (editor != null)
            {
                // As the Unity editor runs it: the workshop edits the core data folder, and the editor's bridge is there.
                Application.isEditor = true;
                AppRoot.CoreDataRootOverride = Path.GetFullPath(editor);
                AppRoot.ArtRootOverride = Path.Combine(resources, "EltaTia", "Art");
                CreatorEditorBridge.Instance = new EditorBridge(Ask);
            }
            Console.WriteLine($"resources: {resources}\ndata: {data}" + (editor != null ? $"\neditor, core data: {Path.GetFullPath(editor)}" : ""));

            // The first scene holds one object, AppRoot.
            _root = new GameObject("AppRoot").AddComponent<AppRoot>();
            Frames(3);
            Print(true);

            string line;
            while (!_quit && (line = ReadLine(runFrames: true)) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("//")) continue;
                try
                {
                    Run(line);
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is IOException)
                {
                    Console.WriteLine(e.Message);
                }
                if (!_quit) Print(false);
            }

            // Quitting ends the scene: every object is destroyed, and the preferences are written.
            EngineLoop.UnloadScene();
            PlayerPrefs.Save();
            return 0;
        }

        private static string ReadLine(bool runFrames = false)
        {
            // Between commands the engine keeps running its frames, as the real player does.
            var read = Task.Run(() => Console.In.ReadLine());
            while (runFrames && !read.IsCompleted && !_quit) Frames(1);
            string line = read.Result;
            if (line != null && _echo) Console.WriteLine("> " + line);
            return line;
        }

        /// <summary>Asks the user on the console (the editor's dialogs); the answer is the next input line.</summary>
        private static string Ask(string question)
        {
            Console.Write(question + " ");
            if (_echo) Console.WriteLine();
            return ReadLine();
        }

        private static string RepoRoot()
        {
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                    if (File.Exists(Path.Combine(dir.FullName, "EltaTia.sln"))) return dir.FullName;
            return Directory.GetCurrentDirectory();
        }

        private static void Run(string line)
        {
            int space = line.IndexOf(' ');
            string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (verb)
            {
                case "click" when rest.Length > 0: Click(rest); Settle(5); break;
                case "set" when rest.Contains('='): Set(rest); Settle(5); break;
                case "key" when rest.Length > 0: Key(rest); Settle(5); break;
                case "hover" when rest.Length > 0: MovePointer(rest); Settle(5); break;
                case "pick" when rest.Length > 0: PickObject(rest); Settle(5); break;
                case "wait": Settle(rest.Length > 0 ? int.Parse(rest) : 30); break;
                case "show": Print(true); break;
                case "quit": _quit = true; break;
                default: Console.WriteLine(Help); break;
            }
        }

        // --- frames ----------------------------------------------------------------------------

        /// <summary>Runs frames at the player's pace (60 a second).</summary>
        private static void Frames(int n)
        {
            // Each frame advances the engine by the fixed FrameTime, however long it really took.
            // The Unity player measures its frame time instead. The sleep only paces the loop to
            // real time and never changes the step.
            for (int i = 0; i < n && !_quit; i++)
            {
                var start = Clock.Elapsed;
                EngineLoop.RunFrame(FrameTime);
                var left = TimeSpan.FromSeconds(FrameTime) - (Clock.Elapsed - start);
                if (left > TimeSpan.Zero) Thread.Sleep(left);
            }
        }

        /// <summary>n frames, then more while the board animates.</summary>
        private static void Settle(int n)
        {
            Frames(n);
            for (int i = 0; i < MaxAnimationFrames && !_quit && _root != null && _root.Game != null && _root.Game.Animating; i++)
                Frames(1);
        }

        private static void Print(bool always)
        {
            string text = View.Render(Documents(), Board());
            if (!always && text == _shown) return;
            _shown = text;
            Console.WriteLine(text);
        }

        private static IEnumerable<UIDocument> Documents() =>
            _root == null ? Enumerable.Empty<UIDocument>() : _root.GetComponentsInChildren<UIDocument>();

        /// <summary>The clickable board objects: active ones with a box collider (hand cards sit under the camera, and
        /// are hit by their footprint, their collider off).</summary>
        private static IEnumerable<BoxCollider2D> Board()
        {
            var found = new List<BoxCollider2D>();
            if (_root != null) found.AddRange(_root.GetComponentsInChildren<BoxCollider2D>());
            var camera = Camera.main;
            if (camera != null) found.AddRange(camera.GetComponentsInChildren<BoxCollider2D>());
            return found.Distinct();
        }

        // --- UI --------------------------------------------------------------------------------

        private static void Click(string what)
        {
            VisualElement target = View.Find(what, ScreenText.ClickTargets);
            if (target == null)
            {
                Console.WriteLine($"nothing to click: {what}");
                return;
            }
            if (!target.enabledInHierarchy) Console.WriteLine($"({ScreenText.Describe(target)} is disabled)");
            using var click = ClickEvent.GetPooled();
            click.target = target;
            target.SendEvent(click);
        }

        private static void Set(string text)
        {
            int eq = text.IndexOf('=');
            string what = text.Substring(0, eq).Trim();
            string value = text.Substring(eq + 1).Trim();
            VisualElement target = View.Find(what, ScreenText.FieldTargets);
            switch (target)
            {
                case null:
                    Console.WriteLine($"no field: {what}");
                    break;
                case TextField field:
                    // Typed in, then the focus moves on: a delayed field commits then.
                    field.Focus();
                    field.text = value;
                    field.Blur();
                    if (field.value != field.text) field.value = field.text;
                    break;
                case IntegerField field:
                    field.Focus();
                    field.text = value;
                    field.Blur();
                    field.value = int.Parse(value);
                    break;
                case DropdownField field:
                    string choice = field.choices.FirstOrDefault(c => string.Equals(c, value, StringComparison.OrdinalIgnoreCase))
                        ?? field.choices.FirstOrDefault(c => c.StartsWith(value, StringComparison.OrdinalIgnoreCase));
                    if (choice == null) Console.WriteLine($"no choice '{value}' in: {string.Join(" | ", field.choices)}");
                    else field.value = choice;
                    break;
                case Toggle toggle:
                    toggle.value = value.ToLowerInvariant() is "on" or "true" or "yes" or "1" or "x";
                    break;
                case SliderInt slider:
                    slider.value = int.Parse(value);
                    break;
            }
        }

        // --- keyboard --------------------------------------------------------------------------

        private static void Key(string combo)
        {
            var keyboard = Keyboard.current;
            var keys = combo.ToLowerInvariant().Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(n => n == "esc" ? "escape" : n == "control" ? "ctrl" : n).ToList();
            var controls = keys.Select(n => keyboard.FindKeyOnCurrentKeyboardLayout(n)).ToList();
            if (keys.Count == 0 || controls.Contains(null))
            {
                Console.WriteLine("keys: space, escape, f1, v, s, y, z, with ctrl+ and shift+");
                return;
            }
            // Keys change state by setting isPressed directly for exactly one frame, rather than
            // through device input events as in the Input System.
            foreach (var key in controls) key.isPressed = true;
            Frames(1);
            foreach (var key in controls) key.isPressed = false;
            Frames(1);
        }

        // --- pointer on the board --------------------------------------------------------------

        private static bool MovePointer(string name)
        {
            var collider = ScreenText.FindObject(Board(), name);
            var camera = Camera.main;
            if (collider == null || camera == null)
            {
                Console.WriteLine($"no board object: {name}");
                return false;
            }
            var screen = camera.WorldToScreenPoint(collider.transform.position);
            // The pointer jumps straight to the object's screen point, with no positions in
            // between, rather than moving there over frames as input from a real mouse would.
            Mouse.current.position.value = new Vector2(screen.x, screen.y);
            Frames(2);
            return true;
        }

        private static void PickObject(string name)
        {
            if (!MovePointer(name)) return;
            var button = Mouse.current.leftButton;
            button.isPressed = true;
            Frames(2);
            button.isPressed = false;
            Frames(1);
        }
    }
}
