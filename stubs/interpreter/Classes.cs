// Stand-in for the Telsalin APL interpreter's side of .NET calling APL: the entry by which the
// bridge reaches it (Embed, named by the appSettings entry TelsalinInterpreter), the objects
// interface (load a workspace's class, run a function or accessor of a class or instance, an
// AppDomain going), and its APL workspaces: every static method marked [Apl(workspace, class)]
// in this assembly is a function of that class, computing its result as the APL would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Telsalin;

namespace TelsalinHost
{
    // An APL function: it runs in the interpreter apl (whose thunks reach the caller's .NET side:
    // a copy of the interpreter, so that calls from elsewhere keep theirs),
    // with the state (fields and properties) of the instance or class it runs in, on arg (null:
    // none), and returns its result (null: none); an APL error is a TelsalinException.
    public unsafe delegate Pocket* AplFunction(Interpreter apl, Hashtable state, Pocket* arg);

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class AplAttribute : Attribute
    {
        public readonly string Workspace, Class, Name;
        public AplAttribute(string workspace, string cls, string name = null) { Workspace = workspace; Class = cls; Name = name; }
    }

    public unsafe partial class Interpreter
    {
        // The process's running interpreter, for every AppDomain: its interfaces' address.
        const string RunningVar = "TELSALIN_INTERPRETER";

        delegate int LoadFn(char* ws, byte* bytes, int length, char* cls, char* msg, int mlen);
        delegate int CallFn(int thunks, int idx, int cls, char* name, char* prop, Pocket* arg, LOCALP* result, char* msg, int mlen);
        delegate void UnloadDomainFn(int thunks, char* domain, char* assembly);

        // "workspace class" → function name → function
        static readonly Dictionary<string, Dictionary<string, AplFunction>> Workspaces = Scan();
        readonly List<Dictionary<string, AplFunction>> classes = new List<Dictionary<string, AplFunction>>();
        readonly Dictionary<long, Hashtable> states = new Dictionary<long, Hashtable>();

        static Dictionary<string, Dictionary<string, AplFunction>> Scan()
        {
            var r = new Dictionary<string, Dictionary<string, AplFunction>>();
            foreach (Type t in typeof(Interpreter).Assembly.GetTypes())
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    foreach (AplAttribute a in m.GetCustomAttributes(typeof(AplAttribute), false))
                    {
                        Dictionary<string, AplFunction> c;
                        if (!r.TryGetValue(a.Workspace + " " + a.Class, out c)) r[a.Workspace + " " + a.Class] = c = new Dictionary<string, AplFunction>();
                        c[a.Name ?? m.Name] = (AplFunction)Delegate.CreateDelegate(typeof(AplFunction), m);
                    }
            return r;
        }

        // What the bridge calls when .NET code needs the interpreter: the running one, else (or
        // for an isolated caller) a new one, which runs from then on unless it is isolated.
        public static int Embed(int isolation)
        {
            string running = Workspace.Recorded(RunningVar);
            if (isolation == 0 && running != null) return int.Parse(running);
            Interpreter i = new Interpreter();
            i.sdyalog = Interfaces();
            i.Bind(isolation == 0);
            return (int)i.sdyalog;
        }

        void Bind(bool run)
        {
            sdyalog->objects->Load = Pointer(new LoadFn(Load));
            sdyalog->objects->Call = Pointer(new CallFn(Call));
            sdyalog->objects->UnloadDomain = Pointer(new UnloadDomainFn(UnloadDomain));
            sdyalog->objects->New = Pointer(new NewFn(New));
            if (!run) return;
            string me = ((int)sdyalog).ToString();
            Workspace.Record(RunningVar, me);
            AppDomain.CurrentDomain.DomainUnload += delegate { if (Workspace.Recorded(RunningVar) == me) Workspace.Record(RunningVar, null); };
        }

        static int Error(char* msg, int mlen, int number, string text)
        {
            int n = Math.Min(text.Length, mlen - 1);
            for (int k = 0; k < n; k++) msg[k] = text[k];
            msg[n] = '\0';
            return number;
        }

        // The index of class cls of workspace ws, loaded in this interpreter (0: none).
        public int Class(string ws, string cls)
        {
            char* msg = stackalloc char[256];
            return Load(Workspace.Text(ws), null, 0, Workspace.Text(cls), msg, 256);
        }

        // A stand-in workspace's file holds its name, in UTF-8.
        int Load(char* ws, byte* bytes, int length, char* cls, char* msg, int mlen)
        {
            string w = bytes != null ? Encoding.UTF8.GetString(bytes, length) : new string(ws), c = new string(cls);
            Dictionary<string, AplFunction> fns;
            if (!Workspaces.TryGetValue(w + " " + c, out fns)) return Error(msg, mlen, 0, "Could not load class " + c + " from workspace " + w);
            if (!classes.Contains(fns)) classes.Add(fns);
            return classes.IndexOf(fns) + 1;
        }

        int Call(int thunks, int idx, int cls, char* name, char* prop, Pocket* arg, LOCALP* result, char* msg, int mlen)
        {
            string fn = name == null ? null : new string(name), p = prop == null ? null : new string(prop);
            AplFunction f = null;
            if (cls < 1 || cls > classes.Count || (fn == null || !classes[cls - 1].TryGetValue(fn, out f)) && p == null)
                return Error(msg, mlen, 6, "VALUE ERROR: " + (fn ?? p));
            Hashtable state;
            long key = (long)cls << 32 | (uint)idx;
            if (!states.TryGetValue(key, out state)) states[key] = state = new Hashtable();
            Interpreter self = this;
            if (thunks != 0) { self = (Interpreter)MemberwiseClone(); self.thunks = thunks; }
            try
            {
                if (f != null) result->pock = f(self, state, arg);
                else if (arg != null) { state[p] = (IntPtr)arg; result->pock = null; }
                else if (state.Contains(p)) result->pock = (Pocket*)(IntPtr)state[p];
                else throw new TelsalinException(6, "VALUE ERROR: " + p, "", p);
                return 0;
            }
            catch (Exception e)
            {
                TelsalinException t = e as TelsalinException;
                return Error(msg, mlen, t == null ? 11 : t.error, e.Message);
            }
        }

        void UnloadDomain(int thunks, char* domain, char* assembly)
        {
            Print("AppDomain " + new string(domain) + " unloads " + new string(assembly));
        }
    }
}
