using System;
using Norvetec.Core;

namespace Norvetec.Core.Networking
{
    /// <summary>
    /// The ONE console-command registration channel for client commands.
    /// Wraps Valheim's vanilla Terminal.ConsoleCommand, which the local
    /// client resolves on its own - so a handler registered here runs on
    /// the SENDING player's own client with no server round-trip at all.
    ///
    /// Every Norvetec plugin (Messenger's /convo, Guilds' /guild, ...) goes
    /// through here rather than constructing Terminal.ConsoleCommand directly,
    /// so a later standardisation of how these are presented (argument parsing,
    /// output formatting) lands in ONE place.
    /// </summary>
    public static class ClientCommands
    {
        /// <summary>
        /// Registers one command. `name` is the bare command word WITHOUT a
        /// leading slash. `description` shows up in Valheim's own help
        /// listing. `handler` receives the argument array from the console
        /// event. An exception thrown by the handler is logged, never
        /// propagated into the terminal.
        ///
        /// NOT marked admin-only - every command this suite adds so far is
        /// player-safe by design (Messenger's /convo, Guilds' /guild, ...).
        /// </summary>
        public static void Register(string name, string description, Action<string[]> handler)
        {
            // A command word is required; description may be null or empty.
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("name required");
            if (handler == null) throw new ArgumentNullException("handler");

            new Terminal.ConsoleCommand(name, description, new Terminal.ConsoleEventFailable(args =>
            {
                try
                {
                    // Arguments are passed as the console event's raw Args array, with no parsing
                    // by this wrapper.
                    handler.Invoke(args.Args);
                }
                catch (Exception ex)
                {
                    // Log is null before Core's Awake, in which case a handler failure is
                    // swallowed without a trace.
                    if (NorvetecCore.Log != null)
                        NorvetecCore.Log.LogError("[Core] Console command '" + name + "' threw: " + ex);
                }
                // The failable console event expects a result object; null means success.
                return null;
            }), false, false, false, false, false, false, null, false, false, false);
        }
    }
}
