// Stand-in for the game's player controller (GameNetcodeStuff.PlayerControllerB): dying, being
// revived, the spectate camera that follows a living player, night-vision lights, and a living
// player's grab, use, drop and shovel swing.
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public StartOfRound playersManager;
        public string playerUsername = "Player";
        public ulong actualClientId, playerClientId;
        public bool isPlayerControlled = true, isPlayerDead, isInsideFactory, isTypingChat;
        public int health = 100;
        public float grabDistance = 3f;
        public QuickMenuManager quickMenuManager;
        public Camera gameplayCamera;
        public CharacterController thisController;
        public Light nightVision, nightVisionRadar;
        public DeadBodyInfo deadBody;
        public Animator playerBodyAnimator;
        public Image cursorIcon;
        public TextMeshProUGUI cursorTip;
        public Sprite grabItemIcon;
        public PlayerControllerB spectatedPlayerScript;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isHoldingObject;
        private int interactableObjectsMask = 2817 | 1 << 6;

        bool IsLocal => GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this;

        /// <summary>Kills the player, leaves a body and, for the local player, switches to the spectate camera.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true)
        {
            if (isPlayerDead) return;
            DiscardHeldObject();
            isPlayerDead = true;
            health = 0;
            if (thisController != null) thisController.enabled = false;
            if (spawnBody)
            {
                var body = new GameObject($"{playerUsername} body");
                body.transform.position = transform.position;
                deadBody = body.AddComponent<DeadBodyInfo>();
                var radar = new GameObject("NightVisionRadar");
                radar.transform.SetParent(body.transform, false);
                deadBody.nightVisionRadar = radar.AddComponent<Light>();
            }
            if (IsLocal)
            {
                spectatedPlayerScript = playersManager.allPlayerScripts.FirstOrDefault(p => p != this && p.isPlayerControlled && !p.isPlayerDead);
                playersManager.SwitchCamera(playersManager.spectateCamera);
            }
        }

        public void DamagePlayer(int damageNumber)
        {
            if (isPlayerDead) return;
            health -= damageNumber;
            if (health <= 0) KillPlayer(Vector3.zero);
        }

        private void Update()
        {
            if (IsLocal) SetNightVisionEnabled(false);
        }

        /// <summary>The dead local player's spectate camera follows the spectated player unless overridden.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            if (!IsLocal || !isPlayerDead || playersManager.overrideSpectateCamera || spectatedPlayerScript == null) return;
            Transform cam = playersManager.spectateCamera.transform, target = spectatedPlayerScript.transform;
            cam.position = target.position + Vector3.up * 2.2f - target.forward * 3f;
            cam.rotation = Quaternion.LookRotation(target.position + Vector3.up - cam.position, Vector3.up);
        }

        /// <summary>The local player's night-vision light is on, the others' off.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetNightVisionEnabled(bool isNotLocalClient)
        {
            if (nightVision != null) nightVision.enabled = !isNotLocalClient;
        }

        /// <summary>Grabs the PhysicsProp that the player's camera looks at, within grab distance.</summary>
        public bool BeginGrabObject()
        {
            if (isPlayerDead || currentlyHeldObjectServer != null) return false;
            Transform eye = gameplayCamera.transform;
            foreach (RaycastHit hit in Physics.RaycastAll(new Ray(eye.position, eye.forward), grabDistance, interactableObjectsMask, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
            {
                GrabbableObject item = hit.collider.GetComponentInParent<GrabbableObject>();
                if (item == null || item.gameObject.tag != "PhysicsProp" || !item.grabbable || item.isHeld) continue;
                currentlyHeldObjectServer = item;
                isHoldingObject = true;
                item.isHeld = true;
                item.playerHeldBy = this;
                item.GrabItem();
                return true;
            }
            return false;
        }

        /// <summary>Holds (true) or lets go (false) the use button on the held item.</summary>
        public void ActivateItem(bool buttonDown) => currentlyHeldObjectServer?.UseItemOnClient(buttonDown);

        /// <summary>Lets go of the held item; placed, it is set down in front of the player.</summary>
        public void DiscardHeldObject(bool placeObject = true)
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null) return;
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
            if (placeObject) item.transform.position = transform.position + transform.forward * 0.6f;
            item.DiscardItem();
        }

        /// <summary>A shovel swing: every hittable thing in front of the camera takes a hit of force 1.</summary>
        public void SwingShovel()
        {
            Transform eye = gameplayCamera.transform;
            var hits = Physics.SphereCastAll(eye.position, 0.5f, eye.forward, 2.5f, 1 << 19 | 1 << 3, QueryTriggerInteraction.Collide);
            foreach (IHittable target in hits.OrderBy(h => h.distance).Select(h => h.collider.GetComponent<IHittable>()).Where(h => h != null).Distinct())
                target.Hit(1, eye.forward, this, true);
        }
    }
}
