/*
 * Plays a short berry-reveal cutscene built on the strawberry-seeds cutscene base. It stores the
 * camera start in the base class's private field, then plays the seed-complete sound, waits,
 * rumbles, makes the berry react to its collected seeds and ends the cutscene.
 */
using Celeste;
using System.Collections;
using Microsoft.Xna.Framework;
using Monocle;
using Mono.Cecil.Cil;
using MonoMod.RuntimeDetour.HookGen;

namespace QMHelper {
    public class CS_SpawnPacmanBerry : CSGEN_StrawberrySeeds {
        private Strawberry berry;
        public CS_SpawnPacmanBerry(Strawberry berry) : base(berry) {
            this.berry = berry;
        }

        public override void OnBegin(Level level) {
            // setting private variable...setT(typeof(CSGEN_StrawberrySeeds), "cameraStart", ...)
            this.setT(typeof(CSGEN_StrawberrySeeds), "cameraStart", level.Camera.Position);
            Add(new Coroutine(Cutscene(level)));
        }

        public IEnumerator Cutscene(Level level) {
            Audio.Play("event:/game/general/seed_complete_berry", berry.Position);
            yield return 0.6f;
            Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
            berry.CollectedSeeds();
            level.EndCutscene();
            yield break;
        }
    }
}
