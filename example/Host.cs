/*
 * Drives a scripted session of the game. The constructor boots it with BabySpec and any optional
 * plug-ins named. Run then takes one text command at a time, splits it into words, and lets
 * Execute dispatch on the first word. The targets are input presses, config changes, objects
 * placed near the baby, server RPCs or round events. Commands that answer return lines; the others
 * return nothing. Place and Enemy keep the objects they create in fields, so later commands and
 * Status can find them again. Status gathers game, avatar, light, HUD, setting and trap state into
 * name/value pairs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BabySpec.Avatar;
using BabySpec.Config;
using BabySpec.Networking;
using BabySpec.Stealth;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BabySpecExample
{
    /// <summary>
    /// Plays the game's part: boots the stand-in game with the plug-in, then carries out one
    /// command a line, each something the game or its players do.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Short names accepted by the key command, mapped to the control paths handed to
        /// InputSystem.Press. For example, "key lmb" presses "&lt;Mouse&gt;/leftButton". A name not
        /// listed throws KeyNotFoundException, which Run turns into a "Cannot do" line.
        /// </summary>
        static readonly Dictionary<string, string> Keys = new Dictionary<string, string>
        {
            ["b"] = "<Keyboard>/b", ["v"] = "<Keyboard>/v", ["c"] = "<Keyboard>/c", ["e"] = "<Keyboard>/e",
            ["h"] = "<Keyboard>/h", ["space"] = "<Keyboard>/space", ["lmb"] = "<Mouse>/leftButton",
        };

        /// <summary>
        /// Every object made by the place command, in order. Status reports mine and spike state
        /// from these and skips entries that have become null.
        /// </summary>
        public readonly List<GameObject> Placed = new List<GameObject>();
        /// <summary>
        /// Created together on the first enemy command and then only moved, never recreated.
        /// </summary>
        EnemyAI _enemy;
        Turret _turret;

        public Host(string configFolder, IEnumerable<string> mods)
        {
            // BabySpec.Plugin is always added last, so the optional plug-ins chosen by name come
            // before it in the list given to Game.Boot.
            var plugins = new List<Type>();
            if (mods.Contains("poltergeist")) plugins.Add(typeof(Poltergeist.PoltergeistPlugin));
            if (mods.Contains("cosmetics")) plugins.Add(typeof(BabyManeaterCosmetics.BabyManeaterPlugin));
            plugins.Add(typeof(BabySpec.Plugin));
            Game.Boot(configFolder, plugins.ToArray());
        }

        /// <summary>
        /// Null while BabySpecNetworkManager.Instance is null, thanks to the null-conditional call.
        /// </summary>
        public static BabySpecAvatar Avatar => BabySpecNetworkManager.Instance?.GetAvatar(0);
        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException when BabySpec was not loaded; Run
        /// reports that as a failed command.
        /// </summary>
        public static ConfigFile Config => Chainloader.PluginInfos[BabySpec.Plugin.PluginGuid].Instance.Config;
        /// <summary>
        /// Commands that need the baby fail through this InvalidOperationException, and Run shows
        /// its message as the answer.
        /// </summary>
        static Transform Baby => (Avatar ?? throw new InvalidOperationException("no baby yet: die, then key b")).transform;
        static PlayerControllerB Player1 => Game.Players[1];
        /// <summary>
        /// Formats with at most two decimals and a dot whatever the machine's culture: 1.234f gives
        /// "1.23", 2f gives "2".
        /// </summary>
        static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// Parses with the invariant culture, so "0.5" works everywhere. "0,5" throws
        /// FormatException, which Run catches.
        /// </summary>
        static float P(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>Carries out one command line and returns what it answers.</summary>
        public IEnumerable<string> Run(string line)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are comments and produce no answer.
            if (line.Length == 0 || line.StartsWith("#")) return Array.Empty<string>();
            // Repeated spaces are dropped, so "key  b" still gives the two words "key" and "b".
            // w[0] always exists because the trimmed line is not empty.
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only the listed exception types become a "Cannot do" line; any other type propagates
            // to the caller. Enemy is an iterator, so its code runs only when the caller
            // enumerates the result, after this try has returned, and its exceptions are not
            // converted here.
            try
            {
                // Execute returns null for commands that only act, so the caller always gets a
                // sequence.
                return Execute(line, w) ?? Array.Empty<string>();
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is KeyNotFoundException
                || e is InvalidOperationException || e is ArgumentException)
            {
                return new[] { $"Cannot do '{line}': {e.Message}" };
            }
        }

        IEnumerable<string> Execute(string line, string[] w)
        {
            switch (w[0])
            {
                case "die": Game.Local.KillPlayer(Vector3.zero); break;
                case "key": InputSystem.Press(Keys[w[1]]); break;
                case "hold":
                    // The action name is the argument with its first letter upper-cased: "sprint"
                    // becomes "Sprint", "move" becomes "Move".
                    InputAction action = Game.Actions.FindAction(char.ToUpperInvariant(w[1][0]) + w[1].Substring(1), true);
                    // Sprint takes one float, which is boxed. Every other action takes two floats
                    // as a Vector2: "hold move 0 1" holds (0, 1).
                    InputSystem.Hold(action, w[1] == "sprint" ? (object)P(w[2]) : new Vector2(P(w[2]), P(w[3])));
                    break;
                // "frames 3" advances the loop three times; 0 or a negative count advances
                // nothing.
                case "frames": for (int i = int.Parse(w[1]); i > 0; i--) EngineLoop.Frame(); break;
                case "status": return Status().Select(s => $"{s.Key}: {s.Value}");
                case "set":
                    // The setting path is everything between "set " (four characters) and the last
                    // space, so the path may contain spaces. For example, "set General/Speed 2"
                    // gives "General/Speed". A line such as "set x" makes the length -1, and the
                    // resulting ArgumentOutOfRangeException is an ArgumentException that Run
                    // catches.
                    string path = line.Substring(4, line.LastIndexOf(' ') - 4);
                    // First throws InvalidOperationException when no entry matches, and Run
                    // reports it.
                    ConfigEntryBase entry = Config.Entries.First(e => $"{e.Section}/{e.Key}" == path);
                    // The last word is converted to the runtime type of the default value, so
                    // "true" works for a bool and "2.5" for a float. Assigning BoxedValue goes
                    // through ConfigEntry.Value, which clamps the value, saves the file and raises
                    // SettingChanged.
                    entry.BoxedValue = Convert.ChangeType(w[w.Length - 1], entry.DefaultValue.GetType(), CultureInfo.InvariantCulture);
                    break;
                case "player1": Player1Does(w); break;
                case "place": Place(w[1]); break;
                case "explode":
                    // The blast is 0.3 above the baby and, unless a first argument gives another
                    // offset, 1 unit along +X. "explode 3" puts it at baby + (3, 0.3, 0).
                    Vector3 at = Baby.position + new Vector3(w.Length > 1 ? P(w[1]) : 1f, 0.3f, 0f);
                    Landmine.SpawnExplosion(at, true, Landmine.KillRange, Landmine.DamageRange, Landmine.NonLethalDamage);
                    break;
                case "enemy": return Enemy();
                case "remote":
                    ulong client = ulong.Parse(w[1]);
                    // First throws InvalidOperationException when no player has that client id.
                    PlayerControllerB remote = Game.Players.First(p => p.actualClientId == client);
                    // The RPC is called as if client sent it, by filling SenderClientId in the
                    // receive parameters.
                    var sender = new ServerRpcParams { Receive = new ServerRpcReceiveParams { SenderClientId = client } };
                    // "on" sets the first flag and "despawn" the second; any other word leaves
                    // both false. The remote player's position and inside flag are passed along.
                    BabySpecNetworkManager.Instance.SetBabyModeServerRpc(w[2] == "on", w[2] == "despawn", remote.transform.position, remote.isInsideFactory, sender);
                    break;
                case "revive": StartOfRound.Instance.ReviveDeadPlayers(); break;
                case "shipleave": StartOfRound.Instance.ShipLeave(); break;
                case "gameover": StartOfRound.Instance.SetSpectateCameraToGameOverMode(true, Game.Local); break;
                case "dc":
                    ulong id = ulong.Parse(w[1]);
                    // FindIndex gives -1 when no player has that id, and -1 is passed on
                    // unchanged.
                    StartOfRound.Instance.OnPlayerDC(Array.FindIndex(Game.Players, p => p.actualClientId == id), id);
                    break;
                case "disconnect": GameNetworkManager.Instance.Disconnect(); break;
                case "poltergeist": Poltergeist.SpectatorCamController.instance.SwitchModes(false); break;
                default: return new[] { $"Unknown command '{w[0]}'." };
            }
            // Commands that only act have no answer lines.
            return null;
        }

        /// <summary>Player 1 steps up to the baby and looks at it before grabbing or swinging.</summary>
        static void Player1Does(string[] w)
        {
            // Before grabbing or hitting, player 1 is moved 1.2 units along +X from the baby. Its
            // camera is then turned toward a point 0.3 above the baby. With the baby at the
            // origin, player 1 stands at (1.2, 0, 0) and looks at (0, 0.3, 0).
            if (w[1] == "grab" || w[1] == "hit")
            {
                Vector3 baby = Baby.position;
                Player1.transform.position = baby + new Vector3(1.2f, 0f, 0f);
                Transform eye = Player1.gameplayCamera.transform;
                eye.rotation = Quaternion.LookRotation(baby + Vector3.up * 0.3f - eye.position, Vector3.up);
            }
            switch (w[1])
            {
                case "grab": Player1.BeginGrabObject(); break;
                case "drop": Player1.DiscardHeldObject(); break;
                case "hit": Player1.SwingShovel(); break;
                // Only the exact word "on" starts rocking; any other word passes false.
                case "rock": Player1.ActivateItem(w[2] == "on"); break;
                // Run reports this as "Cannot do", with the player1 message.
                default: throw new FormatException($"player1 cannot '{w[1]}'");
            }
        }

        void Place(string what)
        {
            // Every placed object is a trigger box 1.5 wide, 1 high and 1.5 deep, centred half a
            // unit above the baby.
            Vector3 at = Baby.position + Vector3.up * 0.5f;
            var go = new GameObject("Placed " + what);
            go.transform.position = at;
            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(1.5f, 1f, 1.5f);
            switch (what)
            {
                case "mine": go.AddComponent<Landmine>(); break;
                case "spikes": go.AddComponent<SpikeRoofTrap>(); break;
                case "outofbounds": go.AddComponent<OutOfBoundsTrigger>(); break;
                case "kill": go.AddComponent<KillLocalPlayer>(); break;
                case "hurt": go.AddComponent<KillLocalPlayer>().justDamage = true; break;
                // The object is destroyed before throwing, so an unknown kind leaves nothing
                // behind and is never added to Placed.
                default: UnityEngine.Object.Destroy(go); throw new FormatException($"cannot place '{what}'");
            }
            Placed.Add(go);
        }

        IEnumerable<string> Enemy()
        {
            // The dead body's position is used when there is one, otherwise the live player's
            // position.
            Vector3 body = Game.Local.deadBody != null ? Game.Local.deadBody.transform.position : Game.Local.transform.position;
            if (_enemy == null)
            {
                _enemy = new GameObject("Enemy").AddComponent<EnemyAI>();
                _turret = new GameObject("Turret").AddComponent<Turret>();
            }
            // Each call moves the enemy 1 unit along +Z and the turret 1 unit along -Z from that
            // point, so the checks below run from the current spot.
            _enemy.transform.position = body + new Vector3(0f, 0f, 1f);
            _turret.transform.position = body + new Vector3(0f, 0f, -1f);
            // A null player prints as "none".
            string Name(PlayerControllerB p) => p == null ? "none" : p.playerUsername;
            foreach (PlayerControllerB p in Game.Players) yield return $"targetable {p.playerUsername}: {_enemy.PlayerIsTargetable(p)}";
            yield return $"in sight: {Name(_enemy.CheckLineOfSightForPlayer())}";
            yield return $"closest in sight: {Name(_enemy.CheckLineOfSightForClosestPlayer())}";
            PlayerControllerB[] all = _enemy.GetAllPlayersInLineOfSight();
            // A null array also prints as "none"; otherwise the names are joined with commas.
            yield return $"all in sight: {(all == null ? "none" : string.Join(",", all.Select(Name)))}";
            yield return $"turret target: {Name(_turret.CheckForPlayersInLineOfSight())}";
        }

        /// <summary>What a player (and the host) can see, one name and value a line.</summary>
        public Dictionary<string, string> Status()
        {
            // A fresh dictionary is built on every call, so keys present only conditionally, such
            // as the avatar or mine entries, vanish when their object is gone.
            var s = new Dictionary<string, string>();
            PlayerControllerB local = Game.Local;
            StartOfRound round = StartOfRound.Instance;
            BabySpecCameraController cam = BabySpecCameraController.Instance;
            s["player dead"] = local.isPlayerDead.ToString();
            s["player inside"] = local.isInsideFactory.ToString();
            // The player counts as spectating exactly when the round's active camera is its
            // spectate camera.
            s["spectating"] = (round.activeCamera == round.spectateCamera).ToString();
            // With no camera controller, baby mode reads False and the camera reads first person.
            s["baby mode"] = (cam != null && cam.IsBabyModeActive).ToString();
            s["camera"] = cam != null && cam.IsThirdPerson ? "third person" : "first person";
            s["camera position"] = round.spectateCamera.transform.position.ToString();
            s["camera angles"] = round.spectateCamera.transform.eulerAngles.ToString();
            BabySpecAvatar av = Avatar;
            s["avatar"] = av == null ? "none" : "spawned";
            if (av != null)
            {
                s["avatar active"] = av.IsActiveAvatar.ToString();
                s["avatar position"] = av.transform.position.ToString();
                s["avatar inside"] = av.IsInsideFactory.ToString();
                // The private _currentHealth field is read by reflection. If it is absent,
                // GetField gives null, and the resulting NullReferenceException is not a type Run
                // catches.
                s["avatar health"] = typeof(BabySpecAvatar).GetField("_currentHealth", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(av)!.ToString()!;
                s["avatar stunned"] = av.IsStunnedDead.ToString();
                s["avatar crying"] = av.IsCrying.ToString();
                s["avatar held"] = av.IsBeingHeld.ToString();
                s["avatar rocked"] = av.IsBeingRocked.ToString();
                s["avatar climbing"] = av.IsClimbingLadder.ToString();
                s["avatar skin"] = av.SkinType.ToString();
                // Cosmetics are the descendants of this bone, inactive ones included, whose names
                // end in "(Clone)". The value is empty when the path does not exist.
                Transform bones = av.transform.Find("BabyVisualRoot/BabyMeshContainer/BabyAnimContainer/Spine1");
                s["avatar cosmetics"] = bones == null ? "" : string.Join(",", bones.GetComponentsInChildren<Transform>(true)
                    .Where(t => t.name.EndsWith("(Clone)")).Select(t => t.name));
                Animator anim = av.GetComponentInChildren<Animator>(true);
                // Prints each fixed animator flag as name=value, for example "BabyRunning=False
                // Sitting=True".
                s["avatar animator"] = anim == null ? "" : string.Join(" ", new[] { "BabyRunning", "Sitting", "HoldingBaby", "Squirming", "FallOver", "BabyCrying" }
                    .Select(b => $"{b}={anim.GetBool(b)}"));
                // The first audio source that has a clip stands for the crying sound.
                AudioSource cry = av.GetComponentsInChildren<AudioSource>(true).FirstOrDefault(a => a.clip != null);
                s["avatar crying sound"] = (cry != null && cry.isPlaying).ToString();
                ParticleSystem tears = av.GetComponentInChildren<ParticleSystem>(true);
                s["avatar tears"] = (tears != null && tears.isPlaying).ToString();
                ScanNodeProperties scan = av.GetComponentInChildren<ScanNodeProperties>(true);
                s["avatar scan"] = $"{scan.headerText} (shown {scan.gameObject.activeInHierarchy})";
                BabySpecGrabbable grab = av.GetComponent<BabySpecGrabbable>();
                s["avatar grabbable"] = $"{grab.grabbable} ({grab.itemProperties?.itemName})";
            }
            s["avatars"] = BabySpecNetworkManager.Instance == null ? "" : string.Join(", ", BabySpecNetworkManager.Instance.GetAllAvatars()
                .Where(a => a != null).Select(a => $"client {a.OwnerPlayerClientId} at {a.transform.position} active {a.IsActiveAvatar}"));
            Light[] babyLights = UnityEngine.Object.FindObjectsOfType<Light>().Where(l => l.name.StartsWith("BabySpecLight")).ToArray();
            // "On" is True if any light named BabySpecLight... is enabled. The intensity shown is
            // the first such light's, or 0 when there is none.
            s["baby lights"] = $"on {babyLights.Any(l => l.enabled)} intensity {F(babyLights.FirstOrDefault()?.intensity ?? 0f)}";
            Light fallback = UnityEngine.Object.FindObjectsOfType<Light>().FirstOrDefault(l => l.name == "BabySpecDefaultPlayerLight");
            s["fallback light"] = (fallback != null && fallback.enabled).ToString();
            // One entry per player: name, night vision and night-vision radar, plus "/body" and
            // the body's radar flag once a dead body exists.
            s["night vision"] = string.Join(", ", Game.Players.Select(p => $"{p.playerUsername} {p.nightVision.enabled}/{p.nightVisionRadar.enabled}"
                + (p.deadBody != null ? $"/body {p.deadBody.nightVisionRadar.enabled}" : "")));
            TextMeshProUGUI hint = UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().FirstOrDefault(t => t.name == "BabySpecControlsText");
            // Empty when the hint is missing or inactive. Otherwise trailing whitespace is
            // trimmed, newlines become " | " and carriage returns are removed, keeping the value
            // on one line.
            s["hint"] = hint == null || !hint.gameObject.activeSelf ? "" : hint.text.TrimEnd().Replace("\n", " | ").Replace("\r", "");
            s["hint position"] = hint == null ? "" : hint.transform.localPosition.ToString();
            s["cursor prompt"] = local.cursorTip.text;
            // Lists every public static property of BabySpecConfig under "setting <name>",
            // formatted invariantly.
            foreach (PropertyInfo p in typeof(BabySpecConfig).GetProperties(BindingFlags.Public | BindingFlags.Static))
                s["setting " + p.Name] = Convert.ToString(p.GetValue(null), CultureInfo.InvariantCulture)!;
            // Client ids are sorted so the output does not depend on the order the manager keeps
            // them in.
            s["stealth"] = string.Join(",", BabyStealthManager.GetAllStealthClientIds().OrderBy(i => i));
            s["culling"] = $"target {round.occlusionCuller.TargetOverride?.name ?? "none"}, tile {round.occlusionCuller.CurrentTile?.name ?? "none"}";
            TimeOfDay time = UnityEngine.Object.FindObjectOfType<TimeOfDay>();
            s["lighting"] = $"inside {time.insideLighting}, sun {time.sunDirect.enabled}";
            s["doors"] = string.Join(", ", UnityEngine.Object.FindObjectsOfType<DoorLock>().Select(d => $"{d.name} open {d.isDoorOpened}"));
            s["player1 holding"] = Player1.currentlyHeldObjectServer?.name ?? "nothing";
            s["player1 rock"] = Player1.playerBodyAnimator.GetInteger("RockBaby").ToString();
            // Every placed trap writes to the same two keys, so with several mines or spike traps
            // only the last one in Placed is shown.
            foreach (GameObject trap in Placed.Where(t => t != null))
            {
                if (trap.GetComponent<Landmine>() is Landmine mine) s["mine"] = $"armed {mine.mineActivated}, exploded {mine.hasExploded}";
                if (trap.GetComponent<SpikeRoofTrap>() is SpikeRoofTrap spikes) s["spikes slammed"] = spikes.slamCount.ToString();
            }
            // Only shown once an enemy command has created the enemy.
            if (_enemy != null) s["enemy noises heard"] = _enemy.noisesHeard.ToString();
            // The type pattern fails on null, so the poltergeist line appears only while its
            // camera controller exists.
            if (Poltergeist.SpectatorCamController.instance is Poltergeist.SpectatorCamController ghost)
                s["poltergeist"] = $"active {Poltergeist.Patches.camControllerActive}, vanilla {Poltergeist.Patches.vanillaMode}, lights {ghost.lights.Any(l => l.enabled)}, head {ghost.head.isActive}, text {ghost.controlsText.text.Replace("\n", " | ")}";
            return s;
        }
    }
}
