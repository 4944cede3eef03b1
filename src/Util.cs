/*
 * Reflection helpers and area checks used by the hooks. The extension methods read and write
 * private instance fields by name, either on the object's runtime type or on a given declaring
 * type. The declaring type is needed when the field belongs to a base class. Util tests by SID
 * prefix whether an area or the current scene belongs to this level set, or to a given level
 * number and mode.
 */
using System;
using Celeste;
using Celeste.Mod;
using Monocle;
using Microsoft.Xna.Framework;
using System.Reflection;

namespace QMHelper {
    public static class Extensions {
        public const BindingFlags bindings = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// A lookup on the runtime type does not find private fields declared only on a base class;
        /// setT covers that case.
        /// </summary>
        public static object @get(this object self, string s) => self.GetType().GetField(s, bindings).GetValue(self);
        public static void @set(this object self, string s, object o) => self.GetType().GetField(s, bindings).SetValue(self, o);
        public static void setT(this object self, Type t, string s, object o) => t.GetField(s, bindings).SetValue(self, o);
    }

    public static class Util {
        public const string levelSet = "lanvetro/QM2";
        public static bool IsInOurLevel(this AreaData self) => self.SID.StartsWith(levelSet);
        public static bool IsInOurLevel(this AreaKey self) => self.SID.StartsWith(levelSet);
        public static bool AreWeInOurLevel() {
            // the level or its loader will only be running if we're running that map, this should be sufficient
            if (Engine.Scene is Level level) {
                return level.Session.Area.SID.StartsWith(levelSet);
            }
            else if (Engine.Scene is LevelLoader loader) {
                return ((Session)loader.@get("session")).Area.SID.StartsWith(levelSet);
            }
            else return false;
        }
        public static bool WeAreInLevel(int levelID, AreaMode mode) {
            // Ids: 0a 0b 0c c1 1 2a 2b 3a 3b 4 5a 5b c5 6 7a 7b d3 8;; Chapter 16 is QM2
            if (Engine.Scene is Level level) {
                AreaKey area = level.Session.Area;
                // The SID test is a prefix match. For levelID 1 it accepts any SID that begins
                // with the set path followed by "/1".
                return area.Mode == mode && area.SID.StartsWith($"{levelSet}/{levelID}");
            }
            else if (Engine.Scene is LevelLoader loader) {
                AreaKey area = ((Session)loader.@get("session")).Area;
                return area.Mode == mode && area.SID.StartsWith($"{levelSet}/{levelID}");
            }
            else return false;
        }
    }
}
