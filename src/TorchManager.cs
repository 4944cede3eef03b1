/*
 * Runs a three-round torch puzzle in one room. Awake collects the torches positioned inside the
 * bounds, and each Update checks whether all of them are lit. When they are, the phase advances
 * from blue to pink to yellow, and every torch is reset to unlit in the new colour. After the
 * yellow round, the berry cutscene starts. The static instance is what the torch hook reads to
 * choose colours.
 */
using System;
using Celeste;
using Monocle;
using Microsoft.Xna.Framework;
using System.Collections.Generic;

namespace QMHelper {
    public class TorchManager : Entity {
        public static TorchManager instance;
        public Rectangle bounds;
        public Strawberry berry;
        public List<Torch> torches = new List<Torch>();
        private enum Phases {
            Blue, Pink, Yellow, Done
        };
        private Phases phase = Phases.Blue;
        public Color Color {
            get {
                if (phase == Phases.Blue) return Color.Blue;
                else if (phase == Phases.Pink) return Color.Pink;
                else return Color.Yellow;
            }
        }
        public TorchManager(Rectangle bounds, Strawberry berry) {
            instance = this;
            this.bounds = bounds;
            this.berry = berry;
        }
        public override void Awake(Scene scene) {
            foreach (Torch torch in scene.Entities.FindAll<Torch>()) {
                if (bounds.Contains(new Point((int)torch.Position.X, (int)torch.Position.Y))) torches.Add(torch);
            }
        }
        public override void DebugRender(Camera camera) {
            Draw.HollowRect(bounds, Color);
        }
        public override void Update() {
            base.Update();
            if (phase == Phases.Done) return;
            foreach (Torch torch in torches) {
                // One unlit torch ends this frame's check. With no torches inside the bounds, the
                // phase advances on consecutive frames and the berry appears almost at once.
                if (!(bool)torch.@get("lit")) return;
            }
            phase++;
            if (phase == Phases.Done) {
                Scene.Add(new CS_SpawnPacmanBerry(berry));
            }
            else {
                foreach (Torch torch in torches) {
                    // Collision is restored so that the torch hook can light the torch again in
                    // this round.
                    torch.Collidable = true;
                    VertexLight light = (VertexLight)torch.@get("light");
                    light.Color = Color;
                    light.Visible = false;
                    ((BloomPoint)torch.@get("bloom")).Visible = false;
                    torch.@set("lit", false);
                    if (phase == Phases.Pink) ((Sprite)torch.@get("sprite")).Play("offPink", true);
                    else ((Sprite)torch.@get("sprite")).Play("offYellow", true);
                }
            }
        }
    }
}
