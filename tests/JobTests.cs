/*
 * Drives the example host through each job from end to end and checks what a player would see.
 * Every test but one starts from Fresh(), feeds text commands through Run and reads single values
 * back through Status. It also inspects Unity objects, log lines and the written config file
 * directly; Session's members are imported statically so these helpers read as plain calls. The
 * one exception launches the host assembly as a separate dotnet process with its own config
 * folder, so that it loads without the optional mods this in-process session has. Several tests
 * touch static state such as BabyStealthManager and NetworkManager.Singleton.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using BabySpec.Avatar;
using BabySpec.Config;
using BabySpec.Networking;
using BabySpec.Stealth;
using BabySpecExample;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static BabySpec.Tests.Session;

namespace BabySpec.Tests
{
    /// <summary>One test a job (../shared/JOBS.md), run as the example runs it.</summary>
    public class JobTests
    {
        [Fact]
        public void J01_LoadWritesTheConfigBindsSixKeysAndPatchesTheGame()
        {
            Fresh();
            // The load message, the Poltergeist detection and the cosmetics line all appear in
            // this in-process load, so both optional mods are present here, unlike in the
            // out-of-process test below.
            Assert.Contains(ManualLogSource.Lines, l => l.EndsWith("BabySpec v1.0.1 loaded successfully!"));
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("Poltergeist detected"));
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("Baby Maneater cosmetics enabled."));
            string cfg = File.ReadAllText(Path.Combine(ConfigFolder, "com.babyspec.plugin.cfg"));
            // Every bound entry must appear in the file as "Key = value" with its default;
            // defaults are formatted with the invariant culture so a value such as 0.7 is matched
            // with a dot on any machine.
            Assert.Equal(15, Host.Config.Entries.Length);
            foreach (var e in Host.Config.Entries)
                Assert.Contains($"{e.Key} = {Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture)}", cfg);
            var inputs = Plugin.Inputs;
            // The six input actions are compared in a fixed order: baby mode, camera view, cry,
            // interact, controls hint, light.
            Assert.Equal(new[] { "<Keyboard>/b", "<Keyboard>/v", "<Keyboard>/c", "<Keyboard>/e", "<Keyboard>/h", "<Mouse>/leftButton" },
                new[] { inputs.ToggleBabyMode, inputs.ToggleCameraView, inputs.CryKey, inputs.InteractKey, inputs.ToggleControlsKey, inputs.ToggleLightKey }.Select(a => a.bindingPath));
            // Stealth is static state keyed by client id; the finally block clears client 1's flag
            // even when the assert throws, so later tests in the same process don't start with a
            // hidden player.
            BabyStealthManager.SetPlayerStealth(1, true);
            try { Assert.False(new GameObject("Enemy").AddComponent<EnemyAI>().PlayerIsTargetable(Game.Players[1])); }
            finally { BabyStealthManager.SetPlayerStealth(1, false); }
        }

        [Fact]
        public void J01_J15_WithoutTheOptionalModsTheyAreReportedMissingAndNoCosmeticsAttach()
        {
            // The folder name carries the process id, so separate test runs write separate config
            // files.
            string dir = Path.Combine(Path.GetTempPath(), "babyspec-plain-" + Environment.ProcessId);
            // The host assembly is started directly with dotnet and pointed at that folder through
            // --config; only stdin and stdout are redirected.
            var start = new ProcessStartInfo("dotnet", $"\"{typeof(Host).Assembly.Location}\" --config \"{dir}\"")
            { RedirectStandardInput = true, RedirectStandardOutput = true };
            using Process p = Process.Start(start)!;
            // The commands go in as one write, one per line; closing stdin afterwards ends the
            // input so the host can finish and exit.
            p.StandardInput.WriteLine("die\nkey b\nframes 3\nstatus");
            p.StandardInput.Close();
            // Reading stdout to the end before WaitForExit keeps the child from blocking on a full
            // output pipe.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Contains("Optional dependency 'DarthLilo.BabyManeater' not installed", output);
            Assert.Contains("BabySpec v1.0.1 loaded successfully!", output);
            Assert.DoesNotContain("Poltergeist detected", output);
            Assert.Contains("baby mode: True", output);
            // Carriage returns are stripped, so an empty cosmetics list shows up as a bare newline
            // on every platform.
            Assert.Contains("avatar cosmetics: \n", output.Replace("\r", ""));
            // Without Poltergeist the five-line hint sits 22 below the vanilla hint's bottom (-160).
            Assert.Contains("hint position: (0.00, -232.00, 0.00)", output);
        }

        [Fact]
        public void J02_NetworkStartRegistersThePrefabsAndTheRoundSpawnsTheManager()
        {
            Fresh();
            Assert.Contains(BabySpecPrefabBuilder.NetworkManagerPrefab, NetworkManager.Singleton.NetworkPrefabs);
            Assert.Contains(BabySpecPrefabBuilder.AvatarPrefab, NetworkManager.Singleton.NetworkPrefabs);
            // The manager must be spawned, and the log must report that it was spawned on the
            // server side.
            Assert.True(BabySpecNetworkManager.Instance.NetworkObject.IsSpawned);
            Assert.Contains(ManualLogSource.Lines, l => l.EndsWith("BabySpecNetworkManager spawned (IsServer=True)."));
        }

        [Fact]
        public void J03_AHostEditIsClampedAndReachesTheLiveAvatar()
        {
            Fresh();
            BabySpecAvatar baby = Baby();
            // 99 is above the WalkSpeed range, so both the live status and the file hold the
            // clamped 15; BabyScale 1.4 lies inside its range and reaches BabyVisualRoot without
            // any frames being run.
            Run("set Movement/WalkSpeed 99", "set Model & Skins/BabyScale 1.4");
            Assert.Equal("15", Status("setting WalkSpeed"));
            Assert.Contains("WalkSpeed = 15", File.ReadAllText(Path.Combine(ConfigFolder, "com.babyspec.plugin.cfg")));
            Assert.Equal(1.4f, baby.transform.Find("BabyVisualRoot").localScale.x, 3);
        }

        [Fact]
        public void J04_BabyModeTogglesOnlyWhileDead()
        {
            Fresh();
            // Pressing B while alive leaves baby mode off.
            Run("key b", "frames 2");
            Assert.Equal("False", Status("baby mode"));
            // The player is at height 0.8 on death; the avatar is expected at (1, 0, 2), with the
            // same x and z but at ground height.
            Game.Local.transform.position = new Vector3(1f, 0.8f, 2f);
            Run("die", "key b", "frames 3");
            Assert.Equal("True", Status("baby mode"));
            Assert.Equal(new Vector3(1f, 0f, 2f).ToString(), Status("avatar position"));
            Assert.NotEqual("None", Status("avatar skin"));
            // The stealth status "0" lists the local client id as hidden while in baby mode.
            Assert.Equal("0", Status("stealth"));
            Assert.True(StartOfRound.Instance.overrideSpectateCamera);
            // Leaving baby mode gives the spectate camera back and leaves the avatar sitting;
            // entering again reuses it standing.
            Run("key b", "frames 2");
            Assert.Equal("False", Status("baby mode"));
            Assert.False(StartOfRound.Instance.overrideSpectateCamera);
            Assert.Contains("Sitting=True", Status("avatar animator"));
            Run("key b", "frames 2");
            Assert.Equal("True", Status("baby mode"));
            Assert.Contains("Sitting=False", Status("avatar animator"));
        }

        [Fact]
        public void J05_TheCameraFollowsBehindLooksAroundAndSwitchesToFirstPerson()
        {
            Fresh();
            BabySpecAvatar baby = Baby();
            Transform cam = StartOfRound.Instance.spectateCamera.transform;
            // At the default scale the camera sits 1.65 away, measured from height 0.55; the
            // camera rule test doubles both the scale and this distance.
            Assert.Equal(1.65f, CameraDistance(0.55f), 2);
            Run("hold look 50 -20", "frames 10", "hold look 0 0");
            Assert.Equal(new Vector3(26f, 40f, 0f).ToString(), new Vector3(cam.eulerAngles.x, cam.eulerAngles.y, 0f).ToString());
            // A huge downward look over two frames must stop at pitch 75, so the pitch is clamped
            // rather than wrapped.
            Run("hold look 0 -5000", "frames 2", "hold look 0 0");
            Assert.Equal(75f, cam.eulerAngles.x, 2);
            // V switches to first person and hides the avatar's skinned mesh; pressing it again
            // shows the mesh.
            Run("key v", "frames 1");
            Assert.Equal("first person", Status("camera"));
            Assert.False(baby.GetComponentInChildren<SkinnedMeshRenderer>(true).enabled);
            Run("key v", "frames 1");
            Assert.True(baby.GetComponentInChildren<SkinnedMeshRenderer>(true).enabled);
        }

        [Fact]
        public void J06_TheBabyWalksSprintsJumpsAndStopsAtWalls()
        {
            Fresh();
            BabySpecAvatar baby = Baby();
            // The expected 4.6 equals the default WalkSpeed in the config file, so these 60 frames
            // amount to one second of walking; the sprint leg adds 7.5 over the next 60.
            Run("hold move 0 1", "frames 60");
            Assert.Equal(4.6f, baby.transform.position.z, 1);
            Run("hold sprint 1", "frames 60", "hold sprint 0", "hold move 0 0");
            Assert.Equal(4.6f + 7.5f, baby.transform.position.z, 1);
            // Ten frames after Space the baby is above 0.5, and another 60 frames bring it back to
            // the floor at 0.
            Run("key space", "frames 10");
            Assert.True(baby.transform.position.y > 0.5f);
            Run("frames 60");
            Assert.Equal(0f, baby.transform.position.y, 3);
            // Starting at z -6 and walking backward, the baby must stop against the wall between
            // -7.75 and -7 instead of passing through it.
            Teleport(new Vector3(0f, 0f, -6f));
            Run("hold move 0 -1", "frames 60", "hold move 0 0");
            Assert.InRange(baby.transform.position.z, -7.75f, -7f);
        }

        [Fact]
        public void J07_CryingStartsAndStopsAndEnemiesHearItWhenAllowed()
        {
            Fresh();
            // EmitAINoise is switched on before the player dies and the enemy is placed, so the
            // enemy can hear the crying.
            Run("set AI & Scan/EmitAINoise true", "die", "enemy");
            Baby();
            // 80 frames of crying must set the animator flag, show tears, play the sound and give
            // the enemy at least two noises.
            Run("key c", "frames 80");
            Assert.Equal("True", Status("avatar crying"));
            Assert.Contains("BabyCrying=True", Status("avatar animator"));
            Assert.Equal("True", Status("avatar tears"));
            Assert.Equal("True", Status("avatar crying sound"));
            Assert.True(int.Parse(Status("enemy noises heard")) >= 2);
            Run("key c", "frames 2");
            Assert.Equal("False", Status("avatar crying"));
            Assert.Equal("False", Status("avatar crying sound"));
        }

        [Fact]
        public void J08_InteractClimbsLaddersUsesEntrancesAndOpensUnlockedDoors()
        {
            Fresh();
            BabySpecAvatar baby = Baby();
            // The ladder at (-6, 0, 3) must show its prompt as soon as the baby is teleported
            // there, before any frame runs.
            Teleport(new Vector3(-6f, 0f, 3f));
            Assert.Equal("Climb : [E]", Status("cursor prompt"));
            Run("key e", "frames 1");
            Assert.Equal("True", Status("avatar climbing"));
            // Climbing for 80 frames ends off the ladder at height 4.
            Run("hold move 0 1", "frames 80", "hold move 0 0");
            Assert.Equal("False", Status("avatar climbing"));
            Assert.Equal(4f, baby.transform.position.y, 2);
            Teleport(new Vector3(6f, 0f, 3f));
            Assert.Equal("Enter : [E]", Status("cursor prompt"));
            // The entrance moves the baby inside to (0, -100, -14.8) and switches to interior
            // lighting without sun.
            Run("key e", "frames 2");
            Assert.Equal(new Vector3(0f, -100f, -14.8f).ToString(), Status("avatar position"));
            Assert.Equal("True", Status("player inside"));
            Assert.Equal("inside True, sun False", Status("lighting"));
            Teleport(new Vector3(-4f, -100f, -12f));
            Assert.Equal("Use door : [E]", Status("cursor prompt"));
            // Twenty frames pass before the first press on the unlocked door; each press then gets
            // twenty frames to open or close it, and the locked door stays shut throughout.
            Run("frames 20");
            Run("key e", "frames 20");
            Assert.Equal("Door open True, LockedDoor open False", Status("doors"));
            Run("key e", "frames 20");
            Assert.Equal("Door open False, LockedDoor open False", Status("doors"));
            Teleport(new Vector3(4f, -100f, -12f));
            // The locked door shows only "Locked", and pressing E there changes neither door.
            Assert.Equal("Locked", Status("cursor prompt"));
            Run("key e", "frames 2");
            Assert.Equal("Door open False, LockedDoor open False", Status("doors"));
        }

        [Fact]
        public void J09_TheHintShowsTheControlsHidesAndSitsUnderPoltergeistsText()
        {
            Fresh();
            // Dead but not in baby mode, the hint only offers entering baby mode.
            Run("die", "frames 2");
            Assert.Equal("Baby Maneater; [B]", Status("hint"));
            Run("key b", "frames 2");
            // In baby mode the hint lists the five controls in this order, separated by " | ".
            Assert.Equal("Hide BabySpec Controls; [H] | Switch Spectate Mode; [B] | Camera (3P); [V] | Toggle Light; [LMB] | Cry; [C]", Status("hint"));
            // Poltergeist's one-line text sits at -80: the hint's five lines go 22 below its bottom.
            Assert.Equal(new Vector3(0f, -162f, 0f).ToString(), Status("hint position"));
            // H collapses the hint to a single line that offers to show the controls again.
            Run("key h", "frames 1");
            Assert.Equal("Show BabySpec Controls; [H]", Status("hint"));
            // The second H shows the hint again, and with night vision off the light entry drops
            // out in the same frame.
            Run("key h", "set Movement/EnableNightVision false", "frames 1");
            Assert.DoesNotContain("Toggle Light", Status("hint"));
        }

        [Fact]
        public void J10_TheBabyLightTogglesOnlyWithNightVisionAndTheFallbackLightsInside()
        {
            Fresh();
            // The player is put inside the facility before the avatar spawns, so the fallback
            // light is on from the start.
            Game.Local.isInsideFactory = true;
            Game.Local.transform.position = new Vector3(0f, -100f, 0f);
            Baby();
            Assert.Equal("True", Status("fallback light"));
            Assert.Equal("Player0 False/False/body False, Player1 False/False, Player2 False/False", Status("night vision"));
            // LMB turns the baby light on at intensity 8 and switches the fallback light off.
            Run("key lmb", "frames 1");
            Assert.Equal("on True intensity 8", Status("baby lights"));
            Assert.Equal("False", Status("fallback light"));
            // A new LightIntensity applies to the lit baby light at once, without a frame.
            Run("set Client/LightIntensity 20");
            Assert.Equal("on True intensity 20", Status("baby lights"));
            // With night vision disabled, LMB turns the light off and the fallback light returns.
            Run("set Movement/EnableNightVision false", "key lmb", "frames 1");
            Assert.StartsWith("on False", Status("baby lights"));
            Assert.Equal("True", Status("fallback light"));
        }

        [Fact]
        public void J11_ShovelHitsStunTheBabyWhichStandsUpAgainWithFullHealth()
        {
            Fresh();
            Baby();
            // Each shovel hit from player1 takes 20 of the default 40 health, and the second hit
            // stuns the baby.
            Run("player1 hit", "frames 1");
            Assert.Equal("20", Status("avatar health"));
            Run("player1 hit", "frames 1");
            Assert.Equal("True", Status("avatar stunned"));
            Assert.Contains("FallOver=True", Status("avatar animator"));
            // After 185 frames the baby stands up with health reset to 40; a hit straight
            // afterwards deals nothing, while one 30 frames later lands again.
            Run("frames 185");
            Assert.Equal("False", Status("avatar stunned"));
            Assert.Equal("40", Status("avatar health"));
            Run("player1 hit", "frames 1");
            Assert.Equal("40", Status("avatar health"));
            Run("frames 30", "player1 hit", "frames 1");
            Assert.Equal("20", Status("avatar health"));

            // A remote owner's copy hears of the stun only through the client RPC: it stops crying.
            Run("key c");
            // The private RPC is found by reflection and invoked on the host's avatar with a
            // double argument of 0; if the name changes, GetMethod yields null and the call
            // throws.
            typeof(BabySpecAvatar).GetMethod("EnterStunnedDeathClientRpc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(Host.Avatar, new object[] { 0d });
            Assert.Equal("False", Status("avatar crying"));
        }

        [Fact]
        public void J12_EnemiesAndTurretsPassOverABabyModePlayer()
        {
            Fresh();
            Run("die");
            // Run returns the enemy report as lines; index 3 is the "in sight" line and index 6
            // the turret target, in the order of the list below.
            Assert.Equal("in sight: Player0", Run("enemy")[3]);
            // In baby mode Player0 is untargetable and left out of every sight query and of the
            // turret, while Player1 and Player2 stay visible.
            Run("key b", "frames 2");
            var seen = Run("enemy");
            Assert.Equal(new[] { "targetable Player0: False", "targetable Player1: True", "targetable Player2: True", "in sight: none",
                "closest in sight: none", "all in sight: Player1,Player2", "turret target: none" }, seen);
            // Reviving makes Player0 the turret's target again.
            Run("revive", "frames 1");
            Assert.Equal("turret target: Player0", Run("enemy")[6]);
        }

        [Fact]
        public void J13_TheBabyArmsNoMineAndSetsOffNoSpikes()
        {
            Fresh();
            BabySpecAvatar baby = Baby();
            // After 70 frames beside a mine and spikes, neither has reacted to the baby.
            Run("place mine", "place spikes", "frames 70");
            Assert.Equal("armed False, exploded False", Status("mine"));
            Assert.Equal("0", Status("spikes slammed"));
            // Stepping 5 units off the mine must not set it off either, and health stays at the
            // default 40.
            Teleport(baby.transform.position + new Vector3(5f, 0f, 0f));
            Assert.Equal("armed False, exploded False", Status("mine"));
            Assert.Equal("40", Status("avatar health"));
        }

        [Fact]
        public void J14_ALivingPlayerCarriesRocksAndDropsTheBaby()
        {
            Fresh();
            BabySpecAvatar baby = Baby();
            // The scan node names the owner and is shown by default.
            Assert.Equal("Baby Player0 (shown True)", Status("avatar scan"));
            // Player1's grab lifts the baby to height 1.1 and sets HoldingBaby.
            Run("player1 grab", "frames 2");
            Assert.Equal("True", Status("avatar held"));
            Assert.Equal(1.1f, baby.transform.position.y, 2);
            Assert.Contains("HoldingBaby=True", Status("avatar animator"));
            // Rocking counts 1 on player1 and makes the baby squirm; turning it off and dropping
            // the baby releases it and resets the count.
            Run("player1 rock on", "frames 1");
            Assert.Equal("True", Status("avatar rocked"));
            Assert.Equal("1", Status("player1 rock"));
            Assert.Contains("Squirming=True", Status("avatar animator"));
            Run("player1 rock off", "player1 drop", "frames 2");
            Assert.Equal("False", Status("avatar held"));
            Assert.Equal("0", Status("player1 rock"));
            Vector3 dropped = baby.transform.position;
            // After the drop the baby can walk more than 2 units forward in 30 frames.
            Run("hold move 0 1", "frames 30", "hold move 0 0");
            Assert.True(baby.transform.position.z > dropped.z + 2f);
            // Space while held frees the baby.
            Run("player1 grab", "frames 2", "key space", "frames 2");
            Assert.Equal("False", Status("avatar held"));
            // After 30 frames a new grab is made, then turning AllowGrabBaby off releases the baby
            // and marks it ungrabbable.
            Run("frames 30", "player1 grab", "frames 2", "set AI & Scan/AllowGrabBaby false", "frames 1");
            Assert.Equal("False", Status("avatar held"));
            Assert.StartsWith("False", Status("avatar grabbable"));
            // With ShowOnScan off the scan node is hidden, and a grab in the same run still leaves
            // the baby free.
            Run("player1 grab", "set AI & Scan/ShowOnScan false", "frames 2");
            Assert.Equal("False", Status("avatar held"));
            Assert.Equal("Baby Player0 (shown False)", Status("avatar scan"));
        }

        [Fact]
        public void J15_TheRolledSkinIsKeptForTheRoundAndItsPiecesAttach()
        {
            Fresh();
            // Only the Fancy weight is nonzero, so the roll must pick Fancy.
            Run("set Model & Skins/Baby maneater weight 0", "set Model & Skins/Fancy maneater weight 100",
                "set Model & Skins/Evil maneater weight 0", "set Model & Skins/Pacifier maneater weight 0");
            Baby();
            Assert.Equal("Fancy", Status("avatar skin"));
            // Fancy attaches a mustache and a monocle as cloned pieces.
            Assert.Equal("Mustache(Clone),Monocle(Clone)", Status("avatar cosmetics"));
            // After game over the weights favour Evil, yet entering baby mode again keeps the
            // Fancy skin rolled for the round.
            Run("gameover", "set Model & Skins/Fancy maneater weight 0", "set Model & Skins/Evil maneater weight 100", "key b", "frames 2");
            Assert.Equal("True", Status("baby mode"));
            Assert.Equal("Fancy", Status("avatar skin"));
        }

        [Fact]
        public void J16_BabyModePausesPoltergeistAndItsModeSwitchEndsBabyMode()
        {
            Fresh();
            Run("die", "frames 2");
            // Dead and not in baby mode, the player has Poltergeist active and vanilla spectating
            // off.
            Assert.StartsWith("active True, vanilla False, lights True, head True", Status("poltergeist"));
            Run("key b", "frames 2");
            // Baby mode pauses Poltergeist, gives vanilla spectating back, switches off its lights
            // and head, and shows its entry prompt.
            Assert.Equal("active False, vanilla True, lights False, head False, text Enter Ghost Mode : [Q]", Status("poltergeist"));
            // Poltergeist's own mode switch ends baby mode and makes Poltergeist active again.
            Run("poltergeist switch", "frames 2");
            Assert.Equal("False", Status("baby mode"));
            Assert.StartsWith("active True", Status("poltergeist"));
        }

        [Fact]
        public void J17_SpectatingFollowsTheBabyUntilTheGameOverCamera()
        {
            Fresh();
            Run("die");
            // The hint appears on death and is cleared on revive.
            Assert.NotEqual("", Status("hint"));
            Run("revive");
            Assert.Equal("", Status("hint"));
            Game.Local.isInsideFactory = true;
            Game.Local.transform.position = new Vector3(2f, -100f, -19f);
            Baby();
            // Inside the facility, culling targets the spectate camera and the tile the baby
            // stands in.
            Assert.Equal("target SpectateCamera, tile TileA", Status("culling"));
            Assert.Equal("inside True, sun False", Status("lighting"));
            // Game-over mode overrides the spectate camera; the game-over event then ends baby
            // mode, and culling drops its target.
            StartOfRound.Instance.SetSpectateCameraToGameOverMode(false, Game.Local);
            Assert.True(StartOfRound.Instance.overrideSpectateCamera);
            Run("gameover", "frames 1");
            Assert.Equal("False", Status("baby mode"));
            Assert.True(StartOfRound.Instance.spectateCameraInGameOverMode);
            Assert.StartsWith("target none", Status("culling"));
        }

        [Fact]
        public void J18_RoundEventsRemoveAvatarsAndLeavingTheLobbyReloadsTheFile()
        {
            Fresh();
            // Remote client 2 entering baby mode gets an avatar at (-3, 0, 0) and is listed as
            // hidden; its disconnect clears both.
            Run("remote 2 on", "frames 2");
            Assert.Contains("client 2 at (-3.00, 0.00, 0.00) active True", Status("avatars"));
            Assert.Equal("2", Status("stealth"));
            Run("dc 2", "frames 1");
            Assert.Equal("", Status("avatars"));
            Assert.Equal("", Status("stealth"));
            Baby();
            // A revive in the same run leaves no avatar and no hidden client, including remote
            // client 2's.
            Run("remote 2 on", "revive", "frames 1");
            Assert.Equal("", Status("avatars"));
            Assert.Equal("", Status("stealth"));
            Baby();
            // The ship leaving removes every avatar.
            Run("shipleave", "frames 1");
            Assert.Equal("", Status("avatars"));
            string file = Path.Combine(ConfigFolder, "com.babyspec.plugin.cfg");
            // The hand edit to the file only shows after leaving the lobby: after disconnect
            // WalkSpeed reads 9 and the network manager instance is gone.
            File.WriteAllText(file, File.ReadAllText(file).Replace("WalkSpeed = 4.6", "WalkSpeed = 9"));
            Run("disconnect");
            Assert.Equal("9", Status("setting WalkSpeed"));
            Assert.Null(BabySpecNetworkManager.Instance);
        }
    }
}
