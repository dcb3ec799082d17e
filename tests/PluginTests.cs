/*
 * Runs the plugin against the stubs from load to score screen. Each test writes three short WAV
 * tracks beside the plugin's assembly and sometimes a cfg file, then loads the plugin by adding it
 * to a GameObject. It then drives RoundManager.Update, StartOfRound.ShipLeave and
 * HUDManager.FillEndGameStats. Finally it checks the captured log and the AudioSource on the
 * object named L4DCustomAudio. The constructor sends Console output into a buffer, and Dispose
 * restores the console, clears both shared registries, removes the Harmony patches, destroys the
 * named objects and deletes the config folder, so one test's state does not reach the next.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LethalCompanyL4D;
using LethalConfig;
using LethalConfig.ConfigItems;
using UnityEngine;
using Xunit;

// The plugin's state is static and each load applies its patches again: the tests of this one
// class run one at a time, each loading the plugin afresh and unpatching it afterwards.
public class PluginTests : IDisposable
{
    /// <summary>
    /// The tracks are written into the folder of the assembly that holds Plugin, where the load
    /// test expects them to be found.
    /// </summary>
    private static readonly string PluginFolder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
    /// <summary>
    /// This path is relative to the working directory, like the path the BaseUnityPlugin stub
    /// opens, so a file written here is read on the next load.
    /// </summary>
    private const string ConfigDir = "BepInEx/config";
    private const string L4D1 = "skin_on_our_teeth_l4d1", L4D2 = "skin_on_our_teeth_l4d2", Outro = "the_monsters_within";

    private readonly StringWriter log = new StringWriter();
    private readonly TextWriter console = Console.Out;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own Game object and
    /// RoundManager.
    /// </summary>
    private readonly GameObject game = new GameObject("Game");
    private readonly RoundManager roundManager;

    /// <summary>
    /// The three lengths (3, 5 and 7 s) are distinct, so a loaded clip can be told apart by its
    /// length. MeltdownActive is static and is reset here because a previous test may have left it
    /// true.
    /// </summary>
    public PluginTests()
    {
        WriteWav(L4D1, 3);
        WriteWav(L4D2, 5);
        WriteWav(Outro, 7);
        Plugin.MeltdownActive = false;
        roundManager = game.AddComponent<RoundManager>();
        Console.SetOut(log);
    }

    /// <summary>
    /// The console is restored first, so that anything written during cleanup still reaches the
    /// real output. The Harmony id matches the cfg file name used in WriteConfig.
    /// </summary>
    public void Dispose()
    {
        Console.SetOut(console);
        Chainloader.PluginInfos.Clear();
        LethalConfigManager.Items.Clear();
        new Harmony("ObnevexL4DMeltdown").UnpatchAll("ObnevexL4DMeltdown");
        foreach (string name in new[] { "Game", "BepInEx_Manager", "L4DCustomAudio", "MeltdownHandler" })
            if (GameObject.Find(name) is GameObject live) UnityEngine.Object.Destroy(live);
        if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
    }

    /// <summary>
    /// For 3 s, the data chunk is 6000 bytes and the RIFF size is 36 + 6000. The 36 covers the WAVE
    /// tag, the 24-byte fmt chunk and the 8-byte data header. The stub's decoder then gives 6000 /
    /// (1000 × 1 × 2) = 3 s of silence.
    /// </summary>
    private static void WriteWav(string track, int seconds)
    {
        // 1 kHz mono 16-bit PCM: 2000 data bytes a second.
        using var w = new BinaryWriter(File.Create(Path.Combine(PluginFolder, track + ".wav")));
        int data = 2000 * seconds;
        w.Write("RIFF"u8); w.Write(36 + data); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(1000); w.Write(2000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(data); w.Write(new byte[data]);
    }

    /// <summary>
    /// The [General] header is prepended, so each "key = value" line is stored under "General/key".
    /// Each line the caller passes must end with \n.
    /// </summary>
    private static void WriteConfig(string lines)
    {
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(Path.Combine(ConfigDir, "ObnevexL4DMeltdown.cfg"), "[General]\n" + lines);
    }

    /// <summary>
    /// The AddComponent stub runs Awake at once, so the plugin is fully set up when this returns.
    /// </summary>
    private static void LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    /// <summary>
    /// This gives null until the plugin has created its music source.
    /// </summary>
    private static AudioSource Music() => GameObject.Find("L4DCustomAudio")?.GetComponent<AudioSource>();

    /// <summary>
    /// The object is not kept; Dispose finds it by name. It stays live, so later Update calls in
    /// the same test still see it.
    /// </summary>
    private void Meltdown()
    {
        new GameObject("MeltdownHandler");
        roundManager.Update();
    }

    [Fact]
    public void MeltdownPlaysChosenClipIn2DWithConfiguredVolumeAndLoop()
    {
        // The file sets a volume of 0.5 and turns looping off; with no version set, the default
        // version picks the L4D2 clip.
        WriteConfig("Volume = 0.5\nLoop Meltdown Music = false\n");
        LoadPlugin();
        Time.deltaTime = 1f / 60f;
        // 200 frames at 1/60 s is about 3.3 s of scanning with no meltdown object, so no music
        // source exists yet.
        for (int frame = 0; frame < 200; frame++) roundManager.Update();
        Assert.Null(Music());
        Assert.Contains("Scanner active", log.ToString());

        Meltdown();

        AudioSource music = Music();
        Assert.True(music.isPlaying);
        Assert.Equal(L4D2, music.clip.name);
        Assert.Equal(0.5f, music.volume);
        Assert.False(music.loop);
        // A spatialBlend of 0 means the clip plays in 2D.
        Assert.Equal(0f, music.spatialBlend);
        Assert.True(Plugin.MeltdownActive);
    }

    [Fact]
    public void TracksLoadFromPluginFolderAndBadOnesAreSkipped()
    {
        File.Delete(Path.Combine(PluginFolder, Outro + ".wav"));
        // Plain text has no RIFF header, so GetContent returns null and the load reports a decode
        // failure rather than a missing file.
        File.WriteAllText(Path.Combine(PluginFolder, L4D1 + ".wav"), "not a wave file");
        LoadPlugin();

        string output = log.ToString();
        Assert.Contains($"FILE MISSING: The required file '{Outro}.wav'", output);
        Assert.Contains($"DECODE FAILURE: File found but Unity returned an empty or uninitialized AudioClip memory chunk for {L4D1}.wav", output);
        // The 5 s length follows from 10000 data bytes at 2000 bytes a second.
        Assert.Contains("SUCCESS: L4D2 Meltdown Theme dynamically compressed and loaded! Length: 5s, Channels: 1", output);
    }

    /// <summary>
    /// The first two rows show the fallback to L4D2 when the L4D1 file is absent. The third row
    /// shows that the version text is matched case-sensitively.
    /// </summary>
    [Theory]
    [InlineData("Left 4 Dead 1", true, L4D1)]
    [InlineData("Left 4 Dead 1", false, L4D2)]
    [InlineData("left 4 dead 1", true, L4D2)]
    public void VersionChoosesTheMeltdownClip(string version, bool l4d1Present, string expected)
    {
        WriteConfig($"Meltdown Version = {version}\n");
        if (!l4d1Present) File.Delete(Path.Combine(PluginFolder, L4D1 + ".wav"));
        LoadPlugin();

        Assert.Equal(expected, Plugin.GetSelectedClip().name);
    }

    [Fact]
    public void MissingClipAbortsAndKeepsScanning()
    {
        File.Delete(Path.Combine(PluginFolder, L4D1 + ".wav"));
        File.Delete(Path.Combine(PluginFolder, L4D2 + ".wav"));
        LoadPlugin();

        Meltdown();
        // The meltdown object still exists, so this second Update tries again. Splitting on
        // "ABORT:" gives one more piece than the number of occurrences, so 3 pieces means 2
        // aborts.
        roundManager.Update();

        Assert.Equal(2, log.ToString().Split("ABORT:").Length - 1);
        Assert.False(Plugin.MeltdownActive);
        Assert.Null(Music());
    }

    [Fact]
    public void ShipLeaveSwitchesToUnloopedOutroOnlyAfterMeltdown()
    {
        LoadPlugin();
        StartOfRound startOfRound = game.AddComponent<StartOfRound>();
        Meltdown();
        // The score screen clears the meltdown, so the ShipLeave that follows must not start the
        // outro.
        game.AddComponent<HUDManager>().FillEndGameStats();
        startOfRound.ShipLeave();
        Assert.False(Music().isPlaying);

        // The meltdown object is still live, so this Update restarts the meltdown music with the
        // default loop setting before the real ship departure.
        roundManager.Update();
        Assert.True(Music().loop);
        startOfRound.ShipLeave();

        Assert.Equal(Outro, Music().clip.name);
        Assert.False(Music().loop);
        Assert.True(Music().isPlaying);
    }

    [Fact]
    public void ScoreScreenStopsMusicAndRearmsDetection()
    {
        LoadPlugin();
        Meltdown();
        game.AddComponent<HUDManager>().FillEndGameStats();

        Assert.False(Music().isPlaying);
        Assert.False(Plugin.MeltdownActive);

        // The flag is cleared and the meltdown object is still present, so the next Update detects
        // the meltdown again and restarts playback.
        roundManager.Update();
        Assert.True(Music().isPlaying);
    }

    [Fact]
    public void InstalledLethalConfigGetsVolumeSliderAndLoopCheckBox()
    {
        // The key "ainavt.lethalconfig" marks LethalConfig as loaded. Assert.Collection then
        // demands exactly two items, in this order.
        Chainloader.PluginInfos["ainavt.lethalconfig"] = new PluginInfo();
        LoadPlugin();

        Assert.Collection(LethalConfigManager.Items,
            item =>
            {
                FloatSliderConfigItem slider = Assert.IsType<FloatSliderConfigItem>(item);
                Assert.Same(Plugin.MusicVolume, slider.Entry);
                Assert.Equal((0f, 1f), (slider.Options.Min, slider.Options.Max));
            },
            item => Assert.Same(Plugin.LoopMusic, Assert.IsType<BoolCheckBoxConfigItem>(item).Entry));
    }

    [Fact]
    public void WithoutLethalConfigNoMenuButTheMusicStillPlays()
    {
        LoadPlugin();
        Meltdown();

        Assert.Empty(LethalConfigManager.Items);
        Assert.Equal(L4D2, Music().clip.name);
        Assert.True(Music().isPlaying);
    }
}
