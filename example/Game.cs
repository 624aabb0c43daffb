// One player's game, loaded into that player's own context: the game's part (the local player,
// the items and the frames) and the mod loader's (it adds the plug-in to the loader's object).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// One player's world: a player object, three items and, unless vanilla, the plug-in as a
    /// component. The host program drives all of it through Run from another load context.
    /// </summary>
    public class Game
    {
        private readonly string name;
        private readonly PlayerController player;
        /// <summary>
        /// Keyed by the names used in commands. Each item's fixed ViewID is the same in every
        /// player's game, so an ID sent by one player names the same item in another player's game.
        /// </summary>
        private readonly Dictionary<string, PhysGrabObject> items = new Dictionary<string, PhysGrabObject>();
        private readonly GameObject loader = new GameObject("BepInEx_Manager");
        /// <summary>
        /// Stays null in a vanilla game.
        /// </summary>
        private Component plugin;

        public Game(string name, bool vanilla)
        {
            this.name = name;
            // Set before the plug-in is created, because its base constructor reads the config
            // under this folder and its logger prefixes each line with the folder's name; e.g.
            // player "guest" reads guest/BepInEx/config under the current directory.
            Paths.GameRootPath = Path.GetFullPath(name);

            var body = new GameObject("Player");
            player = body.AddComponent<PlayerController>();
            PlayerAvatar avatar = body.AddComponent<PlayerAvatar>();
            avatar.physGrabber = body.AddComponent<PhysGrabber>();
            player.playerAvatarScript = avatar;
            player.EnergyCurrent = 100f;
            // These statics belong to this load context's copy of the game's classes, so each
            // player's game sees its own player.
            PlayerController.instance = player;
            PlayerAvatar.instance = avatar;

            // The flashlight gets 6 bars and the drone 4; with 0 bars the crate gets no battery.
            AddItem("flashlight", 1001, 6);
            AddItem("drone", 1002, 4);
            AddItem("crate", 1003, 0);

            if (!vanilla)
            {
                // The loader's chainloader: every plug-in class in the plug-in's assembly.
                Assembly plugins = AssemblyLoadContext.GetLoadContext(GetType().Assembly)
                    .LoadFromAssemblyName(new AssemblyName("BatterySquat"));
                // GetLoadContext resolves the name through this player's GameContext, so each game
                // adds its own copy of the plug-in's classes.
                foreach (Type type in plugins.GetTypes())
                {
                    // The attribute check matters: the base constructor reads the attribute and
                    // would fail on a class without one.
                    if (type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.GetCustomAttribute<BepInPlugin>() != null)
                    {
                        // If several classes qualify, plugin keeps only the last one added.
                        plugin = loader.AddComponent(type);
                    }
                }
            }
        }

        private void AddItem(string itemName, int viewID, int bars)
        {
            var item = new GameObject(itemName);
            items[itemName] = item.AddComponent<PhysGrabObject>();
            item.AddComponent<PhotonView>().ViewID = viewID;
            // An item with no bars has no ItemBattery, so status leaves it out.
            if (bars > 0)
            {
                ItemBattery battery = item.AddComponent<ItemBattery>();
                battery.batteryBars = bars;
                battery.batteryLife = 100f;
            }
        }

        public string Run(string[] words, float now)
        {
            // words[0] is the command and the rest are its arguments; only status returns text,
            // every other command returns null.
            switch (words[0])
            {
                case "frame":
                    // The clock is set first, then network events are delivered, then the player's
                    // FixedUpdate and the plug-in's Update run, so all of them see this frame's
                    // time.
                    Time.unscaledTime = now;
                    PhotonNetwork.NetworkingClient.Service();
                    player.gameObject.SendMessage("FixedUpdate");
                    loader.SendMessage("Update");
                    break;
                case "hold":
                    // An item name that is not a key makes the indexer throw KeyNotFoundException,
                    // which the host program reports as an error line.
                    player.playerAvatarScript.physGrabber.Grab(items[words[1]]);
                    break;
                case "drop":
                    player.playerAvatarScript.physGrabber.Grab(null);
                    break;
                case "battery":
                    // Sets only this game's copy; the host program sends battery to every game.
                    items[words[1]].GetComponent<ItemBattery>().batteryLife = float.Parse(words[2]);
                    break;
                case "crouch":
                case "stand":
                    player.Crouching = words[0] == "crouch";
                    break;
                case "stamina":
                    player.EnergyCurrent = float.Parse(words[1]);
                    break;
                case "unload":
                    UnityEngine.Object.Destroy(plugin);
                    break;
                case "join":
                    PhotonNetwork.JoinRoom();
                    break;
                case "leave":
                    PhotonNetwork.LeaveRoom();
                    break;
                case "status":
                    // Only items with a battery are listed; battery.name gives the item's name, as
                    // in "flashlight 50.00".
                    IEnumerable<string> charges = items.Values
                        .Select(item => item.GetComponent<ItemBattery>())
                        .Where(battery => battery != null)
                        .Select(battery => $"{battery.name} {battery.batteryLife:F2}");
                    // E.g. "alice: stamina 90.00, flashlight 66.67, drone 100.00".
                    return $"{name}: stamina {player.EnergyCurrent:F2}, {string.Join(", ", charges)}";
                default:
                    throw new ArgumentException("unknown command");
            }

            return null;
        }
    }
}
