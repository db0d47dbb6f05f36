using GameNetcodeStuff;
using UnityEngine;

namespace BabySpec.Avatar
{
    /// <summary>
    /// What a hit on the baby lands on: a hit on an active, un-stunned avatar becomes that
    /// avatar's damage request.
    /// </summary>
    public class BabySpecHurtbox : MonoBehaviour, IHittable
    {
        // Each point of hit force takes 20 health, so a shovel (force 1) takes half of the default
        // 40 health and a second hit stuns the baby.
        private const int DamagePerForce = 20;

        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            BabySpecAvatar avatar = GetComponentInParent<BabySpecAvatar>();
            if (avatar == null || !avatar.IsActiveAvatar || avatar.IsStunnedDead)
            {
                return false;
            }

            avatar.RequestDamageServerRpc(force * DamagePerForce, hitDirection, playHitSFX);
            return true;
        }
    }
}
