// The host's part of a run: loads the plug-in through the loader stand-in, runs frames of the engine
// and game stand-ins, and carries out typed commands the way a player would give them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// Runs a scripted play session. Start loads the plug-in from the program's folder and begins a
    /// game. Run splits one command line into words, sends it to an input, UI, save, movement or
    /// build helper, and then advances one frame. Frames always steps the engine before the game,
    /// using a fixed time step. The hovered object is kept between Hover calls so the next hover
    /// can send it exit events, and NewGame forgets it. Bad or missing arguments are printed to the
    /// output instead of ending the session.
    /// </summary>
    public sealed class HostSession
    {
        /// <summary>
        /// Fixed step, so "wait 60" advances exactly one game second.
        /// </summary>
        public const float FrameSeconds = 1f / 60f;
        /// <summary>
        /// Numbers are parsed the same on every machine, with "1.5" meaning one and a half whatever
        /// the local settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly TextWriter output;
        private GameObject hovered;
        public List<BaseUnityPlugin> Plugins { get; private set; }

        public HostSession(TextWriter output)
        {
            this.output = output;
        }

        /// <summary>
        /// Loads the plug-in beside this program, as the loader does at engine start, then starts a
        /// new game.
        /// </summary>
        public void Start()
        {
            // The loader returns every plug-in it created from that one file. This happens before
            // the first NewGame.
            Plugins = Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "PelleRex.Starport.dll"));
            NewGame();
        }

        public void NewGame()
        {
            // The previous game's hover target is dropped, so the next Hover sends no exit events
            // to it.
            hovered = null;
            GameMain.NewGame();
            // One frame runs so the new game has ticked once before the next command.
            Frames(1);
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                EngineLoop.Step(FrameSeconds);
                GameMain.Tick();
            }
        }

        /// <summary>
        /// Carries out one command line and runs one frame after it. Returns false for quit.
        /// </summary>
        public bool Run(string line)
        {
            // A null line counts as empty, and runs of spaces give no empty words: "  click   Ok "
            // becomes ["click", "Ok"].
            string[] args = (line ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # do nothing and run no frame.
            if (args.Length == 0 || args[0].StartsWith("#")) return true;
            try
            {
                switch (args[0])
                {
                    case "quit": return false;
                    // wait runs its own count of frames and returns early, so no extra frame
                    // follows it. newgame and screen also skip the trailing frame.
                    case "wait": Frames(Int(args, 1)); return true;
                    case "newgame": NewGame(); return true;
                    // Key names are matched without regard to case, so "space" and "Space" give
                    // the same KeyCode.
                    case "key": Input.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), args[1], true)); break;
                    case "click": Click(args[1]); break;
                    // Everything after the field name becomes the text, joined by single spaces.
                    // Extra spaces in the typed text are therefore lost.
                    case "type": Find<InputField>(args[1]).text = string.Join(" ", args.Skip(2)); break;
                    case "hover": Hover(args[1]); break;
                    case "drag": Drag(args); break;
                    case "starmap": Starmap(args); break;
                    case "detail": Detail(args); break;
                    case "save": output.WriteLine(GameSave.SaveCurrentGame(args[1]) ? "saved " + args[1] : "save failed " + args[1]); break;
                    case "load": output.WriteLine(GameSave.LoadCurrentGame(args[1]) ? "loaded " + args[1] : "load failed " + args[1]); break;
                    case "screen": Screen(); return true;
                    case "enemy": output.WriteLine("enemy " + GameMain.spaceSector.AddEnemy(GameMain.mainPlayer.uPosition + Offset(args, 1))); break;
                    case "move": Move(args); break;
                    case "stop": GameMain.mainPlayer.controller.ClearMoveTarget(); break;
                    case "build": Build(args); break;
                    // An unknown command is reported and runs no frame.
                    default: output.WriteLine("unknown command: " + args[0]); return true;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException || e is InvalidOperationException)
            {
                output.WriteLine(args[0] + ": " + e.Message);
                return true;
            }

            // Every successful command except wait, newgame and screen is followed by exactly one
            // frame, so its effects have run before the next line.
            Frames(1);
            return true;
        }

        private static int Int(string[] args, int index) => int.Parse(args[index], Inv);
        private static float Float(string[] args, int index) => float.Parse(args[index], Inv);
        /// <summary>
        /// Reads three words in a row as x, y and z. For example, "enemy 10 0 -5" reads args 1 to
        /// 3.
        /// </summary>
        private static VectorLF3 Offset(string[] args, int index) => new VectorLF3(double.Parse(args[index], Inv), double.Parse(args[index + 1], Inv), double.Parse(args[index + 2], Inv));

        private static T Find<T>(string name) where T : Component
        {
            // Only objects active in the hierarchy count. When several share the name, the first
            // one FindObjectsOfType returns is used.
            T found = UnityEngine.Object.FindObjectsOfType<T>().FirstOrDefault(c => c.gameObject.name == name && c.gameObject.activeInHierarchy);
            if (found == null) throw new InvalidOperationException("no visible " + typeof(T).Name + " named " + name);
            return found;
        }

        private static GameObject FindObject(string name)
        {
            // Any object with a Transform matches, so this finds widgets that have no particular
            // component.
            return Find<Transform>(name).gameObject;
        }

        private void Click(string name)
        {
            Button button = Find<Button>(name);
            // A disabled button only prints a message, as a player could not press it. The frame
            // after the command still runs.
            if (!button.interactable) { output.WriteLine("button " + name + " is disabled"); return; }
            button.onClick.Invoke();
        }

        private void Hover(string name)
        {
            // Exit events go to the old target before enter events go to the new one, and each
            // handler gets a fresh event.
            if (hovered != null)
                foreach (IPointerExitHandler handler in hovered.GetComponents<IPointerExitHandler>()) handler.OnPointerExit(new PointerEventData(EventSystem.current));
            hovered = FindObject(name);
            foreach (IPointerEnterHandler handler in hovered.GetComponents<IPointerEnterHandler>()) handler.OnPointerEnter(new PointerEventData(EventSystem.current));
        }

        /// <summary>
        /// drag left|right|middle dx dy [widget]: holds the button and moves the mouse for one frame;
        /// over a widget, the widget gets the drag events.
        /// </summary>
        private void Drag(string[] args)
        {
            // Any word other than "right" or "middle" means the left button (0).
            int button = args[1] == "right" ? 1 : (args[1] == "middle" ? 2 : 0);
            Vector2 delta = new Vector2(Float(args, 2), Float(args, 3));
            GameObject target = args.Length > 4 ? FindObject(args[4]) : null;
            // The same event data, holding the whole delta, goes to OnDrag and OnEndDrag.
            PointerEventData data = new PointerEventData(EventSystem.current) { delta = delta, button = (PointerEventData.InputButton)button };
            // The button is held and the mouse moved for exactly one frame. After that frame the
            // button is released and the drag is ended.
            Input.SetMouseButton(button, true);
            Input.MoveMouse(delta);
            if (target != null) foreach (IDragHandler handler in target.GetComponents<IDragHandler>()) handler.OnDrag(data);
            Frames(1);
            Input.SetMouseButton(button, false);
            if (target != null) foreach (IEndDragHandler handler in target.GetComponents<IEndDragHandler>()) handler.OnEndDrag(data);
        }

        /// <summary>
        /// An unknown id makes First throw InvalidOperationException, which Run reports.
        /// </summary>
        private static StarData StarById(int id) => GameMain.galaxy.stars.First(s => s.id == id);

        private void Starmap(string[] args)
        {
            UIGame game = UIRoot.instance.uiGame;
            if (args[1] == "close") { game.CloseStarmap(); return; }
            // Without a star id the local star opens. "cluster" then clears the view star, leaving
            // the cluster view.
            game.OpenStarmap(args.Length > 2 ? StarById(Int(args, 2)) : GameMain.localStar);
            if (args[1] == "cluster") game.starmap.SetViewStar(null);
        }

        private void Detail(string[] args)
        {
            UIGame game = UIRoot.instance.uiGame;
            if (args[1] == "close") { game.ClosePlanetDetail(); return; }
            PlanetData planet = args.Length > 2 ? GameMain.galaxy.PlanetById(Int(args, 2)) : GameMain.localPlanet;
            // Thrown when neither an id nor a local planet gives a planet, so Run prints the
            // reason.
            if (planet == null) throw new InvalidOperationException("no planet to show");
            game.OpenPlanetDetail(planet);
        }

        /// <summary>
        /// move walk|fly|sail dx dy dz: heads for the point at that universe offset from the player.
        /// </summary>
        private void Move(string[] args)
        {
            EMovementState mode = (EMovementState)Enum.Parse(typeof(EMovementState), args[1], true);
            // The target is the player's universe position plus the offset. For example, "move fly
            // 0 100 0" aims 100 units along y.
            GameMain.mainPlayer.controller.SetMoveTarget(GameMain.mainPlayer.uPosition + Offset(args, 2), mode);
        }

        /// <summary>
        /// build click|path|addon|inserter itemId x y z (a point in the local planet's frame), build to x y z
        /// (drags the held tool's cursor there), or build release.
        /// </summary>
        private void Build(string[] args)
        {
            PlayerAction_Build action = GameMain.mainPlayer.controller.actionBuild;
            if (args[1] == "release") { action.ReleaseTool(); return; }
            // "to" only moves the held tool's cursor and keeps the tool.
            if (args[1] == "to") { action.MoveCursor(new Vector3(Float(args, 2), Float(args, 3), Float(args, 4))); return; }
            ItemProto item = LDB.items.Select(Int(args, 2));
            if (item == null) throw new InvalidOperationException("no item " + args[2]);
            // The tool kind is passed through unchecked here. HoldTool throws ArgumentException
            // for an unknown kind, which Run reports.
            action.HoldTool(args[1], item, new Vector3(Float(args, 3), Float(args, 4), Float(args, 5)));
        }

        /// <summary>
        /// Prints what a player sees: the visible UI texts and the notice drawn on screen.
        /// </summary>
        private void Screen()
        {
            output.WriteLine("-- screen --");
            // A text prints only if it is active, its component is enabled and it has text. Line
            // breaks become " | " so each text stays on one output line.
            foreach (Text text in UnityEngine.Object.FindObjectsOfType<Text>())
                if (text.gameObject.activeInHierarchy && text.enabled && !string.IsNullOrEmpty(text.text))
                    output.WriteLine(text.gameObject.name + ": " + text.text.Replace("\n", " | "));
            foreach (string label in GUI.FrameLabels) output.WriteLine("notice: " + label.Replace("\n", " | "));
            output.WriteLine("-- end --");
        }
    }
}
