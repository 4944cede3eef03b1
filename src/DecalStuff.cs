/*
 * Runs after a decal joins a scene and gives some decals behaviour based on their name prefix. One
 * kind gets a 16×16 solid centred on the decal. Another kind becomes a coin that hides itself,
 * plays a sound and removes itself when the player or a held item touches it.
 */
using System;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;

namespace QMHelper {
    class DecalStuff {
        internal static void CreateDecalObjectIfNecessary(On.Celeste.Decal.orig_Added orig, Decal self, Scene scene) {
            orig(self, scene);
            if (self.Name.StartsWith("decals/lanvetro/QM2/dicey")) {
                float x = self.Position.X;
                // Dice decals whose X lies strictly between 300 and 350 get no solid.
                if (300 < x && x < 350) return;
                Solid solid = new Solid(self.Position - new Vector2(8f, 8f), 16f, 16f, true);
                scene.Add(solid);
            }
            else if (self.Name.StartsWith("decals/lanvetro/QM2/coin")) {
                Action<Player> onPlayer = delegate (Player player) {
                    self.Visible = false;
                    Audio.Play("event:/lanvetro/smw_coin", self.Position);
                    self.RemoveSelf();
                };
                Action<Holdable> onHoldable = delegate (Holdable holdable) {
                    self.Visible = false;
                    Audio.Play("event:/lanvetro/smw_coin", self.Position);
                    self.RemoveSelf();
                };
                Hitbox hitbox = new Hitbox(16f, 16f, -8f, -8f);
                self.Add(new PlayerCollider(onPlayer, hitbox));
                self.Add(new HoldableCollider(onHoldable, hitbox));
            }
        }
    }
}
