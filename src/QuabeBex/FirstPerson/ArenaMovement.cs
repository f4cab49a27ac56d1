/*
 * Turns the player's body to face where it looks (yaw only) when the first-person view starts, so
 * movement and attacks begin along the view instead of the avatar's last facing.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace QuabeBex.FirstPerson;

internal static class ArenaMovement
{
    private static ConfigEntry<bool>? alignBody;

    internal static void Bind(ConfigFile config, ManualLogSource logger)
    {
        alignBody = config.Bind("Movement", "AlignBodyToLook", true,
            "Turn the body to the look direction when first person starts.");
        if (!alignBody.Value) logger.LogInfo("The body keeps its facing when first person starts.");
    }

    /// <summary>
    /// A look straight up or down has no yaw, and the body is left as it is.
    /// </summary>
    internal static void AlignBodyToLook(Player player)
    {
        if (!(alignBody?.Value ?? false)) return;
        Vector3 look = Vector3.ProjectOnPlane(player.GetLookDir(), Vector3.up);
        if (look.sqrMagnitude < 0.0001f) return;
        player.transform.rotation = Quaternion.LookRotation(look, Vector3.up);
    }
}
