using System; using System.Reflection; using Mono.Cecil; using Mono.Cecil.Cil;
namespace MonoMod.RuntimeDetour {
public static class Detours { public static object Result; public static bool Enter(MethodBase m, object self, params object[] a) => false; public static void Add(MethodBase m, Delegate d){} public static void Remove(MethodBase m, Delegate d){} public static void Reset(){} }
public class Hook : IDisposable { public Hook(MethodBase f, Delegate t){} public void Dispose(){} }
public class ILHook : IDisposable { public ILHook(MethodBase f, MonoMod.Cil.ILContext.Manipulator m){} public void Dispose(){} } }
namespace MonoMod.Cil {
public class ILContext { public delegate void Manipulator(ILContext il); public Mono.Cecil.Cil.MethodBody Body => null; }
public enum MoveType { Before, AfterLabel, After }
public class ILCursor { public ILCursor(ILContext c){} public Instruction Next => null; public int Index {get;set;} public bool TryGotoNext(MoveType t, params Func<Instruction,bool>[] p) => false; public ILCursor Remove() => this; public ILCursor Emit(OpCode o) => this; public ILCursor Emit(OpCode o, VariableDefinition v) => this; public ILCursor Emit(OpCode o, object v) => this; public int EmitDelegate<T>(T d) where T : Delegate => 0; }
public static class ILPatternMatchingExt { public static bool MatchCallOrCallvirt(this Instruction i, MethodBase m) => false; } }
