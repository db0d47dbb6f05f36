/*
 * Holds stealth state as two sets of network client ids, one untargetable and one invisible, and
 * every writer here changes both together. Callers can toggle a single id, replace the whole state
 * from an array, or export it. The enemy and turret patches query it per player. Clear empties
 * both sets on disconnect.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace BabySpec.Stealth
{
    public static class BabyStealthManager
    {
        private static readonly HashSet<ulong> UntargetablePlayers = new HashSet<ulong>();
        private static readonly HashSet<ulong> InvisiblePlayers = new HashSet<ulong>();

        public static void SetPlayerStealth(ulong clientId, bool stealth)
        {
            if (stealth)
            {
                // Adding an id that is already present, or removing one that is absent, leaves the
                // sets unchanged.
                UntargetablePlayers.Add(clientId);
                InvisiblePlayers.Add(clientId);
            }
            else
            {
                UntargetablePlayers.Remove(clientId);
                InvisiblePlayers.Remove(clientId);
            }
        }

        /// <summary>
        /// This is a full replacement: both sets are emptied first. A null array leaves nobody
        /// stealthed, and duplicate ids collapse into one entry.
        /// </summary>
        public static void ReplaceAll(ulong[] stealthClientIds)
        {
            UntargetablePlayers.Clear();
            InvisiblePlayers.Clear();
            if (stealthClientIds == null) return;
            foreach (ulong id in stealthClientIds)
            {
                UntargetablePlayers.Add(id);
                InvisiblePlayers.Add(id);
            }
        }

        public static ulong[] GetAllStealthClientIds()
        {
            // Exports only the untargetable set. Because every writer keeps the two sets
            // identical, this also equals the invisible set. HashSet gives no particular order.
            ulong[] result = new ulong[UntargetablePlayers.Count];
            UntargetablePlayers.CopyTo(result);
            return result;
        }

        public static bool IsUntargetable(PlayerControllerB player)
        {
            if (player == null) return false;
            // The sets hold network client ids, so only actualClientId is matched. A null player
            // is never hidden.
            return UntargetablePlayers.Contains(player.actualClientId);
        }

        public static bool IsInvisible(PlayerControllerB player)
        {
            if (player == null) return false;
            return InvisiblePlayers.Contains(player.actualClientId);
        }

        public static void Clear()
        {
            UntargetablePlayers.Clear();
            InvisiblePlayers.Clear();
        }
    }
}
