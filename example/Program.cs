// The host's part: what BepInEx and the game do for the plugin. BepInEx loads it; the game then
// plays two rounds, each with a meltdown, the ship leaving and the score screen.
using System;
using LethalCompanyL4D;
using UnityEngine;

string meltdownName = args.Length > 0 ? args[0] : "MeltdownHandler";

new GameObject("BepInEx_Manager").AddComponent<Plugin>();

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
