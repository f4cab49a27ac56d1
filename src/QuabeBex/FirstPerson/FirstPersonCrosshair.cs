/*
 * Moves the HUD's crosshair to the first-person viewport centre and shows or hides it, after
 * vanilla Hud.UpdateCrosshair has run. The vanilla place and visibility are remembered on the first
 * frame it is moved, and Restore puts them back whenever the rig is released.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QuabeBex.FirstPerson;

internal static class FirstPersonCrosshair
{
    private static Image? crosshair;
    private static Vector3 vanillaPosition;
    private static bool vanillaVisible;
    private static bool moved;

    /// <summary>
    /// Called from the Hud.UpdateCrosshair postfix, so vanilla visibility is this frame's.
    /// </summary>
    internal static void Update(Hud hud, Vector2 screenCenter, bool visible)
    {
        if (crosshair != hud.m_crosshair)
        {
            Restore();
            crosshair = hud.m_crosshair;
        }
        if (!moved) vanillaPosition = crosshair!.transform.position;
        moved = true;
        vanillaVisible = crosshair!.enabled;
        crosshair.transform.position = new Vector3(screenCenter.x, screenCenter.y, vanillaPosition.z);
        crosshair.enabled = visible;
    }

    internal static void Restore()
    {
        if (!moved) return;
        moved = false;
        if (!crosshair) return;
        crosshair!.transform.position = vanillaPosition;
        crosshair.enabled = vanillaVisible;
    }

    internal static void Dispose()
    {
        Restore();
        crosshair = null;
    }
}
