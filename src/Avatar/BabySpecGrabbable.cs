using BabySpec.Networking;
using GameNetcodeStuff;
using UnityEngine;

namespace BabySpec.Avatar
{
    /// <summary>
    /// The game's grabbable item on the avatar, which a living player picks up, rocks and drops.
    /// </summary>
    public class BabySpecGrabbable : GrabbableObject
    {
        private BabySpecAvatar _avatar;

        public void InitializeForAvatar(BabySpecAvatar avatar, string displayName)
        {
            _avatar = avatar;

            // The template is shared by every avatar, so each one takes its own copy for its name.
            Item template = BabySpecPrefabBuilder.CachedBabyItemTemplate;
            if (template != null)
            {
                itemProperties = Instantiate(template);
                itemProperties.itemName = displayName;
            }
        }

        public override void GrabItem()
        {
            base.GrabItem();
            _avatar?.OnPickedUpByPlayer(playerHeldBy);
        }

        public override void DiscardItem()
        {
            PlayerControllerB dropper = playerHeldBy;
            SetCarrierRocking(dropper, false);
            base.DiscardItem();
            _avatar?.OnDroppedByPlayer(dropper);
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            _avatar?.SetRockingAnimation(buttonDown);
            SetCarrierRocking(playerHeldBy, buttonDown);
        }

        /// <summary>
        /// The carrier lets go on this peer, as in a drop. When the avatar is being deactivated it
        /// is not set down in front of the carrier, since it disappears anyway.
        /// </summary>
        public void ForceCarrierDropLocal(bool avatarDeactivating)
        {
            if (!isHeld || playerHeldBy == null)
            {
                return;
            }

            playerHeldBy.DiscardHeldObject(placeObject: !avatarDeactivating);
        }

        private static void SetCarrierRocking(PlayerControllerB carrier, bool rocking)
        {
            if (carrier != null && carrier.playerBodyAnimator != null)
            {
                carrier.playerBodyAnimator.SetInteger("RockBaby", rocking ? 1 : 0);
            }
        }
    }
}
