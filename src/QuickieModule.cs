/*
 * Entry point of the mod, which installs hooks in two tiers. Load and Unload manage hooks that
 * last for the module's lifetime: naming the C-side poem of this set's areas and adjusting berry
 * totals in the journal and the chapter panel. The level loader hook adds a second tier when a
 * session enters this level set and removes it when a session leaves. fullyLoaded makes each tier
 * change happen once per transition. The second tier changes ice physics, spike tentacle
 * animation, the intro jump fall, torches, decals and timer updates.
 */
using System;
using Microsoft.Xna.Framework;
using Celeste;
using Monocle;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using System.Reflection;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using Celeste.Mod;

namespace QMHelper {
    public class QuickieModule : EverestModule {
        private ILHook spaceFall;
        private ILHook tentacleCreate;
        private ILHook ouiJournalBerryCount; // CAMPAIGN MENU OuiJournalProgress TOTAL BERRIES
        private Detour strawberryPanel; // CAMPAIGN MENU OuiChapterPanel FILE SELECT STRAWBERRIES MODS ((want to hook this into the actual strawberry retrieval func but there's no direct line to K_ - C_ / E_ - B_ so haha nah)
        /// <summary>
        /// Trampoline to the original UpdateStats, created in Load from the detour.
        /// ModStrawberryCountup calls it first, so it must exist before any panel updates its
        /// stats.
        /// </summary>
        private static Action<OuiChapterPanel, bool, bool?, bool?, bool?> orig_OuiUpdateStats;
        public override void Load() {
            // Sequence
            On.Celeste.AreaData.Load += EveryModsGottaHookThisOneHuh;
            On.Celeste.LevelLoader.ctor += ConditionalLevelLoader;
            // Campaign Screens
            ouiJournalBerryCount = new ILHook(typeof(OuiJournalProgress).GetConstructor(new Type[] { typeof(OuiJournal) }), ModJournalBerryCount);
            // UpdateStats is private, so it is found with instance non-public flags. The
            // replacement is public static so that GetMethod can find it by name with default
            // flags.
            strawberryPanel = new Detour(typeof(OuiChapterPanel).GetMethod("UpdateStats", BindingFlags.Instance | BindingFlags.NonPublic), typeof(QuickieModule).GetMethod("ModStrawberryCountup"));
            orig_OuiUpdateStats = strawberryPanel.GenerateTrampoline<Action<OuiChapterPanel, bool, bool?, bool?, bool?>>();
        }
        public override void Unload() {
            On.Celeste.AreaData.Load -= EveryModsGottaHookThisOneHuh;
            On.Celeste.LevelLoader.ctor -= ConditionalLevelLoader;
            ouiJournalBerryCount.Dispose();
            strawberryPanel.Dispose();
            // The conditional hooks are removed here only if they are currently installed, because
            // their ILHook fields are unset until ConditionalLoad runs.
            if (fullyLoaded) ConditionalUnload();
        }
        /// <summary>
        /// The original constructor runs first. The tier state is then compared with the new
        /// session's area, so loading another map from the set adds no second copy of the hooks,
        /// and loading a map outside the set removes them.
        /// </summary>
        private void ConditionalLevelLoader(On.Celeste.LevelLoader.orig_ctor orig, LevelLoader self, Session session, Vector2? startPosition) {
            orig(self, session, startPosition);

            // Make them all conditional on being in section
            if (!fullyLoaded && Util.IsInOurLevel(session.Area)) ConditionalLoad();
            else if (fullyLoaded && !Util.IsInOurLevel(session.Area)) ConditionalUnload();
        }

        /// <summary>
        /// True between ConditionalLoad and ConditionalUnload. It guards against subscribing twice
        /// and against disposing hooks that were never created.
        /// </summary>
        private bool fullyLoaded;
        public void ConditionalLoad() {
            // Map-wide Physic mods
            IL.Celeste.Player.NormalUpdate += ModIcePhysics; // Make all surfaces ice
            // Room Physic mods
            tentacleCreate = new ILHook(typeof(Spikes).GetMethod("AddTentacle", BindingFlags.NonPublic | BindingFlags.Instance), ModTentacle); // Sync spike animations in Reconstruction
            // The intro jump is a coroutine, so the hook targets its generated state machine
            // method rather than the iterator stub.
            spaceFall = new ILHook(typeof(Player).GetMethod("IntroJumpCoroutine", BindingFlags.NonPublic | BindingFlags.Instance).GetStateMachineTarget(), ModSlowFall);
            // Puzzles
            On.Celeste.Torch.OnPlayer += TorchStuff.ManageTorches;
            On.Celeste.Level.LoadLevel += TorchStuff.LoadEatGirl;
            On.Celeste.Decal.Added += DecalStuff.CreateDecalObjectIfNecessary;

            On.Celeste.Level.UpdateTime += PauseTimer;

            fullyLoaded = true;
        }

        public void ConditionalUnload() {
            IL.Celeste.Player.NormalUpdate -= ModIcePhysics; // Make all surfaces ice
            tentacleCreate.Dispose();
            spaceFall.Dispose();

            On.Celeste.Torch.OnPlayer -= TorchStuff.ManageTorches;
            On.Celeste.Level.LoadLevel -= TorchStuff.LoadEatGirl;
            On.Celeste.Decal.Added -= DecalStuff.CreateDecalObjectIfNecessary;
            On.Celeste.Level.UpdateTime -= PauseTimer;

            fullyLoaded = false;
        }

        /// SEQUENCE NAMING
        private void EveryModsGottaHookThisOneHuh(On.Celeste.AreaData.orig_Load orig) {
            // The original loader fills AreaData.Areas first, so the loop below sees the loaded
            // areas.
            orig();
            foreach (AreaData area in AreaData.Areas) {
                if (Util.IsInOurLevel(area)) {
                    // Only areas that have a third mode (index 2) are changed. For example, an
                    // area's SID in dialog-key form with "_C" appended becomes that mode's poem
                    // key.
                    if (area.Mode.Length > 2 && area.Mode[2] != null) {
                        // Needed to make C-side map choice into a feather/intro-jump room INT JPN
                        area.Mode[2].PoemID = area.GetSID().DialogKeyify() + "_C";
                    }
                }
            }
        }

        /// PHYSICS
        // Make all levels into Ice Arena
        private void ModIcePhysics(ILContext il) {
            var cursor = new ILCursor(il);
            // Anchoring on the CoreMode getter makes the next bne.un found the core mode
            // comparison rather than an earlier branch.
            cursor.GotoNext(i => i.MatchCallOrCallvirt(typeof(Level).GetMethod("get_CoreMode")));
            // The CoreMode comparison's branch to its not-cold target is replaced by popping both
            // operands, so the ice path is taken whatever the core mode.
            cursor.GotoNext(i => i.MatchBneUn(out _));
            // Removing only the branch would leave both compared values on the stack, so two pops
            // keep the stack balanced.
            cursor.RemoveRange(1);
            cursor.Emit(OpCodes.Pop);
            cursor.Emit(OpCodes.Pop);
        }

        // Make Space Jump more Slow
        private void ModSlowFall(ILContext il) {
            ILCursor cursor = new ILCursor(il);
            ILCursor cursor2 = new ILCursor(il); // to reconcile the existing target in this level

            // Both cursors start just after the first load of the player's onGround field in the
            // coroutine.
            cursor.GotoNext(MoveType.After, i => i.MatchLdfld(typeof(Player).GetField("onGround", BindingFlags.NonPublic | BindingFlags.Instance)));
            cursor2.Index = cursor.Index;
            ILLabel trueflag = null;
            ILLabel trueflag2 = null;
            if (cursor.Next.Next.OpCode == OpCodes.Ceq) { // finished chapter HM C1 intro - dont break anything!
            }
            else {
                cursor.GotoNext(i => i.MatchBrfalse(out trueflag));
                cursor2.GotoNext(i => i.MatchBrfalse(out trueflag2));
                bool shouldUseCursor2 = cursor2.Index < cursor.Index;
                if (shouldUseCursor2) {
                    cursor = cursor2;
                    trueflag = trueflag2;
                }
                // Moves past the target of the found brfalse. From there it finds the load of the
                // constant 10 and the conditional branch after it, whose target becomes the exit
                // label.
                cursor.Goto(trueflag.Target, MoveType.After);

                cursor.GotoNext(i => i.MatchLdcI4(10));
                ILLabel exitflag = null;
                if (shouldUseCursor2) cursor.GotoNext(MoveType.After, i => i.MatchBrfalse(out exitflag));
                else cursor.GotoNext(MoveType.After, i => i.MatchBeq(out exitflag));
                // Right after that branch, the delegate pushes whether the scene is the B-side of
                // level 1 of this set. If it is, control jumps to the same exit label and skips
                // the code that would otherwise follow.
                cursor.EmitDelegate<Func<bool>>(() => Util.WeAreInLevel(1, AreaMode.BSide)); // does not work very well
                cursor.Emit(OpCodes.Brtrue, exitflag);
            }
        }
        // Spikes
        private void ModTentacle(ILContext il) {
            var cursor = new ILCursor(il);

            // The first ldc.i4.1 and the instruction after it are removed. A pop discards the
            // value already on the stack, and the string "0" and the integers 1 and 0 are pushed
            // in its place for the code that follows.
            cursor.GotoNext(i => i.MatchLdcI4(1));
            cursor.RemoveRange(2);
            cursor.Emit(OpCodes.Pop);
            cursor.Emit(OpCodes.Ldstr, "0");
            cursor.Emit(OpCodes.Ldc_I4_1);
            cursor.Emit(OpCodes.Ldc_I4_0);
            // The frame argument already on the stack is replaced with 0, so every tentacle starts
            // on the same frame and the spike animations line up.
            cursor.GotoNext(i => i.MatchCallOrCallvirt(typeof(Sprite).GetMethod("SetAnimationFrame")));
            cursor.Emit(OpCodes.Pop);
            cursor.Emit(OpCodes.Ldc_I4_0);
        }

        /// UI STUFF
        // OUI JOURNAL PROGRESS FOR REQUIRED CO
        private void ModJournalBerryCount(ILContext il) {
            var cursor = new ILCursor(il);
            // The first three-argument string.Concat is the target. The emitted code runs just
            // before it, so the delegate receives the last value to be joined and returns the
            // value that is joined instead.
            cursor.GotoNext(i => i.MatchCallOrCallvirt(typeof(string).GetMethod("Concat", new Type[] { typeof(object), typeof(object), typeof(object) })));
            // Which locals hold the area stats and area data depends on the next opcode. They are
            // locals 3 and 4 when ldloc.s follows, and locals 1 and 2 otherwise.
            if (cursor.Next.OpCode == OpCodes.Ldloc_S) { // ModName - mod their name
                cursor.Emit(OpCodes.Ldloc_3);
                cursor.Emit(OpCodes.Ldloc_S, 4);
            }
            else { // Chapter 8
                cursor.Emit(OpCodes.Ldloc_1);
                cursor.Emit(OpCodes.Ldloc_2);
            }
            // Example: with the B-side completed but the C-side not, and A and B holding 20 and 5
            // berries, the total shown becomes 25. Areas outside the set, or with the B-side not
            // completed, keep the original value.
            cursor.EmitDelegate<Func<object, AreaStats, AreaData, object>>((totalBerries, areaStats, areaData) => {
                if (!Util.IsInOurLevel(areaData) || !areaStats.Modes[1].Completed) {
                    return totalBerries; // error catching :)
                }
                else if (!areaStats.Modes[2].Completed) { return areaData.Mode[0].TotalStrawberries + areaData.Mode[1].TotalStrawberries; }
                else { return areaData.Mode[0].TotalStrawberries + areaData.Mode[1].TotalStrawberries + areaData.Mode[2].TotalStrawberries; }
            });
        }
        // FILE SELECT FOR REQUIRED CO
        public static void ModStrawberryCountup(OuiChapterPanel self, bool wiggle, bool? overrideStrawberryWiggle, bool? overrideDeathWiggle, bool? overrideHeartWiggle) {
            // The original runs first. For areas in this set, the strawberry counter is then
            // overwritten so that its denominator counts only the displayed mode's berries,
            // appears once that mode is completed, and never uses the golden look.
            orig_OuiUpdateStats(self, wiggle, overrideStrawberryWiggle, overrideDeathWiggle, overrideHeartWiggle);
            if (Util.IsInOurLevel(self.Area)) {
                int mode = (int)self.Area.Mode;
                AreaModeStats displayedStats = self.DisplayedStats.Modes[mode];
                // strawberries is a private field of the panel and is read through the reflection
                // helper.
                StrawberriesCounter strawberries = (StrawberriesCounter)self.@get("strawberries");
                // The counter is shown when the mode has collected berries, or is completed and
                // has any berries. In both cases the area must not be an interlude.
                strawberries.Visible = (displayedStats.TotalStrawberries > 0 || (displayedStats.Completed && AreaData.Get(self.Area).Mode[mode].TotalStrawberries > 0)) && !AreaData.Get(self.Area).Interlude_Safe;
                strawberries.OutOf = self.Data.Mode[mode].TotalStrawberries;
                strawberries.ShowOutOf = displayedStats.Completed;
                strawberries.Golden = false;
            }
        }

        // Pause Timer in C1
        private void PauseTimer(On.Celeste.Level.orig_UpdateTime orig, Level self) {
            // Skipping orig leaves the level time unchanged in the normal mode of level 6 of this
            // set. Elsewhere the time updates as usual.
            if (!Util.WeAreInLevel(6, AreaMode.Normal)) orig(self);
        }
    }
}
