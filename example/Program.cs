// The host's part: what BepInEx and the game do for the plugin. BepInEx loads it; the game then
// plays two rounds, each with a meltdown, the ship leaving and the score screen.
using System;
using BepInEx;
using BepInEx.Bootstrap;
using LethalCompanyL4D;
using LethalConfig;
using LethalConfig.ConfigItems;
using UnityEngine;

string meltdownName = args.Length > 0 ? args[0] : "MeltdownHandler";

// LethalConfig is installed: BepInEx has loaded it before this plugin.
Chainloader.PluginInfos["ainavt.lethalconfig"] = new PluginInfo();
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

foreach (BaseConfigItem item in LethalConfigManager.Items)
{
    Console.WriteLine(item switch
    {
        FloatSliderConfigItem slider => $">> menu: slider, value {slider.Entry.Value}, range {slider.Options.Min} - {slider.Options.Max}",
        BoolCheckBoxConfigItem checkBox => $">> menu: checkbox, value {checkBox.Entry.Value}",
        _ => $">> menu: {item.GetType().Name}",
    });
}

GameObject game = new GameObject("Game");
RoundManager roundManager = game.AddComponent<RoundManager>();
StartOfRound startOfRound = game.AddComponent<StartOfRound>();
HUDManager hudManager = game.AddComponent<HUDManager>();

for (int round = 1; round <= 2; round++)
{
    Console.WriteLine($"--- Round {round} ---");
    Time.deltaTime = 1f / 60f;
    for (int frame = 0; frame < 4 * 60; frame++) roundManager.Update();

    GameObject meltdown = new GameObject(meltdownName);
    roundManager.Update();
    PrintMusic("meltdown");
    startOfRound.ShipLeave();
    PrintMusic("ship left");
    hudManager.FillEndGameStats();
    PrintMusic("score screen");
    UnityEngine.Object.Destroy(meltdown);
}

static void PrintMusic(string moment)
{
    AudioSource source = GameObject.Find("L4DCustomAudio")?.GetComponent<AudioSource>();
    Console.WriteLine(source == null
        ? $">> after {moment}: no music source yet"
        : $">> after {moment}: clip {source.clip?.name} ({source.clip?.length}s), playing {source.isPlaying}, volume {source.volume}, loop {source.loop}");
}
