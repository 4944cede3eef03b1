// Stand-in for the game's in-map entities and components (namespace Celeste) that the torch puzzle,
// the decals and the berry cutscene use. Audio and rumble devices only record what they were asked.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public static class Audio {
        public static List<string> Played = new List<string>();
        public static void Play(string path, Vector2 position) => Played.Add(path);
    }

    public enum RumbleStrength { Medium }
    public enum RumbleLength { Medium }

    public static class Input {
        public static int Rumbles;
        public static void Rumble(RumbleStrength strength, RumbleLength length) => Rumbles++;
    }

    public class VertexLight : Component {
        public Color Color = Color.White;
        public float StartRadius = 48f, EndRadius = 64f;
    }

    public class BloomPoint : Component {
        public float Alpha = 0.5f;
    }

    public class PlayerCollider : Component {
        private readonly Action<Player> onCollide;
        private readonly Hitbox collider;
        public PlayerCollider(Action<Player> onCollide, Hitbox collider = null) => (this.onCollide, this.collider) = (onCollide, collider);
        public override void Update() {
            foreach (Player player in Scene.Entities.FindAll<Player>())
                if (Entity.Collidable && (collider ?? Entity.Collider).Collide(Entity.Position, player.Collider, player.Position)) onCollide(player);
        }
    }

    public class Holdable : Component { }

    public class HoldableCollider : Component {
        private readonly Action<Holdable> onCollide;
        private readonly Hitbox collider;
        public HoldableCollider(Action<Holdable> onCollide, Hitbox collider) => (this.onCollide, this.collider) = (onCollide, collider);
        public override void Update() {
            foreach (Holdable holdable in Scene.Entities.SelectMany(entity => entity.Components.OfType<Holdable>()).ToList())
                if (collider.Collide(Entity.Position, holdable.Entity.Collider, holdable.Entity.Position)) onCollide(holdable);
        }
    }

    public class Solid : Entity {
        /// <summary>
        /// The safe flag is ignored here, unlike the game's Solid, which stores it as its Safe
        /// setting.
        /// </summary>
        public Solid(Vector2 position, float width, float height, bool safe) : base(position) => Collider = new Hitbox(width, height);
    }

    public class Decal : Entity {
        public string Name;
        public Decal(string name, Vector2 position) : base(position) => Name = name;
        public override void Added(Scene scene) => On.Celeste.Decal.Chain((self, s) => { })(this, scene);
    }

    public class Strawberry : Entity {
        public bool WaitingOnSeeds = true;
        public void CollectedSeeds() => WaitingOnSeeds = false;
    }

    public class Torch : Entity {
        public static ParticleType P_OnLight = new ParticleType();
        private bool lit;
        private VertexLight light = new VertexLight { Visible = false };
        private BloomPoint bloom = new BloomPoint { Visible = false };
        private Sprite sprite = new Sprite();
        public Torch(Vector2 position) : base(position) {
            Collider = new Hitbox(32f, 32f, -16f, -16f);
            Add(light);
            Add(bloom);
            Add(sprite);
            Add(new PlayerCollider(OnPlayer));
        }
        private void OnPlayer(Player player) => On.Celeste.Torch.Chain((self, p) => {
            if (self.lit) return;
            self.lit = self.light.Visible = self.bloom.Visible = true;
            self.Collidable = false;
            self.sprite.Play("turnOn");
            Audio.Play("event:/game/05_mirror_temple/torch_activate", self.Position);
        })(this, player);
    }

    public class CSGEN_StrawberrySeeds : Entity {
        private Strawberry strawberry;
        private Vector2 cameraStart;
        public CSGEN_StrawberrySeeds(Strawberry strawberry) => this.strawberry = strawberry;
        public override void Added(Scene scene) {
            Level level = (Level)scene;
            level.InCutscene = true;
            OnBegin(level);
        }
        public virtual void OnBegin(Level level) => cameraStart = level.Camera.Position;
    }
}
