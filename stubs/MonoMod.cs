// A small working replacement for MonoMod (Cil, RuntimeDetour, Utils): an ILHook reads the method body
// with Mono.Cecil, runs its manipulator on it and applies the result as a Harmony transpiler; a Detour
// is a Harmony prefix that calls the static target, and its trampoline runs the original body.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using Code = Mono.Cecil.Cil.Code;
using Emit = System.Reflection.Emit;

namespace MonoMod.Cil {
    public enum MoveType { Before, After }

    public class ILLabel {
        public Instruction Target;
    }

    public class ILContext {
        public delegate void Manipulator(ILContext il);
        public readonly MethodDefinition Method;
        public ILContext(MethodDefinition method) => Method = method;
        public Mono.Collections.Generic.Collection<Instruction> Instrs => Method.Body.Instructions;
    }

    public class ILCursor {
        private readonly ILContext il;
        public int Index;
        public ILCursor(ILContext il) => this.il = il;
        /// <summary>
        /// This indexes the body directly, so at the end of the body it throws, unlike MonoMod's
        /// cursor, where Next is null there.
        /// </summary>
        public Instruction Next => il.Instrs[Index];
        public ILCursor GotoNext(Func<Instruction, bool> predicate) => GotoNext(MoveType.Before, predicate);
        public ILCursor GotoNext(MoveType moveType, Func<Instruction, bool> predicate) {
            int found = il.Instrs.Skip(Index).ToList().FindIndex(i => predicate(i));
            if (found < 0) throw new KeyNotFoundException($"No match in {il.Method.FullName} after {Index}");
            return Goto(il.Instrs[Index + found], moveType);
        }
        public ILCursor Goto(Instruction instruction, MoveType moveType = MoveType.Before) {
            Index = il.Instrs.IndexOf(instruction) + (int)moveType;
            return this;
        }
        // The operand may be a string, an int, an Instruction, an ILLabel or a Harmony call.
        public void Emit(OpCode opCode, object operand = null) {
            Instruction instruction = Instruction.Create(OpCodes.Nop);
            (instruction.OpCode, instruction.Operand) = (opCode, operand);
            il.Instrs.Insert(Index++, instruction);
        }
        public void EmitDelegate<T>(T callback) where T : Delegate => Emit(OpCodes.Call, CodeInstruction.CallClosure(callback));
        public void RemoveRange(int count) {
            for (int i = 0; i < count; i++) il.Instrs.RemoveAt(Index);
        }
    }

    public static class ILPatternMatchingExt {
        private static bool Branch(Instruction i, Code code, Code shortCode, out ILLabel label) {
            label = i.OpCode.Code == code || i.OpCode.Code == shortCode ? new ILLabel { Target = (Instruction)i.Operand } : null;
            return label != null;
        }
        public static bool MatchBneUn(this Instruction i, out ILLabel label) => Branch(i, Code.Bne_Un, Code.Bne_Un_S, out label);
        public static bool MatchBrfalse(this Instruction i, out ILLabel label) => Branch(i, Code.Brfalse, Code.Brfalse_S, out label);
        public static bool MatchBeq(this Instruction i, out ILLabel label) => Branch(i, Code.Beq, Code.Beq_S, out label);
        private static bool Is(MemberReference member, MemberInfo info) => member.Name == info.Name && member.DeclaringType.FullName == info.DeclaringType.FullName;
        public static bool MatchLdfld(this Instruction i, FieldInfo field) => i.OpCode.Code == Code.Ldfld && Is((FieldReference)i.Operand, field);
        public static bool MatchCallOrCallvirt(this Instruction i, MethodBase method) =>
            (i.OpCode.Code == Code.Call || i.OpCode.Code == Code.Callvirt) && i.Operand is MethodReference m && Is(m, method) &&
            m.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(method.GetParameters().Select(p => p.ParameterType.FullName));
        public static bool MatchLdcI4(this Instruction i, int value) => i.OpCode.Code switch {
            Code.Ldc_I4 or Code.Ldc_I4_S => Convert.ToInt32(i.Operand) == value,
            >= Code.Ldc_I4_M1 and <= Code.Ldc_I4_8 => i.OpCode.Code - Code.Ldc_I4_0 == value,
            _ => false,
        };
    }
}

namespace MonoMod.Utils {
    public static class Extensions {
        /// <summary>
        /// A method without a StateMachineAttribute makes this throw, whereas MonoMod returns null.
        /// </summary>
        public static MethodInfo GetStateMachineTarget(this MethodInfo method) =>
            method.GetCustomAttribute<StateMachineAttribute>().StateMachineType.GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.NonPublic);
        // A delegate of type T that passes its arguments on to call as an array.
        internal static T Delegate<T>(Func<object[], object> call) where T : Delegate {
            var parameters = typeof(T).GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            var arguments = Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object))));
            return Expression.Lambda<T>(Expression.Invoke(Expression.Constant(call), arguments), parameters).Compile();
        }
    }
}

namespace MonoMod.RuntimeDetour {
    public abstract class Hook : IDisposable {
        protected static readonly Dictionary<MethodBase, Hook> active = new Dictionary<MethodBase, Hook>();
        private readonly Harmony harmony = new Harmony("QMHelper." + Guid.NewGuid());
        private MethodBase method;
        /// <summary>
        /// There is one entry per method: a second hook on the same method replaces the first in
        /// active, so the transpilers or prefixes of both then look up the newer hook, whereas
        /// MonoMod chains several hooks on one method.
        /// </summary>
        protected void Apply(MethodBase method, string patch) {
            active[this.method = method] = this;
            var patcher = new HarmonyMethod(GetType().GetMethod(patch, BindingFlags.NonPublic | BindingFlags.Static));
            if (patch == "Prefix") harmony.Patch(method, prefix: patcher);
            else harmony.Patch(method, transpiler: patcher);
        }
        public void Dispose() {
            harmony.UnpatchAll(harmony.Id);
            active.Remove(method);
        }
    }

    public class ILHook : Hook {
        private static readonly Dictionary<short, Emit.OpCode> opCodes = typeof(Emit.OpCodes).GetFields().Select(f => (Emit.OpCode)f.GetValue(null)).ToDictionary(o => o.Value);
        private readonly ILContext.Manipulator manipulator;
        public ILHook(MethodBase method, ILContext.Manipulator manipulator) {
            this.manipulator = manipulator;
            Apply(method, nameof(Transpiler));
        }

        // Harmony's list matches Cecil's body one to one: untouched instructions keep Harmony's operands
        // and labels; new ones are made from their opcode value, with a label on a branch's target.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, Emit.ILGenerator generator, MethodBase original) {
            using AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(original.Module.Assembly.Location);
            var il = new ILContext((MethodDefinition)assembly.MainModule.LookupToken(original.MetadataToken));
            var old = il.Instrs.Zip(instructions).ToDictionary(p => p.First, p => p.Second);
            ((ILHook)active[original]).manipulator(il);
            return il.Instrs.Select(i => old.TryGetValue(i, out CodeInstruction kept) ? kept : (i.Operand is ILLabel l ? l.Target : i.Operand) switch {
                CodeInstruction call => call,
                Instruction target => new CodeInstruction(opCodes[i.OpCode.Value], LabelAt(target)),
                var operand => new CodeInstruction(opCodes[i.OpCode.Value], operand),
            }).ToList();

            Emit.Label LabelAt(Instruction target) {
                Emit.Label label = generator.DefineLabel();
                old[target].labels.Add(label);
                return label;
            }
        }
    }

    public class Detour : Hook {
        [ThreadStatic] private static bool callOriginal;
        private readonly MethodBase from, to;
        public Detour(MethodBase from, MethodBase to) {
            (this.from, this.to) = (from, to);
            Apply(from, nameof(Prefix));
        }

        /// <summary>
        /// No __result is set, so a non-void method detoured here returns its type's default value
        /// rather than the target's result, as a MonoMod Detour would.
        /// </summary>
        private static bool Prefix(object __instance, object[] __args, MethodBase __originalMethod) {
            if (callOriginal) return !(callOriginal = false);
            ((Detour)active[__originalMethod]).to.Invoke(null, __args.Prepend(__instance).ToArray());
            return false;
        }

        public T GenerateTrampoline<T>() where T : Delegate => MonoMod.Utils.Extensions.Delegate<T>(args => {
            callOriginal = true;
            return from.Invoke(args[0], args[1..]);
        });
    }
}

namespace MonoMod.RuntimeDetour.HookGen {
    public static class HookEndpointManager {
        private static readonly Dictionary<(MethodBase, Delegate), ILHook> hooks = new Dictionary<(MethodBase, Delegate), ILHook>();
        public static void Modify(MethodBase method, Delegate callback) => hooks[(method, callback)] = new ILHook(method, (ILContext.Manipulator)callback);
        public static void Unmodify(MethodBase method, Delegate callback) {
            if (hooks.Remove((method, callback), out ILHook hook)) hook.Dispose();
        }
    }
}
