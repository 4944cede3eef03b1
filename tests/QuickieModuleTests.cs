/*
 * Loads the module fresh for each test against the game's static area list and save data, then
 * checks each hook's effect through small helpers that build chapters and enter levels. The tests
 * assert on journal rows, player speed, poem IDs, spike sprites, torches, decals and session time.
 * The constructor clears both static lists before Load and Dispose calls Unload, so every test
 * starts with no chapters and one set of hooks. Chapter appends to both lists together, so an
 * area's index in AreaData matches its stats in SaveData.
 */
using System;
using System.Linq;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;
using QMHelper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test loads the module as the loader does; the hooks and the game's statics are shared.
public class QuickieModuleTests : IDisposable {
    /// <summary>
    /// Maps whose SID starts with this prefix count as the set; "lanvetro/QM1/3" does not.
    /// </summary>
    const string Set = "lanvetro/QM2/";
    readonly QuickieModule module = new QuickieModule();
    public QuickieModuleTests() {
        AreaData.Areas.Clear();
        SaveData.Instance.Areas.Clear();
        module.Load();
    }
    public void Dispose() => module.Unload();

    /// <summary>
    /// Makes one mode per berries entry, so Chapter(sid, 5, 3, 1) gives A, B and C sides with 5, 3
    /// and 1 berries, and returns the stats appended alongside it so a test can mark sides
    /// completed.
    /// </summary>
    static AreaStats Chapter(string sid, params int[] berries) {
        AreaData.Areas.Add(new AreaData { SID = sid, Mode = berries.Select(n => new ModeProperties { PoemID = "p", TotalStrawberries = n }).ToArray() });
        SaveData.Instance.Areas.Add(new AreaStats());
        return SaveData.Instance.Areas.Last();
    }
    /// <summary>
    /// A LevelLoader for the session becomes the scene first, then a Level for the same session
    /// replaces it and is returned.
    /// </summary>
    static Level Enter(string sid, AreaMode mode = AreaMode.Normal, string room = "a") {
        var session = new Session(new AreaKey(sid, mode), room);
        Engine.Scene = new LevelLoader(session);
        return (Level)(Engine.Scene = new Level(session));
    }
    /// <summary>
    /// Runs one normal update on a player moving right at 100; here 95 is expected where the ice
    /// floor applies and 50 where it does not.
    /// </summary>
    static float Slide(Level level, Level.CoreModes core) {
        level.CoreMode = core;
        var player = new Player(Vector2.Zero) { Speed = new Vector2(100f, 0f) };
        level.Add(player);
        player.NormalUpdate();
        return player.Speed.X;
    }
    /// <summary>
    /// Reads the first journal row, shaped "collected/total".
    /// </summary>
    static string Journal() => new OuiJournalProgress(new OuiJournal()).Rows[0];

    [Fact]
    public void UnloadRemovesEveryHookAndLoadAttachesThemAgain() {
        Chapter(Set + "1", 5, 3, 1).Modes[1].Completed = true;
        Level level = Enter(Set + "1");
        module.Unload();
        Assert.Equal("0/5", Journal());
        Assert.Equal(50f, Slide(level, Level.CoreModes.Hot));
        module.Load();
        Assert.Equal("0/8", Journal());
    }

    [Fact]
    public void IceFloorsFollowTheMapsOfTheSet() {
        // In the set a hot core still slides like ice; elsewhere only the cold core does.
        Assert.Equal(95f, Slide(Enter(Set + "1"), Level.CoreModes.Hot));
        Assert.Equal(50f, Slide(Enter("Other/1"), Level.CoreModes.Hot));
        Assert.Equal(95f, Slide(Enter("Other/1"), Level.CoreModes.Cold));
    }

    [Fact]
    public void CSidesOfTheSetGetTheirPoem() {
        // Only the set map with three modes gets a C-side poem built from its SID with '/' and '-'
        // turned into '_' plus "_C"; the one-mode set map and the other map keep "p".
        Chapter(Set + "1-A", 1, 1, 1);
        Chapter(Set + "2", 1);
        Chapter("Other/1", 1, 1, 1);
        AreaData.Load();
        Assert.Equal(new[] { "lanvetro_QM2_1_A_C", "p", "p" }, AreaData.Areas.Select(a => a.Mode.Last().PoemID));
    }

    [Theory]
    [InlineData(AreaMode.BSide, 0f)]
    [InlineData(AreaMode.Normal, 285f)]
    public void IntroJumpSkipsTheFallIn1B(AreaMode mode, float fall) {
        Level level = Enter(Set + "1", mode);
        var player = new Player(Vector2.Zero, Player.IntroTypes.Jump);
        level.Add(player);
        for (int i = 0; i < 20; i++) level.Update();
        Assert.Equal(fall, player.Speed.Y);
    }

    [Fact]
    public void SpikesAreSyncedOnlyInTheSet() {
        // Joins each spike sprite's animation ID and frame; in the set every sprite reads "0" at
        // frame 0, so the row is all zeros.
        string Row() => string.Concat(new Spikes(12).Components.Cast<Sprite>().Select(s => s.CurrentAnimationID + s.CurrentAnimationFrame));
        Enter(Set + "1");
        Assert.Equal(new string('0', 24), Row());
        Enter("Other/1");
        Assert.NotEqual(new string('0', 24), Row());
    }

    [Fact]
    public void JournalTotalGrowsWithCompletedSides() {
        AreaStats stats = Chapter(Set + "1", 5, 3, 1);
        Chapter("Other/1", 7, 2, 1).Modes[1].Completed = true;
        stats.Modes[0].TotalStrawberries = 2;
        Assert.Equal("2/5", Journal());
        stats.Modes[1].Completed = true;
        Assert.Equal("2/8", Journal());
        stats.Modes[2].Completed = true;
        Assert.Equal("2/9", Journal());
        Assert.Equal("0/7", new OuiJournalProgress(new OuiJournal()).Rows[1]);
    }

    [Fact]
    public void ChapterPanelCountsTheSelectedSide() {
        AreaStats stats = Chapter(Set + "1", 5, 3, 0);
        Chapter("Other/1", 7, 2);
        var panel = new OuiChapterPanel();
        StrawberriesCounter Open(string sid, AreaMode mode) {
            panel.Start(new AreaKey(sid, mode));
            // Reads the panel's private strawberries counter by name.
            return (StrawberriesCounter)panel.@get("strawberries");
        }
        Assert.False(Open(Set + "1", AreaMode.BSide).Visible);
        stats.Modes[1].Completed = true;
        var counter = Open(Set + "1", AreaMode.BSide);
        Assert.True(counter.Visible && counter.ShowOutOf && !counter.Golden);
        Assert.Equal(3, counter.OutOf);
        stats.Modes[2].Completed = true;
        Assert.False(Open(Set + "1", AreaMode.CSide).Visible);
        AreaData.Areas[0].Interlude_Safe = true;
        Assert.False(Open(Set + "1", AreaMode.BSide).Visible);
        counter = Open("Other/1", AreaMode.BSide);
        Assert.True(counter.Golden && !counter.Visible);
        Assert.Equal(7, counter.OutOf);
    }

    [Fact]
    public void UtilKnowsTheSetAndTheLevel() {
        // The whole SID prefix matters, and a LevelLoader scene alone is enough for Util to read
        // the map number and side.
        Assert.False(new AreaKey("lanvetro/QM1/3").IsInOurLevel());
        Engine.Scene = new LevelLoader(new Session(new AreaKey(Set + "3-x", AreaMode.BSide)));
        Assert.True(Util.AreWeInOurLevel() && Util.WeAreInLevel(3, AreaMode.BSide));
        Assert.False(Util.WeAreInLevel(3, AreaMode.Normal) || Util.WeAreInLevel(4, AreaMode.BSide));
        Enter("Other/6");
        Assert.False(Util.AreWeInOurLevel() || Util.WeAreInLevel(6, AreaMode.Normal));
        Enter(Set + "6");
        Assert.True(Util.AreWeInOurLevel() && Util.WeAreInLevel(6, AreaMode.Normal));
    }

    [Fact]
    public void TorchPuzzleGoesBluePinkYellowThenRevealsTheBerry() {
        Level level = Enter(Set + "3", AreaMode.Normal, "2a");
        Torch[] torches = { new Torch(new Vector2(2528.9f, 144f)), new Torch(new Vector2(2735.9f, 239.9f)), new Torch(new Vector2(2527.9f, 200f)) };
        foreach (Torch torch in torches) level.Add(torch);
        var (berry, player) = (new Strawberry(), new Player(Vector2.Zero));
        level.Add(berry);
        level.LoadLevel(Player.IntroTypes.None, true);
        level.Add(player);
        TorchManager manager = TorchManager.instance;
        Assert.Equal(torches.Take(2), manager.torches);
        var sprite = (Sprite)torches[0].@get("sprite");
        foreach (var (color, on, off) in new[] { (Color.Blue, "turnOn", "offPink"), (Color.Pink, "turnOnPink", "offYellow"), (Color.Yellow, "turnOnYellow", "turnOnYellow") }) {
            Assert.Equal(color, manager.Color);
            player.Position = torches[0].Position;
            level.Update();
            Assert.True(sprite.CurrentAnimationID == on && !torches[0].Collidable && torches[0].Components.OfType<Tween>().Any());
            player.Position = torches[1].Position;
            level.Update();
            Assert.Equal(off, sprite.CurrentAnimationID);
            Assert.Equal(off == on, (bool)torches[0].@get("lit"));
        }
        // Finishing the sequence starts a cutscene with the berry waiting on seeds, and both end
        // within 40 updates.
        Assert.True(level.InCutscene && berry.WaitingOnSeeds);
        for (int i = 0; i < 40; i++) level.Update();
        Assert.False(level.InCutscene || berry.WaitingOnSeeds);
    }

    [Fact]
    public void TorchPuzzleNeedsRoom2aOf3AWithABerry() {
        // A manager, and the static instance, exist only for map 3 A-side room 2a with a
        // strawberry; changing any one of these leaves both absent.
        foreach (var (map, mode, room, berry, made) in new[] { ("3", AreaMode.Normal, "2a", true, true), ("3", AreaMode.BSide, "2a", true, false),
                ("4", AreaMode.Normal, "2a", true, false), ("3", AreaMode.Normal, "2b", true, false), ("3", AreaMode.Normal, "2a", false, false) }) {
            Level level = Enter(Set + map, mode, room);
            if (berry) level.Add(new Strawberry());
            level.LoadLevel(Player.IntroTypes.None, true);
            Assert.Equal(made, level.Entities.FindFirst<TorchManager>() != null);
            Assert.Equal(made, TorchManager.instance != null);
        }
        // Outside the puzzle a torch lights with the plain animation and no tween.
        Level other = Enter(Set + "3", AreaMode.Normal, "2b");
        other.LoadLevel(Player.IntroTypes.None, true);
        var torch = new Torch(Vector2.Zero);
        foreach (Entity entity in new Entity[] { torch, new Player(Vector2.Zero) }) other.Add(entity);
        other.Update();
        Assert.True(((Sprite)torch.@get("sprite")).CurrentAnimationID == "turnOn" && !torch.Components.OfType<Tween>().Any());
    }

    [Fact]
    public void DiceDecalsBecomeBlocksAndCoinsAreCollected() {
        Level level = Enter(Set + "4");
        // The four decals give exactly two solids, at 292,42 and 342,42, so half-pixel neighbours
        // share a block; the decal from another path gives none.
        foreach (float x in new[] { 300f, 300.5f, 349.5f, 350f }) level.Add(new Decal("decals/lanvetro/QM2/dicey_a", new Vector2(x, 50f)));
        level.Add(new Decal("decals/other/dicey", Vector2.Zero));
        Assert.Equal(new[] { new Vector2(292f, 42f), new Vector2(342f, 42f) }, level.Entities.FindAll<Solid>().Select(s => s.Position));
        Decal[] coins = { new Decal("decals/lanvetro/QM2/coin", new Vector2(400f, 50f)), new Decal("decals/lanvetro/QM2/coin", new Vector2(500f, 50f)) };
        var holdable = new Entity(new Vector2(400f, 50f)) { Collider = new Hitbox(4f, 4f) };
        holdable.Add(new Holdable());
        // One coin is touched by the holdable and one by the player, and both must leave the scene
        // hidden with the coin sound played.
        foreach (Entity entity in new[] { coins[0], coins[1], holdable, new Player(new Vector2(500f, 58f)) }) level.Add(entity);
        level.Update();
        Assert.True(coins.All(coin => coin.Scene == null && !coin.Visible));
        Assert.Equal("event:/lanvetro/smw_coin", Audio.Played.Last());
    }

    [Theory]
    [InlineData("6-Clock", AreaMode.Normal, 0)]
    [InlineData("6-Clock", AreaMode.BSide, 1)]
    [InlineData("1", AreaMode.Normal, 1)]
    public void TimerPausesOnlyIn6A(string map, AreaMode mode, int seconds) {
        // Sixty updates make about one second; only the A-side of 6-Clock keeps the timer at zero.
        Level level = Enter(Set + map, mode);
        for (int i = 0; i < 60; i++) level.Update();
        Assert.Equal(seconds, Math.Round(TimeSpan.FromTicks(level.Session.Time).TotalSeconds));
    }
}
