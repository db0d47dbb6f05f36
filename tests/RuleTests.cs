/*
 * Pins the rules that the job tests rest on: config ranges and clamping, host-synced versus
 * client-local settings, weighted skin rolls, the stealth list, damage from mines, triggers and
 * falls, and the camera's pull-in by walls. Each test starts from Fresh() and drives the same
 * Session helpers. The table-driven tests call Fresh() again for every row.
 */
using System.IO;
using System.Linq;
using BabySpec.Avatar;
using BabySpec.Config;
using BabySpec.Stealth;
using BabySpecExample;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static BabySpec.Tests.Session;

namespace BabySpec.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void Settings_FileRangesSyncedClampsClientEditsAndReload()
        {
            Fresh();
            string file = Path.Combine(ConfigFolder, "com.babyspec.plugin.cfg");
            // Out-of-range file values are clamped on reload: MaxHealth 500 becomes 200 and
            // BabyScale 0.1 becomes 0.3.
            File.WriteAllText(file, File.ReadAllText(file).Replace("MaxHealth = 40", "MaxHealth = 500").Replace("BabyScale = 0.7", "BabyScale = 0.1"));
            BabySpecConfig.ReloadLocalConfig();
            Assert.Equal(200, BabySpecConfig.MaxHealth);
            Assert.Equal(0.3f, BabySpecConfig.BabyScale);

            // Synced values are clamped in the same way; the asserts pin 5 to 2, 0 to 1, 0.1 to
            // 0.5, 100 to 60, 20 to 15 and 25 to 20.
            BabySpecConfig.ApplySyncedConfig(5f, 0, 0.1f, true, 100f, false, false, 20f, 25f, false);
            Assert.Equal(new object[] { 2f, 1, 0.5f, 60f, 15f, 20f }, new object[] { BabySpecConfig.BabyScale, BabySpecConfig.MaxHealth,
                BabySpecConfig.StunDuration, BabySpecConfig.AINoiseRange, BabySpecConfig.WalkSpeed, BabySpecConfig.SprintSpeed });

            // Acting as a client, one more spawn must apply the host's config exactly once more,
            // counted by its log line.
            NetworkManager.Singleton.IsServer = false;
            int applied = BepInEx.Logging.ManualLogSource.Lines.Count(l => l.EndsWith("Applied synchronized BabySpec config from host."));
            BabySpec.Networking.BabySpecNetworkManager.Instance.OnNetworkSpawn();
            Assert.Equal(applied + 1, BepInEx.Logging.ManualLogSource.Lines.Count(l => l.EndsWith("Applied synchronized BabySpec config from host.")));
            // As a client, the host-synced SprintSpeed stays at 20 despite the edit, while the
            // client-only LightIntensity takes 12 at once.
            Run("set Movement/SprintSpeed 3", "set Client/LightIntensity 12");
            Assert.Equal(20f, BabySpecConfig.SprintSpeed);
            Assert.Equal(12f, BabySpecConfig.LightIntensity);
            // Reloading the local file brings back its own values: the edited SprintSpeed 3 and
            // the earlier clamped MaxHealth 200.
            BabySpecConfig.ReloadLocalConfig();
            Assert.Equal(3f, BabySpecConfig.SprintSpeed);
            Assert.Equal(200, BabySpecConfig.MaxHealth);
        }

        [Fact]
        public void Skins_EachWeightRollsItsSkinAndAllZeroStillRollsOne()
        {
            Fresh();
            string[] keys = { "Baby maneater weight", "Fancy maneater weight", "Evil maneater weight", "Pacifier maneater weight" };
            for (int skin = 0; skin < 4; skin++)
            {
                // Only the current skin's weight is 1, so twenty rolls in a row must all give that
                // skin, whose enum value is the key's index plus one.
                for (int k = 0; k < 4; k++) Run($"set Model & Skins/{keys[k]} {(k == skin ? 1 : 0)}");
                Assert.All(Enumerable.Range(0, 20), _ => Assert.Equal((BabySkinType)(skin + 1), BabyManeaterCosmeticsBridge.RollWeightedSkin()));
            }
            // With the last weight set to 0 all four weights are zero, yet each of 200 rolls still
            // lands on a skin from 1 to 4, and more than one skin turns up.
            Run("set Model & Skins/Pacifier maneater weight 0");
            var rolls = Enumerable.Range(0, 200).Select(_ => BabyManeaterCosmeticsBridge.RollWeightedSkin()).ToArray();
            Assert.All(rolls, r => Assert.InRange((int)r, 1, 4));
            Assert.True(rolls.Distinct().Count() > 1);
        }

        [Fact]
        public void Stealth_ReplaceAllWithNullClearsAndAllHiddenGivesNull()
        {
            Fresh();
            // With all three clients hidden, the sight query returns null rather than an empty
            // list; passing null to ReplaceAll empties the list.
            BabyStealthManager.ReplaceAll(new ulong[] { 0, 1, 2 });
            Assert.Null(new GameObject("Enemy").AddComponent<EnemyAI>().GetAllPlayersInLineOfSight());
            BabyStealthManager.ReplaceAll(null);
            Assert.Empty(BabyStealthManager.GetAllStealthClientIds());
        }

        [Fact]
        public void Damage_MinesByDistanceAndCover()
        {
            Fresh();
            Run("set Combat & Respawn/MaxHealth 200");
            BabySpecAvatar baby = Baby();
            Vector3 at = baby.transform.position;
            // With MaxHealth 200, an explosion 6 away does nothing and one 3 away takes 10.
            Landmine.SpawnExplosion(at + new Vector3(6f, 0.3f, 0f), true, 2f, 5f, 5);
            Assert.Equal("200", Status("avatar health"));
            Landmine.SpawnExplosion(at + new Vector3(3f, 0.3f, 0f), true, 2f, 5f, 5);
            Assert.Equal("190", Status("avatar health"));
            // With the baby by the wall near z -7.75, a blast at -9.5 is blocked; one 1 unit away
            // stuns the baby.
            Teleport(new Vector3(0f, 0f, -7f));
            Landmine.SpawnExplosion(new Vector3(0f, 0.3f, -9.5f), true, 2f, 5f, 5);
            Assert.Equal("190", Status("avatar health"));
            Landmine.SpawnExplosion(baby.transform.position + new Vector3(1f, 0.3f, 0f), true, 2f, 5f, 5);
            Assert.Equal("True", Status("avatar stunned"));
        }

        [Fact]
        public void Damage_OutOfBoundsAndKillTriggersSpareTheBabyWhereTheyShould()
        {
            // Outside the facility out-of-bounds triggers never act.
            Fresh();
            Baby();
            Run("place outofbounds", "frames 3");
            Assert.Equal("40", Status("avatar health"));
            Run("place kill", "frames 3");
            Assert.Equal("True", Status("avatar stunned"));

            // Each row places one trigger inside the facility, may change it through setUp before
            // any frame runs, and then expects a given health after three frames.
            foreach (var (what, setUp, health) in new (string, System.Action<GameObject>, string)[]
            {
                ("outofbounds", g => g.GetComponent<OutOfBoundsTrigger>().enabled = false, "40"),
                ("outofbounds", g => g.GetComponent<OutOfBoundsTrigger>().disableWhenRoundStarts = true, "40"),
                ("kill", g => g.GetComponent<KillLocalPlayer>().disallowKillingInShip = true, "0"),
                ("hurt", null, "15"),
                ("outofbounds", null, "0"),
            })
            {
                Fresh();
                Game.Local.isInsideFactory = true;
                Game.Local.transform.position = new Vector3(0f, -100f, 0f);
                Baby();
                Run("place " + what);
                // Placed is the object set down by the last place command.
                setUp?.Invoke(Session.Placed);
                Run("frames 3");
                Assert.Equal(health, Status("avatar health"));
            }

            Fresh();
            // At (-20, 0, -20) the kill trigger with disallowKillingInShip leaves the baby at its
            // full 40.
            Game.Local.transform.position = new Vector3(-20f, 0f, -20f);
            Baby();
            Run("place kill");
            Session.Placed.GetComponent<KillLocalPlayer>().disallowKillingInShip = true;
            Run("frames 3");
            Assert.Equal("40", Status("avatar health"));
        }

        [Fact]
        public void Damage_FallBandsAndFallingBelowTheLevel()
        {
            // Each row drops the baby from one height with MaxHealth 200: 18 does no harm, while
            // 20, 25, 28 and 32 leave 170, 150, 120 and 100.
            foreach (var (height, health) in new[] { (18f, 200), (20f, 170), (25f, 150), (28f, 120), (32f, 100) })
            {
                Fresh();
                Run("set Combat & Respawn/MaxHealth 200");
                Baby();
                Teleport(new Vector3(0f, height, 0f));
                Run("frames 150");
                Assert.Equal(health.ToString(), Status("avatar health"));
            }
            // The avatar left from the last row is teleported off the level at x 70; it is stunned
            // within 300 frames and, 200 frames later, stands again at the origin.
            BabySpecAvatar baby = Host.Avatar;
            Teleport(new Vector3(70f, 0f, 0f));
            Run("frames 300");
            Assert.Equal("True", Status("avatar stunned"));
            Run("frames 200");
            Assert.Equal(Vector3.zero.ToString(), baby.transform.position.ToString());
            Assert.Equal("False", Status("avatar stunned"));
        }

        [Fact]
        public void Camera_PulledInByWallsNeverNearerThanItsMinimumAndScaledByBabyScale()
        {
            Fresh();
            Baby();
            // One frame runs before each reading so the camera has updated after a teleport.
            float Distance(float height) { Run("frames 1"); return CameraDistance(height); }
            Teleport(new Vector3(0f, 0f, -6.5f));
            // Near the wall the distance shrinks to between 0.9 and 1.2, and pressed against it
            // the distance stops at its 0.35 minimum.
            Assert.InRange(Distance(0.55f), 0.9f, 1.2f);
            Teleport(new Vector3(0f, 0f, -7.55f));
            Assert.Equal(0.35f, Distance(0.55f), 2);
            Teleport(new Vector3(0f, 0f, 0f));
            // Doubling BabyScale from the default 0.7 to 1.4 doubles the distance from 1.65 to
            // 3.3, measured from twice the height.
            Run("set Model & Skins/BabyScale 1.4");
            Assert.Equal(3.3f, Distance(1.1f), 2);
        }
    }
}
