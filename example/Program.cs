// The host's part of a run: loads the module as the mod loader would, sets up chapters and their save
// stats, opens the journal and the chapter panel, enters maps and steps them, and prints each job.
using System;
using System.Linq;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;
using QMHelper;

const string set = "lanvetro/QM2/";
var module = new QuickieModule();
// Loaded before any area, save, journal, panel or map below is created, so whatever it attaches to
// the game's methods is already in place for all of them.
module.Load();

// Each area gets one AreaStats added in the same order, so SaveData.Areas[i] belongs to
// AreaData.Areas[i]; the journal pairs them by index and the chapter panel by IndexOf. The arrays
// give per-mode berry totals: 1-Intro and Other/1-City have three modes, 2-Short has only one.
foreach (var (sid, berries) in new[] { (set + "1-Intro", new[] { 5, 3, 1 }), (set + "2-Short", new[] { 4 }), ("Other/1-City", new[] { 7, 2, 1 }) }) {
    AreaData.Areas.Add(new AreaData { SID = sid, Mode = berries.Select(n => new ModeProperties { PoemID = "poem", TotalStrawberries = n }).ToArray() });
    SaveData.Instance.Areas.Add(new AreaStats());
}
AreaStats intro = SaveData.Instance.Areas[0];
// The intro save holds 5 A-side and 2 B-side berries, so its TotalStrawberries is 7.
intro.Modes[0].TotalStrawberries = 5;
intro.Modes[1].TotalStrawberries = 2;
SaveData.Instance.Areas[2].Modes[1].Completed = true;

AreaData.Load();
// Mode.Last() is the C-side only for the three-mode areas; for 2-Short it is the A-side.
Console.WriteLine("C-side poems: " + string.Join(", ", AreaData.Areas.Select(a => a.SID + "=" + a.Mode.Last().PoemID)));

// A new OuiJournalProgress is built on each call so that its rows reflect the save as changed
// since the last call; with no hook the intro row reads 7/5.
void Journal(string when) => Console.WriteLine($"Journal ({when}): " + string.Join("  ", new OuiJournalProgress(new OuiJournal()).Rows));
Journal("B-side open");
intro.Modes[1].Completed = true;
Journal("B-side done");
intro.Modes[2].Completed = true;
Journal("C-side done");

var panel = new OuiChapterPanel();
foreach (var key in new[] { new AreaKey(set + "1-Intro", AreaMode.BSide), new AreaKey(set + "1-Intro", AreaMode.CSide), new AreaKey("Other/1-City", AreaMode.BSide) }) {
    // With no hook the intro B-side shows visible=True outOf=5 showOutOf=False golden=True,
    // because the A-side is not completed and the mode is not Normal; Other/1-City shows
    // visible=False because its save has no berries.
    panel.Start(key);
    var counter = (StrawberriesCounter)panel.@get("strawberries");
    Console.WriteLine($"Panel {key.SID} {key.Mode}: visible={counter.Visible} outOf={counter.OutOf} showOutOf={counter.ShowOutOf} golden={counter.Golden}");
}

Level Enter(string sid, AreaMode mode = AreaMode.Normal, string room = "a") {
    var session = new Session(new AreaKey(sid, mode), room);
    // The LevelLoader is built only so that its constructor hook chain runs for the session before
    // the Level replaces it as the engine's scene.
    Engine.Scene = new LevelLoader(session);
    return (Level)(Engine.Scene = new Level(session));
}
foreach (string sid in new[] { set + "1-Intro", "Other/1-City" }) {
    foreach (var core in new[] { Level.CoreModes.Hot, Level.CoreModes.Cold }) {
        Level level = Enter(sid);
        level.CoreMode = core;
        var player = new Player(Vector2.Zero) { Speed = new Vector2(100f, 0f) };
        level.Add(player);
        // With no hook the speed becomes 50 in Hot and 95 in Cold.
        player.NormalUpdate();
        Console.WriteLine($"Ground update in {sid}, core mode {core}: speed 100 -> {player.Speed.X}");
    }
    foreach (var mode in new[] { AreaMode.BSide, AreaMode.Normal }) {
        Level level = Enter(sid, mode);
        var player = new Player(Vector2.Zero, Player.IntroTypes.Jump);
        level.Add(player);
        // The intro coroutine adds 15 to the fall speed on every frame except the tenth while the
        // player is not on the ground, so with no hook 20 updates give 19 × 15 = 285.
        for (int i = 0; i < 20; i++) level.Update();
        Console.WriteLine($"Intro jump in {sid} {mode}: fall speed after 20 frames {player.Speed.Y}");
    }
    Console.WriteLine($"Spike row in {sid} (animation:frame): " + string.Join(" ", new Spikes(6).Components.Cast<Sprite>().Select(s => s.CurrentAnimationID + ":" + s.CurrentAnimationFrame)));
}

Level temple = Enter(set + "3-Temple", AreaMode.Normal, "2a");
foreach (float x in new[] { 2560f, 2700f, 2000f }) temple.Add(new Torch(new Vector2(x, 176f)));
var berry = new Strawberry();
temple.Add(berry);
temple.LoadLevel(Player.IntroTypes.None, true);
var hero = new Player(Vector2.Zero);
temple.Add(hero);
TorchManager manager = TorchManager.instance;
string Name(Color c) => c == Color.Blue ? "blue" : c == Color.Pink ? "pink" : "yellow";
Console.WriteLine($"Torch puzzle in 3-Temple 2a: tracks {manager.torches.Count} of 3 torches, phase {Name(manager.Color)}");
// Each pass moves the hero onto every tracked torch and updates once so that the torch's
// PlayerCollider fires; the loop ends only when something begins a cutscene.
while (!temple.InCutscene) {
    foreach (Torch torch in manager.torches) {
        hero.Position = torch.Position;
        temple.Update();
    }
    manager.DebugRender(temple.Camera);
    Console.WriteLine($"  lit {manager.torches.Count} torches with {string.Join(", ", manager.torches.Select(t => ((Sprite)t.@get("sprite")).CurrentAnimationID))}; DebugRender colour now {Name(Draw.LastHollowRect.Item2)}");
}
for (int i = 0; i < 60; i++) temple.Update();
Console.WriteLine($"  after the cutscene: berry waiting on seeds={berry.WaitingOnSeeds}, in cutscene={temple.InCutscene}, rumbles={Input.Rumbles}");

Level shop = Enter(set + "4-Shop");
foreach (float x in new[] { 100f, 320f }) shop.Add(new Decal("decals/lanvetro/QM2/dicey", new Vector2(x, 50f)));
var coin = new Decal("decals/lanvetro/QM2/coin", new Vector2(400f, 50f));
shop.Add(coin);
// The player starts on the coin, so a single update is enough for anything touching it to act.
shop.Add(new Player(coin.Position));
shop.Update();
Console.WriteLine($"Decals: solids at {string.Join(", ", shop.Entities.FindAll<Solid>().Select(s => s.Position))}; coin removed={coin.Scene == null}, sound={Audio.Played.Last()}");

foreach (string sid in new[] { set + "6-Clock", set + "1-Intro" }) {
    Level level = Enter(sid);
    // Each update adds one DeltaTime (1/60 s) worth of ticks, so with no hook 60 frames come to
    // about one second.
    for (int i = 0; i < 60; i++) level.Update();
    Console.WriteLine($"Timer in {sid} after 60 frames: {TimeSpan.FromTicks(level.Session.Time).TotalSeconds:0.00} s");
}

module.Unload();
Console.WriteLine("Unloaded.");
