// Stand-in for the mod loader (Celeste.Mod) and its generated hook classes (On.*, IL.*). An On. event
// holds hooks of the form hook_X(orig_X orig, self, args); the game's method runs them as a chain
// around its own body, the last one added outermost. An IL. event rewrites the method's IL.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using MonoMod.Cil;
using MonoMod.RuntimeDetour.HookGen;
using C = Celeste;

namespace Celeste.Mod {
    public abstract class EverestModule {
        public abstract void Load();
        public abstract void Unload();
    }

    public static class Extensions {
        public static string GetSID(this C.AreaData self) => self.SID;
        public static string DialogKeyify(this string self) => new string(self.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
    }
}

namespace On.Celeste {
    internal static class Hooks {
        // Built once per set of hooks: UpdateTime runs every frame.
        private static readonly Dictionary<(Delegate, Delegate), Delegate> chains = new Dictionary<(Delegate, Delegate), Delegate>();
        internal static T Chain<T>(Delegate hooks, T body) where T : Delegate {
            if (chains.TryGetValue((hooks, body), out Delegate chain)) return (T)chain;
            T o = body;
            foreach (Delegate h in hooks?.GetInvocationList() ?? Array.Empty<Delegate>()) {
                T n = o;
                // Hooks are called through DynamicInvoke, so an exception thrown inside one
                // reaches the caller wrapped in TargetInvocationException, unlike MonoMod's
                // generated hooks, which let it through as thrown.
                o = MonoMod.Utils.Extensions.Delegate<T>(args => h.DynamicInvoke(args.Prepend(n).ToArray()));
            }
            return (T)(chains[(hooks, body)] = o);
        }
    }

    public static class AreaData {
        public delegate void orig_Load();
        public delegate void hook_Load(orig_Load orig);
        public static event hook_Load Load;
        internal static orig_Load Chain(orig_Load o) => Hooks.Chain(Load, o);
    }

    public static class LevelLoader {
        public delegate void orig_ctor(C.LevelLoader self, C.Session session, Vector2? startPosition);
        public delegate void hook_ctor(orig_ctor orig, C.LevelLoader self, C.Session session, Vector2? startPosition);
        public static event hook_ctor ctor;
        internal static orig_ctor Chain(orig_ctor o) => Hooks.Chain(ctor, o);
    }

    public static class Level {
        public delegate void orig_LoadLevel(C.Level self, C.Player.IntroTypes playerIntro, bool isFromLoader);
        public delegate void hook_LoadLevel(orig_LoadLevel orig, C.Level self, C.Player.IntroTypes playerIntro, bool isFromLoader);
        public static event hook_LoadLevel LoadLevel;
        internal static orig_LoadLevel Chain(orig_LoadLevel o) => Hooks.Chain(LoadLevel, o);
        public delegate void orig_UpdateTime(C.Level self);
        public delegate void hook_UpdateTime(orig_UpdateTime orig, C.Level self);
        public static event hook_UpdateTime UpdateTime;
        internal static orig_UpdateTime Chain(orig_UpdateTime o) => Hooks.Chain(UpdateTime, o);
    }

    public static class Torch {
        public delegate void orig_OnPlayer(C.Torch self, C.Player player);
        public delegate void hook_OnPlayer(orig_OnPlayer orig, C.Torch self, C.Player player);
        public static event hook_OnPlayer OnPlayer;
        internal static orig_OnPlayer Chain(orig_OnPlayer o) => Hooks.Chain(OnPlayer, o);
    }

    public static class Decal {
        public delegate void orig_Added(C.Decal self, Monocle.Scene scene);
        public delegate void hook_Added(orig_Added orig, C.Decal self, Monocle.Scene scene);
        public static event hook_Added Added;
        internal static orig_Added Chain(orig_Added o) => Hooks.Chain(Added, o);
    }
}

namespace IL.Celeste {
    public static class Player {
        private static MethodBase NormalUpdateMethod => typeof(C.Player).GetMethod("NormalUpdate");
        public static event ILContext.Manipulator NormalUpdate {
            add => HookEndpointManager.Modify(NormalUpdateMethod, value);
            remove => HookEndpointManager.Unmodify(NormalUpdateMethod, value);
        }
    }
}
