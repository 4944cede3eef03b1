/*
 * Hooks that set up and drive the torch puzzle. After a level loads, room 2a of level 3's normal
 * mode of this set gets a TorchManager over a fixed rectangle, tied to the first strawberry found;
 * other rooms clear the static instance. While an instance exists, touching an unlit torch lights
 * it in the manager's current colour instead of running the game's own handler.
 */
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;

namespace QMHelper {
    class TorchStuff {
        public static void LoadEatGirl(On.Celeste.Level.orig_LoadLevel orig, Level self, Player.IntroTypes playerIntro, bool isFromLoader) {
            orig(self, playerIntro, isFromLoader);
            if (Util.WeAreInLevel(3, AreaMode.Normal) && self.Session.Level == "2a") {
                Rectangle bounds = new Rectangle(2528, 144, 208, 96);
                Strawberry strawberry = self.Entities.FindFirst<Strawberry>();
                // Without a strawberry there is no reward to spawn, so no manager is added.
                if (strawberry == null) return;
                self.Add(new TorchManager(bounds, strawberry));
            } else {
                if (TorchManager.instance != null) TorchManager.instance = null;
            }
        }
        public static void ManageTorches(On.Celeste.Torch.orig_OnPlayer orig, Torch self, Player player) {
            if (TorchManager.instance == null) orig(self, player);
            else if (!(bool)self.@get("lit")) {
                self.@set("lit", true);
                VertexLight light = (VertexLight)self.@get("light");
                BloomPoint bloom = (BloomPoint)self.@get("bloom");
                Sprite sprite = (Sprite)self.@get("sprite");
                Audio.Play("event:/game/05_mirror_temple/torch_activate", self.Position);
                bloom.Visible = true;
                light.Visible = true;
                // Turning collision off stops the torch from triggering again. TorchManager turns
                // it back on when it resets the torches for the next colour.
                self.Collidable = false;
                Color col = TorchManager.instance.Color;
                if (col == Color.Blue) sprite.Play("turnOn"); else if (col == Color.Pink) sprite.Play("turnOnPink"); else sprite.Play("turnOnYellow");

                Tween tween = Tween.Create(Tween.TweenMode.Oneshot, Ease.BackOut, 1f, start: true);
                tween.OnUpdate = delegate (Tween t) {
                    // Over one second with a back-out ease, the light goes from white to the phase
                    // colour, its radii shrink from 80/96 to 48/64, and the bloom alpha falls from
                    // 1 to 0.5.
                    light.Color = Color.Lerp(Color.White, TorchManager.instance.Color, t.Eased);
                    light.StartRadius = 48f + (1f - t.Eased) * 32f;
                    light.EndRadius = 64f + (1f - t.Eased) * 32f;
                    bloom.Alpha = 0.5f + 0.5f * (1f - t.Eased);
                };
                self.Add(tween);
                self.SceneAs<Level>().ParticlesFG.Emit(Torch.P_OnLight, 12, self.Position, new Vector2(3f, 3f));
            }
        }
    }
}
