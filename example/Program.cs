// The host's part: builds the stand-in game in a game folder, loads the plug-in through the
// stand-in BepInEx loader, then runs one typed command a line, with a frame after each.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace PortalFlare.Example
{
    internal static class Program
    {
        /// <summary>
        /// Each frame moves Time forward by this many seconds, so every wait is counted in tenths.
        /// </summary>
        private const float FrameSeconds = 0.1f;
        /// <summary>
        /// Keyed by the label typed in the portal command; entries stay after unload, so load can
        /// rebuild the object from the same ZDO with whatever was written to it.
        /// </summary>
        private static readonly Dictionary<string, ZDO> Portals = new Dictionary<string, ZDO>();
        private static readonly Dictionary<string, TeleportWorld> Loaded = new Dictionary<string, TeleportWorld>();
        private static readonly Dictionary<string, Player> Players = new Dictionary<string, Player>();
        private static Minimap _map;

        private static int Main(string[] args)
        {
            // ConfigPath must be set before LoadPlugins, because the stub BaseUnityPlugin
            // constructor builds the .cfg path from it; with no argument the folder is game under
            // the working directory.
            string gameFolder = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
            Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);

            new ZDOMan(1L);
            // AddComponent runs each behaviour's Awake at once, in this order, and all of them
            // before the plug-in's Awake runs inside LoadPlugins.
            GameObject world = new GameObject("_GameMain");
            world.AddComponent<ZNet>();
            world.AddComponent<ZNetScene>();
            world.AddComponent<Game>();
            world.AddComponent<MessageHud>();
            _map = new GameObject("Minimap").AddComponent<Minimap>();
            // Sets Player.m_localPlayer before the plug-in loads.
            UsePlayer("Viking", 1L);

            Chainloader.LoadPlugins(Assembly.Load("PortalFlare"));
            Console.WriteLine("Game folder: " + gameFolder);
            // The first frame runs Start and then Update of every behaviour added so far.
            Frame();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Blank lines and lines whose first word starts with # are skipped, so a command
                // script can hold notes.
                if (words.Length == 0 || words[0].StartsWith("#"))
                {
                    continue;
                }

                // A missing label (KeyNotFoundException), a missing word
                // (IndexOutOfRangeException), a bad number (FormatException) or a bad key name
                // (ArgumentException from Enum.Parse) prints the line back after a ? and reading
                // goes on; any other exception ends the program.
                try
                {
                    Run(words, line.Trim());
                }
                catch (Exception ex) when (ex is KeyNotFoundException || ex is IndexOutOfRangeException || ex is FormatException || ex is ArgumentException)
                {
                    Console.WriteLine("? " + line.Trim() + " (" + ex.Message + ")");
                }
            }

            return 0;
        }

        private static void Run(string[] words, string line)
        {
            switch (words[0])
            {
                case "portal":
                    // Takes portal <label> <x> <z> [tag] [prefab] at height 0: portal a 10 -5 home
                    // puts a portal_wood at (10, 0, -5) tagged home.
                    ZDO zdo = ZNetScene.instance.CreatePortalZDO(words.Length > 5 ? words[5] : "portal_wood", new Vector3(Number(words[2]), 0f, Number(words[3])), words.Length > 4 ? words[4] : string.Empty);
                    Portals[words[1]] = zdo;
                    Loaded[words[1]] = ZNetScene.instance.CreateObject(zdo);
                    break;
                case "unload":
                    // The object goes but its ZDO stays in Portals, so load brings the portal back
                    // with its data.
                    UnityEngine.Object.Destroy(Loaded[words[1]].gameObject);
                    Loaded.Remove(words[1]);
                    break;
                case "load":
                    Loaded[words[1]] = ZNetScene.instance.CreateObject(Portals[words[1]]);
                    break;
                case "look":
                    Player.m_localPlayer.m_hovering = words[1] == "none" ? null : Loaded[words[1]].gameObject;
                    break;
                case "key":
                    // The key name is matched without regard to case, so key b presses B; it is
                    // down during the frame run at the end of this method.
                    Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), words[1], true));
                    break;
                case "click":
                    // Rest keeps the spaces inside the text, so click Save and close queues the
                    // whole caption.
                    GUI.QueueClick(Rest(line, 1));
                    break;
                case "type":
                    GUI.QueueText(words[1], Rest(line, 2));
                    break;
                case "slide":
                    GUI.QueueSlider(words[1], Number(words[2]));
                    break;
                case "enter":
                    Loaded[words[1]].Teleport(Player.m_localPlayer);
                    Console.WriteLine(Player.m_localPlayer.GetPlayerName() + " is at " + Player.m_localPlayer.transform.position);
                    break;
                case "player":
                    // The id counts only the first time a name is used; a later player line with
                    // that name reuses the old body and its first id.
                    UsePlayer(words[1], long.Parse(words[2], CultureInfo.InvariantCulture));
                    break;
                case "admin":
                    ZNet.instance.m_localPlayerIsAdmin = On(words[1]);
                    break;
                case "carry":
                    Player.m_localPlayer.m_carriesNonTeleportable = On(words[1]);
                    break;
                case "map":
                    SetMap(On(words[1]));
                    break;
                case "wait":
                    // Ten summed tenths come to just over 1, so wait 1 runs nine frames here and
                    // the frame after the switch makes ten, one second in all; wait 0 runs only
                    // that one.
                    for (float waited = FrameSeconds; waited < Number(words[1]); waited += FrameSeconds)
                    {
                        Frame();
                    }

                    break;
                case "screen":
                    Console.WriteLine(GUI.Screen.Count == 0 ? "(no window open)" : string.Join(Environment.NewLine, GUI.Screen));
                    break;
                case "show":
                    Show();
                    break;
                default:
                    // An unknown command is echoed and runs no frame.
                    Console.WriteLine("? " + line);
                    return;
            }

            // Every known command is followed by one frame, which is when a pressed key or a
            // queued GUI action is taken up.
            Frame();
        }

        private static void Frame()
        {
            Engine.Frame(FrameSeconds);
            if (GUI.ActionMissed)
            {
                Console.WriteLine("(nothing on screen took that)");
            }
        }

        private static void UsePlayer(string name, long id)
        {
            Player player;
            if (!Players.TryGetValue(name, out player))
            {
                GameObject body = new GameObject("Player");
                player = body.AddComponent<Player>();
                body.AddComponent<PlayerController>();
                player.m_playerName = name;
                player.m_playerID = id;
                Players[name] = player;
            }

            Player.m_localPlayer = player;
        }

        /// <summary>
        /// Turning the map back on loads it anew from its saved pins, as the game does on a
        /// restart: each pin comes back with the plain icon of its type.
        /// </summary>
        private static void SetMap(bool on)
        {
            if (!on)
            {
                // Off only drops the instance; the Minimap object and its pins stay in _map, so
                // turning the map on again starts from them.
                Minimap.instance = null;
                return;
            }

            // Only pins marked to save come back, and they are copied into a new list before the
            // old map is destroyed.
            List<Minimap.PinData> saved = _map.m_pins.FindAll(pin => pin.m_save);
            UnityEngine.Object.Destroy(_map.gameObject);
            _map = new GameObject("Minimap").AddComponent<Minimap>();
            foreach (Minimap.PinData pin in saved)
            {
                _map.AddPin(pin.m_pos, pin.m_type, pin.m_name, true, pin.m_checked, pin.m_ownerID);
            }
        }

        private static void Show()
        {
            foreach (KeyValuePair<string, ZDO> pair in Portals)
            {
                ZDO zdo = pair.Value;
                TeleportWorld portal;
                // TryGetValue leaves portal null for an unloaded label, which skips the lines
                // about the object below.
                Loaded.TryGetValue(pair.Key, out portal);
                Console.WriteLine("portal " + pair.Key + " at " + zdo.m_position + (portal != null ? " loaded" : " unloaded") + ", tag '" + zdo.GetString("tag") + "', target " + LabelOf(zdo.GetZDOID("target")));
                Console.WriteLine("  route: enabled=" + zdo.GetBool("pf_route_enabled") + " name='" + zdo.GetString("pf_route_name") + "' destination='" + zdo.GetString("pf_route_destination") + "' mode=" + zdo.GetInt("pf_route_mode") + " access=" + zdo.GetInt("pf_access_mode") + " owner='" + zdo.GetString("pf_access_owner_name") + "'");
                Console.WriteLine("  color: enabled=" + zdo.GetBool("pf_color_enabled") + " mode=" + zdo.GetInt("pf_color_mode") + " color=" + zdo.GetString("pf_color") + " shared=" + zdo.GetBool("pf_color_group_shared", true) + " group='" + zdo.GetString("pf_color_group") + "'");
                if (portal != null)
                {
                    GameObject glow = portal.m_target_found;
                    ParticleSystem particles = glow.GetComponent<ParticleSystem>();
                    Material material = glow.GetComponent<Renderer>().sharedMaterial;
                    Console.WriteLine("  look: haveTarget=" + portal.HaveTarget() + " targetFound=" + portal.TargetFound() + " glow=" + (glow.activeSelf ? "shown" : "hidden"));
                    Console.WriteLine("  light=" + glow.GetComponent<Light>().color + " start=" + particles.main.startColor + " overLifetime=" + particles.colorOverLifetime.enabled + " " + particles.colorOverLifetime.color);
                    Console.WriteLine("  material _Color=" + material.GetColor(Shader.PropertyToID("_Color")) + " _TintColor=" + material.GetColor(Shader.PropertyToID("_TintColor")) + " _EmissionColor=" + material.GetColor(Shader.PropertyToID("_EmissionColor")));
                }
            }

            Player player = Player.m_localPlayer;
            Console.WriteLine("player " + player.GetPlayerName() + " (" + player.GetPlayerID() + ") at " + player.transform.position + ", admin " + ZNet.instance.m_localPlayerIsAdmin + ", carrying what can't travel " + player.m_carriesNonTeleportable + ", cursor " + Cursor.lockState + (Cursor.visible ? " visible" : " hidden"));
            if (Minimap.instance == null)
            {
                Console.WriteLine("map off");
                return;
            }

            foreach (Minimap.PinData pin in Minimap.instance.m_pins)
            {
                // The scale is printed only for pins that have an icon element.
                string image = pin.m_iconElement != null ? " image scale " + pin.m_iconElement.rectTransform.localScale : string.Empty;
                Console.WriteLine("pin '" + pin.m_name + "' at " + pin.m_pos + " icon " + (pin.m_icon != null ? pin.m_icon.name : "none") + " doubleSize " + pin.m_doubleSize + image);
            }
        }

        /// <summary>
        /// Turns a target id back into the label it was created under by a linear scan of Portals;
        /// an id of no known portal prints as none when it is empty, else as its own text.
        /// </summary>
        private static string LabelOf(ZDOID id)
        {
            foreach (KeyValuePair<string, ZDO> pair in Portals)
            {
                if (pair.Value.m_uid == id)
                {
                    return pair.Key;
                }
            }

            return id.IsNone() ? "none" : id.ToString();
        }

        /// <summary>
        /// Drops the first skipWords words and the spaces after each, keeping the rest as typed:
        /// from type name Old Oak, skipping 2 gives Old Oak, and too few words give an empty
        /// string.
        /// </summary>
        private static string Rest(string line, int skipWords)
        {
            string rest = line;
            for (int i = 0; i < skipWords; i++)
            {
                int space = rest.IndexOf(' ');
                rest = space < 0 ? string.Empty : rest.Substring(space + 1).TrimStart();
            }

            return rest;
        }

        private static float Number(string text)
        {
            // Invariant culture, so 1.5 parses the same whatever the machine's locale.
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        private static bool On(string text)
        {
            // Only the exact word on is true; ON or yes count as off.
            return text == "on";
        }
    }
}
