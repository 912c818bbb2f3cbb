// Stand-in for MonoMod (RuntimeDetour, Cil): hooks and IL hooks on the stand-in methods, IL read with Mono.Cecil and run as DynamicMethods.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Mono.Collections.Generic;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using CilBody = Mono.Cecil.Cil.MethodBody;
using CilOpCode = Mono.Cecil.Cil.OpCode;
using CilOpCodes = Mono.Cecil.Cil.OpCodes;
using EmitOpCode = System.Reflection.Emit.OpCode;
using EmitOpCodes = System.Reflection.Emit.OpCodes;

namespace MonoMod.RuntimeDetour
{
    public static class Detours
    {
        [ThreadStatic] public static object Result;
        [ThreadStatic] static bool bypass;
        static readonly object gate = new object();
        static readonly ConcurrentDictionary<RuntimeMethodHandle, Entry> entries = new ConcurrentDictionary<RuntimeMethodHandle, Entry>();
        static readonly Dictionary<string, ModuleDefinition> modules = new Dictionary<string, ModuleDefinition>();
        static readonly List<Delegate> delegates = new List<Delegate>();
        static readonly Dictionary<short, EmitOpCode> opcodes = typeof(EmitOpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => (EmitOpCode)f.GetValue(null)).ToDictionary(o => o.Value);

        class Entry
        {
            public MethodBase Method;
            public List<Delegate> Hooks = new List<Delegate>();
            public List<ILContext.Manipulator> Manips = new List<ILContext.Manipulator>();
            public DynamicMethod Replacement, Original;
            public Chain Chain;
        }

        // Immutable snapshot of one method's hooks (newest first) and body.
        internal sealed class Chain
        {
            internal Delegate[] Hooks, Origs;
            internal DynamicMethod Body;
            public object Run(int level, object[] args)
            {
                if (level < Hooks.Length)
                {
                    var a = new object[args.Length + 1];
                    a[0] = Origs[level];
                    args.CopyTo(a, 1);
                    return Unwrap(() => Hooks[level].DynamicInvoke(a));
                }
                bypass = true;
                try { return Unwrap(() => Body.Invoke(null, args)); }
                finally { bypass = false; }
            }
        }

        static object Unwrap(Func<object> f)
        {
            try { return f(); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// Unlike MonoMod, which patches the method itself so that every caller reaches its hooks,
        /// this stub reaches hooks only when the target's own body first calls Enter and returns
        /// when it gives true, with the hooked return value left in Result. Once the chain reaches
        /// the body, the bypass flag makes the body's own Enter call give false once, so the
        /// unhooked code runs.
        /// </summary>
        public static bool Enter(MethodBase method, object self, params object[] args)
        {
            if (bypass) { bypass = false; return false; }
            if (method == null || !entries.TryGetValue(method.MethodHandle, out var e)) return false;
            var chain = e.Chain;
            if (chain == null) return false;
            Result = chain.Run(0, method.IsStatic ? args : args.Prepend(self).ToArray());
            return true;
        }

        public static void Add(MethodBase method, Delegate hook)
        {
            lock (gate) { var e = Get(method); e.Hooks.Add(hook); Update(e); }
        }

        public static void Remove(MethodBase method, Delegate hook)
        {
            lock (gate)
            {
                var e = Get(method);
                var i = e.Hooks.LastIndexOf(hook);
                if (i >= 0) { e.Hooks.RemoveAt(i); Update(e); }
            }
        }

        public static void Reset()
        {
            lock (gate) { entries.Clear(); modules.Clear(); bypass = false; }
        }

        internal static void AddIL(MethodBase method, ILContext.Manipulator manip)
        {
            lock (gate)
            {
                var e = Get(method);
                e.Manips.Add(manip);
                try { Rebuild(e); }
                catch { e.Manips.Remove(manip); throw; }
            }
        }

        internal static void RemoveIL(MethodBase method, ILContext.Manipulator manip)
        {
            lock (gate) { var e = Get(method); if (e.Manips.Remove(manip)) Rebuild(e); }
        }

        internal static int RegisterDelegate(Delegate d)
        {
            lock (delegates) { delegates.Add(d); return delegates.Count - 1; }
        }

        internal static Delegate GetDelegate(int id)
        {
            lock (delegates) return delegates[id];
        }

        static Entry Get(MethodBase m) => entries.GetOrAdd(m.MethodHandle, _ => new Entry { Method = m });

        static void Update(Entry e)
        {
            if (e.Hooks.Count == 0 && e.Replacement == null) { e.Chain = null; return; }
            var c = new Chain { Hooks = e.Hooks.AsEnumerable().Reverse().ToArray() };
            c.Body = e.Replacement ?? (e.Original ?? (e.Original = Invoker(e.Method)));
            c.Origs = c.Hooks.Select((h, i) => MakeOrig(h.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType, c, i + 1)).ToArray();
            e.Chain = c;
        }

        // A delegate of type t whose call runs the chain from the given level.
        static Delegate MakeOrig(Type t, Chain c, int level)
        {
            var inv = t.GetMethod("Invoke");
            var ps = inv.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            Expression body = Expression.Call(Expression.Constant(c), typeof(Chain).GetMethod(nameof(Chain.Run)), Expression.Constant(level),
                Expression.NewArrayInit(typeof(object), ps.Select(p => Expression.Convert(p, typeof(object)))));
            if (inv.ReturnType != typeof(void)) body = Expression.Convert(body, inv.ReturnType);
            return Expression.Lambda(t, body, ps).Compile();
        }

        static DynamicMethod NewDynamic(MethodBase m, string suffix)
        {
            var ps = m.GetParameters().Select(p => p.ParameterType);
            if (!m.IsStatic) ps = ps.Prepend(m.DeclaringType.IsValueType ? m.DeclaringType.MakeByRefType() : m.DeclaringType);
            return new DynamicMethod(m.Name + suffix, (m as MethodInfo)?.ReturnType ?? typeof(void), ps.ToArray(), m.DeclaringType, true);
        }

        // Calls the original method non-virtually (a hook on a base method must not dispatch to an override).
        static DynamicMethod Invoker(MethodBase m)
        {
            var dm = NewDynamic(m, "_orig");
            var il = dm.GetILGenerator();
            for (short i = 0; i < m.GetParameters().Length + (m.IsStatic ? 0 : 1); i++) il.Emit(EmitOpCodes.Ldarg, i);
            if (m is ConstructorInfo ci) il.Emit(EmitOpCodes.Call, ci); else il.Emit(EmitOpCodes.Call, (MethodInfo)m);
            il.Emit(EmitOpCodes.Ret);
            return dm;
        }

        static void Rebuild(Entry e)
        {
            DynamicMethod rep = null;
            if (e.Manips.Count > 0)
            {
                var m = e.Method;
                var file = m.Module.FullyQualifiedName;
                if (!modules.TryGetValue(file, out var mod)) modules[file] = mod = ReadModule(file);
                var def = (MethodDefinition)mod.LookupToken(m.MetadataToken);
                if (def.HasBody) def.Body.SimplifyMacros();
                var ctx = new ILContext(def);
                var before = Snapshot(def);
                bool changed;
                try { foreach (var f in e.Manips) f(ctx); }
                finally
                {
                    changed = ctx.Version > 0 || !before.SequenceEqual(Snapshot(def));
                    if (changed) modules.Remove(file);
                }
                if (changed)
                {
                    def.Body.SimplifyMacros();
                    rep = Compile(m, def, ctx);
                }
            }
            e.Replacement = rep;
            Update(e);
        }

        static List<(CilOpCode, object)> Snapshot(MethodDefinition def) =>
            def.HasBody ? def.Body.Instructions.Select(i => (i.OpCode, i.Operand)).ToList() : new List<(CilOpCode, object)>();

        static ModuleDefinition ReadModule(string file)
        {
            var res = new DefaultAssemblyResolver();
            var dirs = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.Location != "")
                .Select(a => Path.GetDirectoryName(a.Location)).Prepend(Path.GetDirectoryName(typeof(object).Assembly.Location));
            foreach (var d in dirs.Distinct()) res.AddSearchDirectory(d);
            return ModuleDefinition.ReadModule(file, new ReaderParameters { AssemblyResolver = res });
        }

        static DynamicMethod Compile(MethodBase m, MethodDefinition def, ILContext ctx)
        {
            var body = def.Body;
            // Unlike MonoMod, which keeps a body's try, catch and finally blocks when it rebuilds
            // an IL-hooked method, this stub refuses any body with exception handlers, so AddIL
            // drops the manipulator and rethrows.
            if (body.HasExceptionHandlers) throw new NotSupportedException("Exception handlers are not supported: " + def.FullName);
            var dm = NewDynamic(m, "_il");
            var il = dm.GetILGenerator();
            var locals = body.Variables.Select(v => il.DeclareLocal(RuntimeResolver.Type(v.VariableType, m), v.IsPinned)).ToArray();
            var labels = body.Instructions.ToDictionary(i => i, i => il.DefineLabel());
            foreach (var ins in body.Instructions)
            {
                il.MarkLabel(labels[ins]);
                var op = opcodes[ins.OpCode.Value];
                switch (ins.Operand)
                {
                    case null: il.Emit(op); break;
                    case MethodReference _ when ctx.Delegates.TryGetValue(ins, out var id):
                        var d = GetDelegate(id);
                        var inv = d.GetType().GetMethod("Invoke");
                        var tmps = inv.GetParameters().Select(p => il.DeclareLocal(p.ParameterType)).ToArray();
                        for (int k = tmps.Length - 1; k >= 0; k--) il.Emit(EmitOpCodes.Stloc, tmps[k]);
                        il.Emit(EmitOpCodes.Ldc_I4, id);
                        il.Emit(EmitOpCodes.Call, typeof(Detours).GetMethod(nameof(GetDelegate), BindingFlags.NonPublic | BindingFlags.Static));
                        il.Emit(EmitOpCodes.Castclass, d.GetType());
                        foreach (var t in tmps) il.Emit(EmitOpCodes.Ldloc, t);
                        il.Emit(EmitOpCodes.Callvirt, inv);
                        break;
                    case MethodReference mr when mr.Name == "GetCurrentMethod" && mr.DeclaringType.FullName == "System.Reflection.MethodBase":
                        il.Emit(EmitOpCodes.Ldnull); break;
                    case MethodReference mr:
                        var mb = RuntimeResolver.Method(mr, m);
                        if (mb is ConstructorInfo ci) il.Emit(op, ci); else il.Emit(op, (MethodInfo)mb);
                        break;
                    case TypeReference t: il.Emit(op, RuntimeResolver.Type(t, m)); break;
                    case FieldReference f: il.Emit(op, RuntimeResolver.Field(f, m)); break;
                    case Instruction t: il.Emit(op, labels[t]); break;
                    case Instruction[] ts: il.Emit(op, ts.Select(t => labels[t]).ToArray()); break;
                    case VariableDefinition v: il.Emit(op, locals[v.Index]); break;
                    case ParameterDefinition p: il.Emit(op, (short)(p == body.ThisParameter ? 0 : p.Index + (m.IsStatic ? 0 : 1))); break;
                    case string s: il.Emit(op, s); break;
                    case int n: il.Emit(op, n); break;
                    case long n: il.Emit(op, n); break;
                    case float n: il.Emit(op, n); break;
                    case double n: il.Emit(op, n); break;
                    case sbyte n: il.Emit(op, n); break;
                    case byte n: il.Emit(op, n); break;
                    // Operands outside these cases, such as a calli call site, throw
                    // NotSupportedException in this stub, whereas MonoMod emits them.
                    default: throw new NotSupportedException("Operand not supported: " + ins);
                }
            }
            return dm;
        }
    }

    // Cecil references -> runtime members; gm supplies generic arguments for generic parameters.
    static class RuntimeResolver
    {
        static Module Module(MemberReference d)
        {
            var name = d.Module.Assembly.Name.Name;
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.Load(new AssemblyName(name));
            return asm.ManifestModule;
        }

        public static Type Type(TypeReference t, MethodBase gm)
        {
            switch (t)
            {
                case GenericParameter g: return (g.Type == GenericParameterType.Method ? gm.GetGenericArguments() : gm.DeclaringType.GetGenericArguments())[g.Position];
                case ArrayType a: return a.IsVector ? Type(a.ElementType, gm).MakeArrayType() : Type(a.ElementType, gm).MakeArrayType(a.Rank);
                case ByReferenceType b: return Type(b.ElementType, gm).MakeByRefType();
                case PointerType p: return Type(p.ElementType, gm).MakePointerType();
                case GenericInstanceType gi: return Type(gi.ElementType, gm).MakeGenericType(gi.GenericArguments.Select(x => Type(x, gm)).ToArray());
                case TypeSpecification s: return Type(s.ElementType, gm); // modifiers, pinned
                default: var d = t.Resolve(); return Module(d).ResolveType(d.MetadataToken.ToInt32());
            }
        }

        public static MethodBase Method(MethodReference r, MethodBase gm)
        {
            if (r is GenericInstanceMethod g)
                return ((MethodInfo)Method(g.ElementMethod, gm)).MakeGenericMethod(g.GenericArguments.Select(x => Type(x, gm)).ToArray());
            var decl = Type(r.DeclaringType, gm);
            if (r.DeclaringType is ArrayType)
                return r.Name == ".ctor" ? decl.GetConstructor(r.Parameters.Select(p => Type(p.ParameterType, gm)).ToArray()) : (MethodBase)decl.GetMethod(r.Name);
            var d = r.Resolve();
            var open = Module(d).ResolveMethod(d.MetadataToken.ToInt32());
            return decl.IsGenericType ? MethodBase.GetMethodFromHandle(open.MethodHandle, decl.TypeHandle) : open;
        }

        public static FieldInfo Field(FieldReference r, MethodBase gm)
        {
            var decl = Type(r.DeclaringType, gm);
            var d = r.Resolve();
            var open = Module(d).ResolveField(d.MetadataToken.ToInt32());
            return decl.IsGenericType ? FieldInfo.GetFieldFromHandle(open.FieldHandle, decl.TypeHandle) : open;
        }
    }

    public class Hook : IDisposable
    {
        readonly MethodBase from; Delegate to;
        public Hook(MethodBase from, Delegate to) { this.from = from; this.to = to; Detours.Add(from, to); }
        public void Dispose() { if (to != null) Detours.Remove(from, to); to = null; }
    }

    /// <summary>
    /// The rebuilt body runs only through the target's Detours.Enter chain, not for every caller as
    /// with a MonoMod ILHook.
    /// </summary>
    public class ILHook : IDisposable
    {
        readonly MethodBase from; ILContext.Manipulator manipulator;
        public ILHook(MethodBase from, ILContext.Manipulator manipulator) { this.from = from; this.manipulator = manipulator; Detours.AddIL(from, manipulator); }
        public void Dispose() { if (manipulator != null) Detours.RemoveIL(from, manipulator); manipulator = null; }
    }
}

namespace MonoMod.Cil
{
    public class ILContext
    {
        public delegate void Manipulator(ILContext il);
        internal ILContext(MethodDefinition method) { Method = method; }
        public MethodDefinition Method { get; }
        public CilBody Body => Method.Body;
        public Collection<Instruction> Instrs => Body.Instructions;
        public ModuleDefinition Module => Method.Module;
        internal readonly Dictionary<Instruction, int> Delegates = new Dictionary<Instruction, int>();
        internal int Version; // bumped by every Emit/Remove
    }

    public enum MoveType { Before, AfterLabel, After }

    public class ILCursor
    {
        readonly ILContext ctx;
        int index, matchedVersion;
        MoveType mode;
        Instruction matched;

        public ILCursor(ILContext context) { ctx = context; }
        public ILContext Context => ctx;
        public Instruction Next => index < ctx.Instrs.Count ? ctx.Instrs[index] : null;
        public int Index { get => index; set { index = value; mode = MoveType.Before; } }

        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            var ins = ctx.Instrs;
            var start = index + (matched != null && Next == matched && ctx.Version == matchedVersion ? 1 : 0);
            for (var i = start; i + predicates.Length <= ins.Count; i++)
            {
                var k = 0;
                while (k < predicates.Length && predicates[k](ins[i + k])) k++;
                if (k < predicates.Length) continue;
                index = moveType == MoveType.After ? i + k : i;
                mode = moveType;
                matched = moveType == MoveType.After ? null : ins[i];
                matchedVersion = ctx.Version;
                return true;
            }
            return false;
        }

        public ILCursor Remove()
        {
            var old = Next;
            ctx.Instrs.RemoveAt(index);
            Retarget(old, Next);
            ctx.Version++;
            return this;
        }

        public ILCursor Emit(CilOpCode opcode) => Insert(Instruction.Create(opcode));
        public ILCursor Emit(CilOpCode opcode, VariableDefinition variable) => Insert(Instruction.Create(opcode, variable));
        public ILCursor Emit(CilOpCode opcode, object operand)
        {
            var i = Instruction.Create(CilOpCodes.Nop);
            i.OpCode = opcode;
            i.Operand = operand is Type t ? ctx.Module.ImportReference(t) : operand is MethodBase m ? ctx.Module.ImportReference(m)
                : operand is FieldInfo f ? ctx.Module.ImportReference(f) : operand;
            return Insert(i);
        }

        public int EmitDelegate<T>(T callback) where T : Delegate
        {
            var id = Detours.RegisterDelegate(callback);
            var i = Instruction.Create(CilOpCodes.Call, ctx.Module.ImportReference(typeof(T).GetMethod("Invoke")));
            ctx.Delegates[i] = id;
            Insert(i);
            return id;
        }

        ILCursor Insert(Instruction i)
        {
            // AfterLabel: branches to Next now land on the first inserted instruction.
            if (mode == MoveType.AfterLabel && Next != null) { Retarget(Next, i); mode = MoveType.Before; }
            ctx.Instrs.Insert(index++, i);
            ctx.Version++;
            return this;
        }

        void Retarget(Instruction from, Instruction to)
        {
            foreach (var i in ctx.Instrs)
                if (i.Operand == from) i.Operand = to;
                else if (i.Operand is Instruction[] a)
                    for (var k = 0; k < a.Length; k++) if (a[k] == from) a[k] = to;
        }
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchCallOrCallvirt(this Instruction instr, MethodBase method)
        {
            if ((instr.OpCode.Code != Code.Call && instr.OpCode.Code != Code.Callvirt) || !(instr.Operand is MethodReference r)) return false;
            var t = method.DeclaringType.IsGenericType ? method.DeclaringType.GetGenericTypeDefinition() : method.DeclaringType;
            var ps = method.GetParameters();
            // Matching here compares the name, the declaring type and only the simple names of
            // parameter types, and it accepts any generic parameter, so it can match overloads
            // that MonoMod's comparison of full type names would tell apart.
            return r.Name == method.Name && r.DeclaringType.GetElementType().FullName.Replace('/', '+') == t.FullName && r.Parameters.Count == ps.Length
                && r.Parameters.Select((p, k) => p.ParameterType is GenericParameter || p.ParameterType.Name == ps[k].ParameterType.Name).All(x => x);
        }
    }
}
