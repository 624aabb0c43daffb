// The start: does the host's part. Each player's game runs in its own load context, with the
// plug-in loaded the way the mod loader does, and commands read from standard input drive them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace Example
{
    /// <summary>
    /// Drives every player's game from one script on standard input. A shared frame counter sets
    /// the clock, and each game is reached only through a delegate to its Run method, because the
    /// Game type loaded in another context is not the Example.Game seen here.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// One frame is 0.02 s of game time, so "wait 1" runs 50 frames.
        /// </summary>
        private const float FrameSeconds = 0.02f;
        // The players' games, in the order they started.
        private static readonly OrderedDictionary<string, Func<string[], float, string>> games =
            new OrderedDictionary<string, Func<string[], float, string>>();
        /// <summary>
        /// Frames run so far, shared by all games; every game sees the same time, frame *
        /// FrameSeconds.
        /// </summary>
        private static int frame;

        public static void Main()
        {
            // Invariant culture makes float.Parse read "0.1" and the F2 status figures print with
            // a dot, whatever the machine's settings.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Blank lines and lines starting with # are skipped.
                if (words.Length == 0 || words[0].StartsWith("#"))
                {
                    continue;
                }

                try
                {
                    Run(words);
                }
                catch (Exception ex)
                {
                    // A failing command is reported and the script goes on. GetBaseException
                    // unwraps the TargetInvocationException that Activator.CreateInstance wraps
                    // around a Game constructor's error.
                    Console.WriteLine($"error: {line.Trim()}: {ex.GetBaseException().Message}");
                }
            }
        }

        private static void Run(string[] words)
        {
            // Commands other than wait take effect at the time of the last frame run.
            float now = frame * FrameSeconds;
            switch (words[0])
            {
                case "start":
                    Start(words[1], words.Length > 2 && words[2] == "vanilla");
                    break;
                case "wait":
                    // Rounded rather than truncated, because a float quotient such as 0.1 / 0.02
                    // may land just under 5.
                    int frames = (int)Math.Round(float.Parse(words[1]) / FrameSeconds);
                    for (int i = 0; i < frames; i++)
                    {
                        frame++;
                        // Within each frame the games run in the order they started.
                        foreach (var game in games.Values)
                        {
                            game(new[] { "frame" }, frame * FrameSeconds);
                        }
                    }

                    break;
                case "battery":
                case "status":
                    // These go to every game: battery sets the item in each player's copy, and
                    // status prints one line per game, skipping null replies.
                    foreach (var game in games.Values)
                    {
                        string reply = game(words, now);
                        if (reply != null)
                        {
                            Console.WriteLine(reply);
                        }
                    }

                    break;
                default:
                    // Otherwise the first word must name a started player and be followed by a
                    // command. E.g. "guest hold flashlight" calls that game's Run with ["hold",
                    // "flashlight"].
                    if (!games.TryGetValue(words[0], out var player) || words.Length < 2)
                    {
                        throw new ArgumentException("unknown command or player");
                    }

                    player(words.Skip(1).ToArray(), now);
                    break;
            }
        }

        private static void Start(string name, bool vanilla)
        {
            // A second start for the same name is refused.
            if (games.ContainsKey(name))
            {
                throw new ArgumentException($"{name} has started already");
            }

            // A new context per player loads this assembly again, so each game has its own
            // statics, such as PlayerController.instance and Paths.GameRootPath, and its own
            // plug-in copy.
            var context = new GameContext(name);
            Type type = context.LoadFromAssemblyPath(typeof(Program).Assembly.Location).GetType("Example.Game");
            object game = Activator.CreateInstance(type, name, vanilla);
            // The delegate type comes from the core library, which all contexts share, so it can
            // bind to Run on an object whose type this context cannot name.
            games[name] = (Func<string[], float, string>)Delegate.CreateDelegate(
                typeof(Func<string[], float, string>), game, "Run");
        }
    }

    // A player's own copy of the plug-in and the stand-ins; Lib.Harmony and the room server come
    // from the default context, shared by all games.
    internal class GameContext : AssemblyLoadContext
    {
        public GameContext(string name) : base(name)
        {
        }

        /// <summary>
        /// Returning null hands the name to the default context. Harmony and the room server go
        /// there so that all games share one copy, as does any name without a dll in the
        /// application's folder.
        /// </summary>
        protected override Assembly Load(AssemblyName assemblyName)
        {
            string path = Path.Combine(AppContext.BaseDirectory, assemblyName.Name + ".dll");
            if (assemblyName.Name == "0Harmony" || assemblyName.Name == "RoomServer" || !File.Exists(path))
            {
                return null;
            }

            // Loading by path gives this context its own copy, e.g. of the plug-in and the game's
            // classes.
            return LoadFromAssemblyPath(path);
        }
    }
}
