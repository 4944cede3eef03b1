// Stand-in for the game (namespace Celeste): plain classes with only the members that QMHelper calls.
// Methods that the loader's hook classes hook run their hook chains around their own bodies; the
// bodies that QMHelper rewrites keep the IL shapes that its manipulators look for.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public enum AreaMode { Normal, BSide, CSide }

    public struct AreaKey {
        public string SID;
        public AreaMode Mode;
        public AreaKey(string sid, AreaMode mode = AreaMode.Normal) => (SID, Mode) = (sid, mode);
    }

    public class ModeProperties {
        public string PoemID;
        public int TotalStrawberries;
    }

    public class AreaData {
        public static List<AreaData> Areas = new List<AreaData>();
        public string SID;
        public ModeProperties[] Mode;
        public bool Interlude_Safe;
        public static void Load() => On.Celeste.AreaData.Chain(() => { })();
        public static AreaData Get(AreaKey area) => Areas.Find(data => data.SID == area.SID);
    }

    public class AreaModeStats {
        public int TotalStrawberries;
        public bool Completed;
    }

    public class AreaStats {
        public AreaModeStats[] Modes = { new AreaModeStats(), new AreaModeStats(), new AreaModeStats() };
        public int TotalStrawberries => Modes.Sum(mode => mode.TotalStrawberries);
    }

    public class SaveData {
        public static SaveData Instance = new SaveData();
        public List<AreaStats> Areas = new List<AreaStats>();
    }

    public class Session {
        public AreaKey Area;
        public string Level;
        public long Time;
        public Session(AreaKey area, string level = null) => (Area, Level) = (area, level);
    }

    public class LevelLoader : Scene {
        private Session session;
        public LevelLoader(Session session, Vector2? startPosition = null) =>
            On.Celeste.LevelLoader.Chain((self, s, start) => self.session = s)(this, session, startPosition);
    }

    public class Level : Scene {
        public enum CoreModes { Hot = 1, Cold }
        public Session Session;
        public Camera Camera = new Camera();
        public CoreModes CoreMode { get; set; } = CoreModes.Hot;
        public ParticleSystem ParticlesFG = new ParticleSystem();
        public bool InCutscene;
        public Level(Session session) => Session = session;
        public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false) =>
            On.Celeste.Level.Chain((self, intro, fromLoader) => { })(this, playerIntro, isFromLoader);
        public void UpdateTime() =>
            On.Celeste.Level.Chain(self => self.Session.Time += TimeSpan.FromSeconds(Engine.DeltaTime).Ticks)(this);
        public override void Update() {
            UpdateTime();
            base.Update();
        }
        public void EndCutscene() => InCutscene = false;
    }

    public class Player : Entity {
        public enum IntroTypes { None, Jump }
        public Vector2 Speed;
        private bool onGround;
        public Player(Vector2 position, IntroTypes intro = IntroTypes.None) : base(position) {
            Collider = new Hitbox(8f, 11f, -4f, -11f);
            if (intro == IntroTypes.Jump) Add(new Coroutine(IntroJumpCoroutine()));
        }
        /// <summary>
        /// This only damps horizontal speed by a factor chosen by the core mode and returns
        /// nothing, unlike the game's NormalUpdate, which runs the whole normal-state movement and
        /// returns the next state.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NormalUpdate() {
            if (SceneAs<Level>().CoreMode == Level.CoreModes.Cold) Speed.X *= 0.95f;
            else Speed.X *= 0.5f;
        }
        private IEnumerator IntroJumpCoroutine() {
            for (int frame = 0; ; frame++) {
                if (onGround) yield break;
                if (frame != 10) Speed.Y += 15f;
                yield return null;
            }
        }
    }

    public class Spikes : Entity {
        private static readonly Random random = new Random();
        /// <summary>
        /// This takes only a tentacle count and adds that many sprites, unlike the game's Spikes,
        /// which take a position, size, direction and type.
        /// </summary>
        public Spikes(int tentacles) {
            for (int i = 0; i < tentacles; i++) AddTentacle(i);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddTentacle(float i) {
            Sprite sprite = new Sprite();
            sprite.Play(random.Next(3).ToString(), true, true);
            sprite.SetAnimationFrame(random.Next(4));
            Add(sprite);
        }
    }

    public class OuiJournal { }

    public class OuiJournalProgress {
        public List<string> Rows = new List<string>();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public OuiJournalProgress(OuiJournal journal) {
            for (int i = 0; i < AreaData.Areas.Count; i++) {
                AreaStats areaStats = SaveData.Instance.Areas[i];
                AreaData areaData = AreaData.Areas[i];
                Rows.Add(string.Concat(areaStats.TotalStrawberries, "/", areaData.Mode[0].TotalStrawberries));
            }
        }
    }

    public class StrawberriesCounter {
        public bool Visible, ShowOutOf, Golden;
        public int OutOf;
    }

    public class OuiChapterPanel {
        public AreaKey Area;
        public AreaStats DisplayedStats;
        public AreaData Data;
        private StrawberriesCounter strawberries = new StrawberriesCounter();
        public void Start(AreaKey area) {
            Area = area;
            Data = AreaData.Get(area);
            DisplayedStats = SaveData.Instance.Areas[AreaData.Areas.IndexOf(Data)];
            UpdateStats(false);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateStats(bool wiggle = true, bool? overrideStrawberryWiggle = null, bool? overrideDeathWiggle = null, bool? overrideHeartWiggle = null) {
            strawberries.Visible = DisplayedStats.TotalStrawberries > 0;
            strawberries.OutOf = Data.Mode[0].TotalStrawberries;
            strawberries.ShowOutOf = DisplayedStats.Modes[0].Completed;
            strawberries.Golden = Area.Mode != AreaMode.Normal;
        }
    }
}
