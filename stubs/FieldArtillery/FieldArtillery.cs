// Stand-in for the optional mounted-weapon plug-in "solrenia.fieldartillery" (not available here):
// one mounted gun that follows the convention MountedWeaponAim reads. It draws its shot direction
// from the muzzle in ShotDirection, has a sight height and lateral offset, and a precision flag.
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace FieldArtilleryStandIn
{
    [BepInPlugin("solrenia.fieldartillery", "Field Artillery (stand-in)", "1.0.0")]
    public class FieldArtilleryPlugin : BaseUnityPlugin { }

    public class MountedBallista : MonoBehaviour, IDoodadController
    {
        public Transform m_muzzle;
        public Transform m_attachPoint;
        public Vector3 m_lastShot;
        public bool Precision { get; set; }
        public float SightHeight { get; set; } = 0.22f;
        public float SightLateral { get; set; } = 0.12f;

        public Component GetControlledComponent() => this;

        // Fires a bolt from the muzzle along the drawn direction and returns that direction.
        public Vector3 Fire() => m_lastShot = ShotDirection(m_muzzle);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 ShotDirection(Transform muzzle) => muzzle.forward;
    }
}
