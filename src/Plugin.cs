/*
 * Plays meltdown-escape music by loading three WAV files from the plugin's own folder at startup
 * and driving one shared AudioSource from three Harmony postfixes. A postfix on
 * RoundManager.Update polls each frame for a meltdown object. When it finds one, it plays the clip
 * chosen by the version setting and sets MeltdownActive, which stops further polling. When the
 * ship leaves during an active meltdown, the same source switches to a one-shot outro, and filling
 * the end-of-game stats stops the audio and clears the flag so the next meltdown can be detected.
 * Volume, looping and version come from BepInEx config entries, with the first two optionally
 * exposed through LethalConfig.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using System;
using System.IO;
using System.Reflection;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;

namespace LethalCompanyL4D
{
    /// <summary>
    /// Both dependencies are soft, so the plugin loads without them; the LethalConfig one is
    /// checked again at runtime before its menu is built.
    /// </summary>
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    [BepInDependency("ainavt.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("me.loaforc.soundapi", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves both as the BepInEx plugin id and as the Harmony instance id used when patching.
        /// </summary>
        private const string ModGUID = "ObnevexL4DMeltdown";
        private const string ModName = "L4D Meltdown and Escape Music Pack";
        private const string ModVersion = "1.3.1";

        public static ManualLogSource Log;

        // Cached audio payload trackers
        private static AudioClip l4d1Music;
        /// <summary>
        /// Loaded once in Awake and null if its file is missing or fails to load; GetSelectedClip
        /// returns it for the default version and as the fallback.
        /// </summary>
        private static AudioClip l4d2Music;
        /// <summary>
        /// Played only by ShipLeavePatch; when null, the outro switch is skipped and the meltdown
        /// track keeps playing.
        /// </summary>
        private static AudioClip monstersWithinMusic;

        // Configuration layout parameters
        public static ConfigEntry<float> MusicVolume;
        public static ConfigEntry<bool> LoopMusic;
        /// <summary>
        /// Constrained to the two listed strings by AcceptableValueList; GetSelectedClip compares
        /// only against the first, so any other value selects the second version's clip.
        /// </summary>
        public static ConfigEntry<string> GameVersion;

        /// <summary>
        /// Shared lifecycle flag: FacilityMeltdownPatch sets it once music starts, ShipLeavePatch
        /// reads it, and ScoreScreenPatch clears it; while it is true the per-frame scan is skipped
        /// entirely.
        /// </summary>
        public static bool MeltdownActive = false;
        /// <summary>
        /// Created lazily on the first detected meltdown and reused afterwards by all three
        /// patches.
        /// </summary>
        private static AudioSource customAudioSource;
        /// <summary>
        /// Accumulates frame time only while scanning, so the waiting message is logged about once
        /// every three seconds instead of every frame.
        /// </summary>
        private static float logCooldown = 0f;

        void Awake()
        {
            Log = Logger;
            Log.LogInfo("==================================================");
            Log.LogInfo($"{ModName} v{ModVersion} is bootstrapping...");
            Log.LogInfo("==================================================");

            // 1. Bind configuration entries safely
            try
            {
                // Bind returns the value already stored in the config file when one exists, and
                // the default otherwise.
                MusicVolume = Config.Bind("General", "Volume", 0.8f, "Volume of the music tracks (0.0 - 1.0)");
                LoopMusic = Config.Bind("General", "Loop Meltdown Music", true, "Should the music loop during the escape?");
                GameVersion = Config.Bind("General", "Meltdown Version", "Left 4 Dead 2",
                    new ConfigDescription("Select version.", new AcceptableValueList<string>("Left 4 Dead 1", "Left 4 Dead 2")));
                Log.LogInfo("Configuration entries bound successfully.");
            }
            catch (Exception e)
            {
                Log.LogError($"CRITICAL: Failed to bind configuration items: {e.Message}");
            }

            // 2. Initialize LethalConfig UI if present
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("ainavt.lethalconfig"))
            {
                Log.LogInfo("LethalConfig detected, initializing menu layout...");
                // Keeping the LethalConfig types inside a separate method means they are only
                // resolved when this call runs, which happens only when that plugin is installed.
                SetupLethalConfig();
            }

            // 3. Dynamically locate actual deployment folder
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Log.LogInfo($"Target assembly deployment folder located at: {folder}");

            // 4. Load audio clips via absolute wav loader
            l4d1Music = LoadWavDirectly(folder, "skin_on_our_teeth_l4d1.wav", "L4D1 Meltdown Theme");
            l4d2Music = LoadWavDirectly(folder, "skin_on_our_teeth_l4d2.wav", "L4D2 Meltdown Theme");
            monstersWithinMusic = LoadWavDirectly(folder, "the_monsters_within.wav", "The Monsters Within Outro Theme");

            // 5. Apply Harmony runtime hooks
            try
            {
                Log.LogInfo("Attempting to apply Harmony injection hooks...");
                Harmony harmony = new Harmony(ModGUID);
                // Applies every HarmonyPatch-attributed class in this assembly, which here are the
                // three nested patch classes below.
                harmony.PatchAll();
                Log.LogInfo("All Harmony hooks applied successfully to the runtime.");
            }
            catch (Exception e)
            {
                Log.LogError($"CRITICAL: Harmony runtime patching collapsed: {e.Message}");
            }
        }

        private void SetupLethalConfig()
        {
            // Only volume and looping get menu items; the version choice is changed through the
            // config file.
            var volumeSlider = new FloatSliderConfigItem(MusicVolume, new FloatSliderOptions { Min = 0f, Max = 1f });
            var loopToggle = new BoolCheckBoxConfigItem(LoopMusic, new BoolCheckBoxOptions());
            
            LethalConfigManager.AddConfigItem(volumeSlider);
            LethalConfigManager.AddConfigItem(loopToggle);
            Log.LogInfo("LethalConfig UI elements pushed into the registration pipe.");
        }

        private AudioClip LoadWavDirectly(string folder, string filename, string displayName)
        {
            string filePath = Path.Combine(folder, filename);
            Log.LogInfo($"Preparing payload registry hook for: {filename}");

            // A missing file is logged and reported as null without attempting a request.
            if (!File.Exists(filePath))
            {
                Log.LogError($"FILE MISSING: The required file '{filename}' was NOT found inside folder: {folder}!");
                return null;
            }

            try
            {
                string url = "file://" + filePath.Replace("\\", "/");
                Log.LogInfo($"Opening multimedia transmission channel to URI: {url}");

                // The using block disposes the request on every return path, including the timeout
                // and after the clip has been taken.
                using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.WAV))
                {
                    ((DownloadHandlerAudioClip)www.downloadHandler).streamAudio = true;
                    www.SendWebRequest();

                    var timeoutClock = System.Diagnostics.Stopwatch.StartNew();
                    while (!www.isDone)
                    {
                        // The loop blocks the main thread polling isDone for at most 10 seconds.
                        // Hitting that bound returns null, which the meltdown patch treats as an
                        // aborted playback.
                        if (timeoutClock.Elapsed.TotalSeconds > 10)
                        {
                            Log.LogError($"TIMEOUT ERROR: File sync load hung up on decoding: {filename}!");
                            return null;
                        }
                    }

                    // Only a successful request whose clip reports a fully loaded state is
                    // returned; a failed request, an undecoded clip or an exception all fall
                    // through to the final null.
                    if (www.result == UnityWebRequest.Result.Success)
                    {
                        AudioClip clip = DownloadHandlerAudioClip.GetContent(www);
                        if (clip != null && clip.loadState == AudioDataLoadState.Loaded)
                        {
                            Log.LogInfo($"SUCCESS: {displayName} dynamically compressed and loaded! Length: {clip.length}s, Channels: {clip.channels}");
                            return clip;
                        }
                        else
                        {
                            Log.LogError($"DECODE FAILURE: File found but Unity returned an empty or uninitialized AudioClip memory chunk for {filename}.");
                        }
                    }
                    else
                    {
                        Log.LogError($"NETWORK ERROR: UnityWebRequest failed to handshake with local filesystem file {filename}. Error: {www.error}");
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError($"FATAL EXCEPTION while loading wave payload {filename}: {e.Message}\nStack: {e.StackTrace}");
            }
            return null;
        }

        /// <summary>
        /// Returns the first-version clip only when that version is selected and it loaded. Every
        /// other case returns the second-version clip, which may itself be null, since there is no
        /// fallback in the other direction.
        /// </summary>
        public static AudioClip GetSelectedClip()
        {
            Log.LogInfo($"Evaluating fallback routing logic. Selected version choice: '{GameVersion.Value}'");
            if (GameVersion.Value == "Left 4 Dead 1")
            {
                if (l4d1Music != null) return l4d1Music;
                Log.LogWarning("L4D1 clip is null, falling back to L4D2 archive array.");
            }
            return l4d2Music;
        }

        [HarmonyPatch(typeof(RoundManager), "Update")]
        public class FacilityMeltdownPatch
        {
            [HarmonyPostfix]
            static void Postfix()
            {
                // Once music has started, the scan stops until ScoreScreenPatch clears the flag,
                // and the log cooldown pauses with it.
                if (MeltdownActive) return;

                // Increment cooldown gauge timer
                logCooldown += Time.deltaTime;
                bool shouldLog = false;
                // Example: at 60 frames per second deltaTime is about 0.0167, so the threshold is
                // crossed after roughly 180 frames; any overshoot is discarded by resetting to
                // zero rather than subtracting.
                if (logCooldown >= 3.0f)
                {
                    shouldLog = true;
                    logCooldown = 0f; // Reset cooldown window
                }

                // Try the common object names of the meltdown handler
                GameObject meltdownObject = GameObject.Find("MeltdownHandler") ??
                                            GameObject.Find("FacilityMeltdownLogic") ??
                                            GameObject.Find("MeltdownHandler(Clone)");

                // Monitor context telemetry
                if (shouldLog && meltdownObject == null)
                {
                    Plugin.Log.LogInfo($"Scanner active: Waiting for facility disaster sequence objects to spawn...");
                }

                if (meltdownObject != null)
                {
                    Plugin.Log.LogInfo($"DISASTER FOUND! Detected active object mapping signature: '{meltdownObject.name}'");
                    AudioClip clipToPlay = Plugin.GetSelectedClip();
                    
                    // The flag is left false here, so on the next frame the object is found again
                    // and this abort repeats for as long as the object exists and the clip is
                    // null.
                    if (clipToPlay == null)
                    {
                        Plugin.Log.LogError("ABORT: Selected Left 4 Dead AudioClip asset reference is completely NULL. Cannot play audio streams!");
                        return;
                    }

                    Plugin.MeltdownActive = true;
                    Plugin.Log.LogInfo("Meltdown lifecycle confirmed state true. Initializing custom background sound pipeline...");

                    try
                    {
                        // Unity's null check is also true for a destroyed object, so the hub is
                        // rebuilt if it was destroyed; otherwise DontDestroyOnLoad keeps it across
                        // scene loads.
                        if (Plugin.customAudioSource == null)
                        {
                            Plugin.Log.LogInfo("Constructing independent Unity GameObject tracking hub: 'L4DCustomAudio'...");
                            GameObject audioHub = new GameObject("L4DCustomAudio");
                            Plugin.customAudioSource = audioHub.AddComponent<AudioSource>();
                            UnityEngine.Object.DontDestroyOnLoad(audioHub);
                            Plugin.Log.LogInfo("Custom AudioSource attached and injected to DontDestroyOnLoad stack container.");
                        }

                        // Reconfigure mixer instance
                        Plugin.customAudioSource.Stop();
                        Plugin.customAudioSource.clip = clipToPlay;
                        Plugin.customAudioSource.volume = Plugin.MusicVolume.Value;
                        Plugin.customAudioSource.loop = Plugin.LoopMusic.Value;
                        // A spatial blend of zero makes the source ignore listener position, so
                        // the music is heard at the same level everywhere.
                        Plugin.customAudioSource.spatialBlend = 0f; // Engage 2D stereo playback
                        
                        // Trigger asset stream
                        Plugin.customAudioSource.Play();
                        Plugin.Log.LogInfo($"AUDIO PLAYING: Left 4 Dead escape theme successfully bypassed local API blockages and is active at volume: {Plugin.MusicVolume.Value}");
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogError($"FATAL: Failed to fire independent custom global audio stream channels: {e.Message}");
                    }
                }
            }
        }

        [HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
        public class ShipLeavePatch
        {
            [HarmonyPostfix]
            static void Postfix()
            {
                Plugin.Log.LogInfo($"ShipLeave intercept event called. Current disaster lifecycle state flag (MeltdownActive): {Plugin.MeltdownActive}");
                // Without an active meltdown, or with no outro clip loaded, this does nothing and
                // any current track continues.
                if (Plugin.MeltdownActive && Plugin.monstersWithinMusic != null)
                {
                    Plugin.Log.LogInfo("Transitioning audio layout. Switching active tracks to 'The Monsters Within' outro score...");
                    try
                    {
                        if (Plugin.customAudioSource != null)
                        {
                            Plugin.customAudioSource.Stop();
                            Plugin.customAudioSource.clip = Plugin.monstersWithinMusic;
                            Plugin.customAudioSource.volume = Plugin.MusicVolume.Value;
                            // Looping is forced off regardless of the LoopMusic setting, so the
                            // outro plays once.
                            Plugin.customAudioSource.loop = false;
                            Plugin.customAudioSource.Play();
                            Plugin.Log.LogInfo("Outro theme successfully forced on the global master track speaker.");
                        }
                        else
                        {
                            Plugin.Log.LogWarning("Cannot route outro theme: Custom AudioSource emitter instance is missing/null!");
                        }
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogError($"Failed to play escape outro music: {e.Message}");
                    }
                }
            }
        }

        [HarmonyPatch(typeof(HUDManager), "FillEndGameStats")]
        public class ScoreScreenPatch
        {
            [HarmonyPostfix]
            static void Postfix()
            {
                Plugin.Log.LogInfo("FillEndGameStats event caught. Flushing disaster trackers and stopping audio execution lines...");
                // Cleared unconditionally, which re-arms the scan in FacilityMeltdownPatch for the
                // next round; the clip stays assigned to the source but is replaced at the next
                // detection.
                Plugin.MeltdownActive = false;

                try
                {
                    if (Plugin.customAudioSource != null)
                    {
                        Plugin.customAudioSource.Stop();
                        Plugin.Log.LogInfo("All custom Left 4 Dead music channels successfully silenced.");
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Error resetting audio channels at round end: {e.Message}");
                }
            }
        }
    }
}
