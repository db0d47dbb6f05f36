using System.Collections.Generic;
using System.IO;
using System.Linq;
using BabySpec.Avatar;
using BabySpecExample;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BabySpec.Tests
{
    /// <summary>
    /// One booted game for the whole run (the plug-in loads once a process), with both optional
    /// mods; Fresh() brings the round back to its start before each test.
    /// </summary>
    public static class Session
    {
        public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "babyspec-tests-" + System.Environment.ProcessId);
        static Host _host;

        public static Host Fresh()
        {
            _host ??= new Host(ConfigFolder, new[] { "poltergeist", "cosmetics" });
            if (!NetworkManager.Singleton.IsListening) Game.Rehost();
            NetworkManager.Singleton.IsServer = true;
            foreach (GameObject placed in _host.Placed) Object.Destroy(placed);
            _host.Placed.Clear();
            Run("hold move 0 0", "hold look 0 0", "hold sprint 0", "revive");
            foreach (var entry in Host.Config.Entries) entry.BoxedValue = entry.DefaultValue;
            StartOfRound.Instance.inShipPhase = false;
            for (int i = 0; i < Game.Players.Length; i++)
            {
                Game.Players[i].DiscardHeldObject();
                Game.Players[i].isPlayerControlled = true;
                Game.Players[i].transform.position = StartOfRound.Instance.playerSpawnPositions[i].position;
            }
            Run("frames 2");
            return _host;
        }

        /// <summary>Runs the example's commands; returns the answers of the last one.</summary>
        public static List<string> Run(params string[] lines)
        {
            List<string> last = new List<string>();
            foreach (string line in lines) last = _host.Run(line).ToList();
            return last;
        }

        /// <summary>The trap or trigger placed last.</summary>
        public static GameObject Placed => _host.Placed.Last();

        public static string Status(string name) => _host.Status().TryGetValue(name, out string v) ? v : null;

        /// <summary>Dies and enters baby mode, past the avatar's half second of safety.</summary>
        public static BabySpecAvatar Baby()
        {
            Run("die", "frames 1", "key b", "frames 40");
            return Host.Avatar;
        }

        /// <summary>How far the spectate camera is from the point that far above the baby.</summary>
        public static float CameraDistance(float height) =>
            Vector3.Distance(StartOfRound.Instance.spectateCamera.transform.position, Host.Avatar.transform.position + Vector3.up * height);

        /// <summary>Puts the baby somewhere, as walking there would.</summary>
        public static void Teleport(Vector3 to)
        {
            Host.Avatar.transform.position = to;
            Run("frames 2");
        }
    }
}
