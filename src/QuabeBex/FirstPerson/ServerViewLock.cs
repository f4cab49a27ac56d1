/*
 * The server's first-person requirement, in its plainest working form: a setting in the plug-in's
 * config that the server's owner sets. While Required, FirstPersonPlugin forces the view on, freezes
 * the view preference and refuses free fly.
 */
using BepInEx.Configuration;
using BepInEx.Logging;

namespace QuabeBex.FirstPerson;

internal static class ServerViewLock
{
    private static ConfigEntry<bool>? requireFirstPerson;

    internal static bool Required => requireFirstPerson?.Value ?? false;

    internal static void Bind(ConfigFile config, ManualLogSource logger)
    {
        requireFirstPerson = config.Bind("Server", "RequireFirstPerson", false,
            "Set by the server's owner: every player stays in first person, the toggle, wheel and gamepad are ignored and free fly is refused.");
        if (Required) logger.LogInfo("This server requires first person.");
    }
}
