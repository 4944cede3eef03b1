// A small working replacement for MonoMod (Cil, RuntimeDetour, Utils): an ILHook reads the method's body
// with Mono.Cecil, lets its manipulator rewrite that body and applies the result at run time as a
// Harmony transpiler; a Detour is a Harmony prefix that sends the call on, and its trampoline runs the
// original body.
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
using Emit = System.Reflection.Emit;
using Code = Mono.Cecil.Cil.Code;

namespace MonoMod.Cil {
    public enum MoveType { Before, After }

    public class ILLabel {
        public Instruction Target;
    }

    public class ILContext {
        public delegate void Manipulator(ILContext il);
        public readonly MethodDefinition Method;
        public Mono.Collections.Generic.Collection<Instruction> Instrs => Method.Body.Instructions;
        public ILContext(MethodDefinition method) => Method = method;
    }

    public class ILCursor {
        private readonly ILContext context;
        public int Index;
        public ILCursor(ILContext context) => this.context = context;
        public Instruction Next => Index < context.Instrs.Count ? context.Instrs[Index] : null;

        /// <summary>Moves to the next run of instructions that match, starting at Next; throws when none does.</summary>
        public ILCursor GotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates) {
            var instrs = context.Instrs;
            for (int i = Index; i + predicates.Length <= instrs.Count; i++) {
                if (predicates.Where((match, k) => !match(instrs[i + k])).Any()) continue;
                Index = moveType == MoveType.After ? i + predicates.Length : i;
                return this;
            }
            throw new KeyNotFoundException($"No match in {context.Method.FullName} from {Index}");
        }
        public ILCursor GotoNext(params Func<Instruction, bool>[] predicates) => GotoNext(MoveType.Before, predicates);
        public ILCursor Goto(Instruction instruction, MoveType moveType = MoveType.Before) {
            Index = context.Instrs.IndexOf(instruction) + (moveType == MoveType.After ? 1 : 0);
            return this;
        }

        /// <summary>Inserts an instruction before Next; the operand may be a string, an int, an Instruction or an ILLabel.</summary>
        public ILCursor Emit(OpCode opCode, object operand = null) {
            Instruction instruction = Instruction.Create(OpCodes.Nop);
            instruction.OpCode = opCode;
            instruction.Operand = operand;
            context.Instrs.Insert(Index++, instruction);
            return this;
        }
        public ILCursor EmitDelegate<T>(T callback) where T : Delegate => Emit(OpCodes.Call, CodeInstruction.CallClosure(callback));
        public void RemoveRange(int count) {
            for (int i = 0; i < count; i++) context.Instrs.RemoveAt(Index);
        }
    }

    public static class ILPatternMatchingExt {
        private static bool Is(Instruction instr, Code code, Code shortCode) => instr.OpCode.Code == code || instr.OpCode.Code == shortCode;
        private static bool Branch(Instruction instr, Code code, Code shortCode, out ILLabel label) {
            label = Is(instr, code, shortCode) ? new ILLabel { Target = (Instruction)instr.Operand } : null;
            return label != null;
        }
        public static bool MatchBneUn(this Instruction instr, out ILLabel label) => Branch(instr, Code.Bne_Un, Code.Bne_Un_S, out label);
        public static bool MatchBrfalse(this Instruction instr, out ILLabel label) => Branch(instr, Code.Brfalse, Code.Brfalse_S, out label);
        public static bool MatchBeq(this Instruction instr, out ILLabel label) => Branch(instr, Code.Beq, Code.Beq_S, out label);
        public static bool MatchLdfld(this Instruction instr, FieldInfo field) =>
            instr.OpCode.Code == Code.Ldfld && instr.Operand is FieldReference f && f.Name == field.Name && f.DeclaringType.FullName == field.DeclaringType.FullName;
        public static bool MatchCallOrCallvirt(this Instruction instr, MethodBase method) =>
            Is(instr, Code.Call, Code.Callvirt) && instr.Operand is MethodReference m && m.Name == method.Name &&
            m.DeclaringType.FullName == method.DeclaringType.FullName &&
            m.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(method.GetParameters().Select(p => p.ParameterType.FullName));
        public static bool MatchLdcI4(this Instruction instr, int value) => instr.OpCode.Code switch {
            Code.Ldc_I4 or Code.Ldc_I4_S => Convert.ToInt32(instr.Operand) == value,
            >= Code.Ldc_I4_M1 and <= Code.Ldc_I4_8 => instr.OpCode.Code - Code.Ldc_I4_0 == value,
            _ => false,
        };
    }
}

namespace MonoMod.Utils {
    public static class Extensions {
        /// <summary>The MoveNext of an iterator or async method's state machine.</summary>
        public static MethodInfo GetStateMachineTarget(this MethodInfo method) =>
            method.GetCustomAttribute<StateMachineAttribute>()?.StateMachineType.GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    }
}

namespace MonoMod.RuntimeDetour {
    public class ILHook : IDisposable {
        private static readonly Dictionary<MethodBase, ILHook> active = new Dictionary<MethodBase, ILHook>();
        private static readonly Dictionary<short, Emit.OpCode> opCodes = typeof(Emit.OpCodes).GetFields()
            .Select(f => (Emit.OpCode)f.GetValue(null)).ToDictionary(o => o.Value);
        private readonly MethodBase method;
        private readonly ILContext.Manipulator manipulator;
        private readonly Harmony harmony = new Harmony("QMHelper.ILHook." + Guid.NewGuid());

        public ILHook(MethodBase method, ILContext.Manipulator manipulator) {
            (this.method, this.manipulator) = (method, manipulator);
            active[method] = this;
            harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ILHook).GetMethod(nameof(Transpiler), BindingFlags.NonPublic | BindingFlags.Static)));
        }

        /// <summary>Harmony's list matches Cecil's body one to one: untouched instructions keep Harmony's
        /// operands and labels, new ones are made from their opcode and operand.</summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, Emit.ILGenerator generator, MethodBase original) {
            ILHook hook = active[original];
            using AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(original.Module.Assembly.Location);
            MethodDefinition definition = (MethodDefinition)assembly.MainModule.LookupToken(original.MetadataToken);
            List<CodeInstruction> harmonyList = instructions.ToList();
            var old = definition.Body.Instructions.Select((instr, i) => (instr, i)).ToDictionary(p => p.instr, p => harmonyList[p.i]);
            hook.manipulator(new ILContext(definition));
            var result = definition.Body.Instructions.Select(instr => old.TryGetValue(instr, out CodeInstruction kept) ? kept : null).ToList();
            foreach (var (instr, i) in definition.Body.Instructions.Select((instr, i) => (instr, i))) {
                if (result[i] != null) continue;
                object operand = instr.Operand switch {
                    ILLabel label => LabelAt(label.Target),
                    Instruction target => LabelAt(target),
                    _ => instr.Operand,
                };
                result[i] = operand as CodeInstruction ?? new CodeInstruction(opCodes[instr.OpCode.Value], operand);
            }
            return result;

            Emit.Label LabelAt(Instruction target) {
                CodeInstruction at = old[target];
                Emit.Label label = generator.DefineLabel();
                at.labels.Add(label);
                return label;
            }
        }

        public void Dispose() {
            harmony.UnpatchAll(harmony.Id);
            active.Remove(method);
        }
    }

    public class Detour : IDisposable {
        private static readonly Dictionary<MethodBase, Detour> active = new Dictionary<MethodBase, Detour>();
        [ThreadStatic] private static bool callOriginal;
        private readonly MethodBase from, to;
        private readonly Harmony harmony = new Harmony("QMHelper.Detour." + Guid.NewGuid());

        /// <summary>Sends calls of the instance method from to the static method to, with the instance first.</summary>
        public Detour(MethodBase from, MethodBase to) {
            (this.from, this.to) = (from, to);
            active[from] = this;
            harmony.Patch(from, prefix: new HarmonyMethod(typeof(Detour).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
        }

        private static bool Prefix(object __instance, object[] __args, MethodBase __originalMethod) {
            if (callOriginal) return !(callOriginal = false);
            active[__originalMethod].to.Invoke(null, __args.Prepend(__instance).ToArray());
            return false;
        }

        /// <summary>A delegate, the instance first, that runs from's own body.</summary>
        public T GenerateTrampoline<T>() where T : Delegate {
            var parameters = typeof(T).GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            Func<object[], object> call = args => {
                callOriginal = true;
                return from.Invoke(args[0], args.Skip(1).ToArray());
            };
            var arguments = Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object))));
            return Expression.Lambda<T>(Expression.Invoke(Expression.Constant(call), arguments), parameters).Compile();
        }

        public void Dispose() {
            harmony.UnpatchAll(harmony.Id);
            active.Remove(from);
        }
    }
}

namespace MonoMod.RuntimeDetour.HookGen {
    /// <summary>Backs the IL. events: each manipulator added to a method is one ILHook.</summary>
    public static class HookEndpointManager {
        private static readonly Dictionary<(MethodBase, Delegate), ILHook> hooks = new Dictionary<(MethodBase, Delegate), ILHook>();
        public static void Modify(MethodBase method, Delegate callback) => hooks[(method, callback)] = new ILHook(method, (ILContext.Manipulator)callback);
        public static void Unmodify(MethodBase method, Delegate callback) {
            if (hooks.Remove((method, callback), out ILHook hook)) hook.Dispose();
        }
    }
}
