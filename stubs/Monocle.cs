// Stand-in for the game's engine (Monocle): a plain scene of entities and components with only the
// members that QMHelper and the other stand-ins call. Drawing and particles are not rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Monocle {
    public static class Engine {
        public static Scene Scene;
        public static float DeltaTime = 1f / 60f;
    }

    public class EntityList : List<Entity> {
        public List<T> FindAll<T>() where T : Entity => this.OfType<T>().ToList();
        public T FindFirst<T>() where T : Entity => this.OfType<T>().FirstOrDefault();
    }

    public class Scene {
        public EntityList Entities = new EntityList();
        /// <summary>
        /// This adds the entity at once and calls Added and then Awake right away, unlike Monocle,
        /// which queues it until the scene next updates its lists and calls Awake after the whole
        /// batch has been added.
        /// </summary>
        public void Add(Entity entity) {
            Entities.Add(entity);
            entity.Scene = this;
            entity.Added(this);
            entity.Awake(this);
        }
        public virtual void Update() {
            foreach (Entity entity in Entities.ToList()) if (entity.Scene == this) entity.Update();
        }
    }

    public class Entity {
        public Vector2 Position;
        public bool Visible = true, Collidable = true;
        public Scene Scene;
        public Hitbox Collider;
        public List<Component> Components = new List<Component>();
        public Entity(Vector2 position = default) => Position = position;
        public void Add(Component component) {
            Components.Add(component);
            component.Entity = this;
        }
        /// <summary>
        /// This removes the entity at once, whereas Monocle queues the removal until the entity
        /// list next updates.
        /// </summary>
        public void RemoveSelf() {
            Scene?.Entities.Remove(this);
            Scene = null;
        }
        public T SceneAs<T>() where T : Scene => Scene as T;
        public virtual void Added(Scene scene) { }
        public virtual void Awake(Scene scene) { }
        public virtual void Update() {
            foreach (Component component in Components.ToList()) if (component.Entity == this && Scene != null) component.Update();
        }
        public virtual void DebugRender(Camera camera) { }
    }

    public class Component {
        public Entity Entity;
        public bool Visible = true;
        public Scene Scene => Entity?.Scene;
        public virtual void Update() { }
        public void RemoveSelf() {
            Entity?.Components.Remove(this);
            Entity = null;
        }
    }

    public class Coroutine : Component {
        private readonly IEnumerator routine;
        private float wait;
        public Coroutine(IEnumerator routine) => this.routine = routine;
        public override void Update() {
            if ((wait -= Engine.DeltaTime) > 0f) return;
            if (!routine.MoveNext()) RemoveSelf();
            else if (routine.Current is float seconds) wait = seconds;
        }
    }

    public class Tween : Component {
        public enum TweenMode { Oneshot }
        public Action<Tween> OnUpdate;
        public float Eased, Percent;
        private Ease.Easer easer;
        private float duration;
        /// <summary>
        /// Mode and start are ignored, so the tween advances from its first update, unlike Monocle,
        /// where start set to false leaves it inactive until it is started.
        /// </summary>
        public static Tween Create(TweenMode mode, Ease.Easer easer, float duration, bool start) => new Tween { easer = easer, duration = duration };
        public override void Update() {
            Percent = Math.Min(1f, Percent + Engine.DeltaTime / duration);
            Eased = easer(Percent);
            OnUpdate?.Invoke(this);
            if (Percent == 1f) RemoveSelf();
        }
    }

    public static class Ease {
        public delegate float Easer(float t);
        public static readonly Easer BackOut = t => 1f + 2.70158f * MathF.Pow(t - 1f, 3f) + 1.70158f * MathF.Pow(t - 1f, 2f);
    }

    public class Hitbox {
        public float Width, Height, X, Y;
        public Hitbox(float width, float height, float x = 0f, float y = 0f) => (Width, Height, X, Y) = (width, height, x, y);
        public bool Collide(Vector2 at, Hitbox other, Vector2 otherAt) =>
            at.X + X < otherAt.X + other.X + other.Width && otherAt.X + other.X < at.X + X + Width &&
            at.Y + Y < otherAt.Y + other.Y + other.Height && otherAt.Y + other.Y < at.Y + Y + Height;
    }

    public class Camera {
        public Vector2 Position;
    }

    public static class Draw {
        public static (Rectangle, Color) LastHollowRect;
        public static void HollowRect(Rectangle rect, Color color) => LastHollowRect = (rect, color);
    }

    public class Sprite : Component {
        private static readonly Random random = new Random();
        public string CurrentAnimationID;
        public int CurrentAnimationFrame;
        public void Play(string id, bool restart = false, bool randomizeFrame = false) {
            CurrentAnimationID = id;
            if (restart || randomizeFrame) CurrentAnimationFrame = randomizeFrame ? random.Next(4) : 0;
        }
        public void SetAnimationFrame(int frame) => CurrentAnimationFrame = frame;
    }

    public class ParticleType { }

    public class ParticleSystem {
        public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange) { }
    }
}
