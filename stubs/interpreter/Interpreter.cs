// Stand-in for the Telsalin APL interpreter (a host program, not rebuilt here): the interfaces
// the bridge calls back (sTelsalinInterfaces, each member a function pointer to a method here),
// and the interpreter's side of the bridge: it starts the bridge through InitBridge and calls
// the thunks of the table the bridge builds, by their Fns names, as an APL session does.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Telsalin;

namespace TelsalinHost
{
    public unsafe partial class Interpreter
    {
        public sTelsalinInterfaces* sdyalog;
        public int thunks;
        void* domain;

        // The lines the bridge printed to the session (errors and warnings).
        // A copy, as they stand now: lines come from any thread.
        public static List<string> Output { get { lock (output) return new List<string>(output); } }
        static readonly List<string> output = new List<string>();
        public static void Print(string line) { lock (output) output.Add(line); }

        delegate void OutputStringFn(int level, int warning, char* text);
        delegate void* AllocFn(int bytes);
        delegate void FreeFn(void* p);

        static readonly List<Delegate> keep = new List<Delegate>();
        static readonly string[] slots = Array.ConvertAll(typeof(ToTelsalinDelegates.delegates_DotNetFns).GetFields(), f => f.Name);

        static void* Pointer(Delegate d)
        {
            keep.Add(d);
            return (void*)Marshal.GetFunctionPointerForDelegate(d);
        }

        static void OutputString(int level, int warning, char* text)
        {
            Print(new string(' ', 2 * level) + (warning != 0 ? "WARNING: " : "") + new string(text));
        }

        // The interfaces the bridge is handed, in workspace memory.
        public static sTelsalinInterfaces* Interfaces()
        {
            sTelsalinInterfaces* s = Workspace.New<sTelsalinInterfaces>();
            s->telsalin = Workspace.New<IDYALOG>();
            s->telsalin->OutputString = Pointer(new OutputStringFn(OutputString));
            s->telsalin->SetException = SetExceptionPointer();
            s->memory = Workspace.New<IDYALOGMEMORYMANAGER>();
            s->memory->Alloc = Pointer(new AllocFn(Workspace.Alloc));
            s->memory->Free = Pointer(new FreeFn(Workspace.Free));
            s->objects = Workspace.New<IDYALOGOBJECTS>();
            s->trans = Workspace.New<IDYALOGTRANSLATE>();
            s->sync = Workspace.New<IDYALOGSYNC>();
            s->sync->WaitRequest = Pointer(new WaitRequestFn(WaitRequest));
            s->sync->RequestDone = Pointer(new RequestDoneFn(RequestDone));
            s->meta = Workspace.New<IDYALOGMETADATA>();
            s->meta->AddType = Pointer(new AddTypeFn(AddType));
            s->meta->AddMember = Pointer(new AddMemberFn(AddMember));
            s->semap = Workspace.New<_RTL_CRITICAL_SECTION>();
            return s;
        }

        // Starts the bridge, in an AppDomain of that name when one is given.
        public static Interpreter Start(string domainName = null)
        {
            Interpreter i = new Interpreter();
            i.sdyalog = Interfaces();
            i.Bind(true);
            void* d = null;
            i.thunks = Module1.InitBridge((int)i.sdyalog, Workspace.Text(domainName), &d);
            i.domain = d;
            return i;
        }

        // The thunk of that Fns name, from the table, as a delegate of its del_ type that calls
        // the function pointer (Mono cannot turn a pointer from another AppDomain into a delegate).
        public T Thunk<T>(string name) where T : class
        {
            int slot = Array.IndexOf(slots, name);
            if (slot < 0) throw new ArgumentException("no thunk " + name);
            MethodInfo invoke = typeof(T).GetMethod("Invoke");
            Type[] ps = Array.ConvertAll(invoke.GetParameters(), p => p.ParameterType);
            Type rt = invoke.ReturnType == typeof(bool) ? typeof(byte) : invoke.ReturnType;
            DynamicMethod dm = new DynamicMethod(name, invoke.ReturnType, ps, typeof(Interpreter).Module, true);
            ILGenerator il = dm.GetILGenerator();
            for (int i = 0; i < ps.Length; i++) il.Emit(OpCodes.Ldarg, i);
            il.Emit(OpCodes.Ldc_I8, (long)((IntPtr*)thunks)[slot]);
            il.Emit(OpCodes.Conv_I);
            il.EmitCalli(OpCodes.Calli, CallingConvention.Cdecl, rt, ps);
            if (rt != invoke.ReturnType) { il.Emit(OpCodes.Ldc_I4_0); il.Emit(OpCodes.Cgt_Un); }
            il.Emit(OpCodes.Ret);
            return (T)(object)dm.CreateDelegate(typeof(T));
        }

        // BridgeStop, then the bridge's AppDomain is unloaded.
        public void Stop()
        {
            Thunk<del_BridgeStop>("BridgeStop")(sdyalog);
            if (domain != null)
            {
                void* d = domain;
                Module1.BinAppDomain(null, &d);
                domain = d;
            }
        }

        public bool InOwnDomain { get { return domain != null; } }
    }
}
