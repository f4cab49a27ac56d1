/*
 * Finds and patches the mounted guns of another plug-in's assembly, by this convention:
 * - a mounted gun is a Component that implements the game's IDoodadController;
 * - its shot is drawn by an instance method it declares that returns a Vector3 direction and takes
 *   the muzzle Transform as its first parameter. A postfix hands that direction to
 *   FirstPersonPlugin.MountedDirection;
 * - optional public properties: bool Precision, set while aiming, and float SightHeight and
 *   SightLateral, the sight's offset above and to the right of the seat (zero when absent).
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QuabeBex.FirstPerson;

internal static class MountedWeaponAim
{
    private static readonly HashSet<Type> Guns = new();

    internal static void Patch(Harmony harmony, Assembly assembly, ManualLogSource logger)
    {
        int patched = 0;
        foreach (Type type in AccessTools.GetTypesFromAssembly(assembly))
        {
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type) || !typeof(IDoodadController).IsAssignableFrom(type)) continue;
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
            {
                ParameterInfo[] parameters = method.GetParameters();
                if (method.IsStatic || method.ReturnType != typeof(Vector3) || parameters.Length == 0 ||
                    parameters[0].ParameterType != typeof(Transform)) continue;
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(MountedWeaponAim), nameof(AimShot)));
                Guns.Add(type);
                patched++;
                logger.LogInfo($"Mounted gun {type.FullName}.{method.Name} aims along the first-person view.");
            }
        }
        if (patched == 0) logger.LogWarning($"No mounted gun recognised in {assembly.GetName().Name}.");
    }

    private static void AimShot(Component __instance, Transform __0, ref Vector3 __result) =>
        __result = FirstPersonPlugin.MountedDirection(__instance, __0, __result);

    internal static bool IsGun(Component gun) => gun && Guns.Contains(gun.GetType());

    internal static void SetPrecision(Component gun, bool precise)
    {
        if (IsGun(gun)) AccessTools.Property(gun.GetType(), "Precision")?.SetValue(gun, precise);
    }

    internal static (float Height, float Lateral) SightOffset(Component gun) =>
        (Read(gun, "SightHeight"), Read(gun, "SightLateral"));

    private static float Read(Component gun, string name) =>
        AccessTools.Property(gun.GetType(), name)?.GetValue(gun) as float? ?? 0f;
}
