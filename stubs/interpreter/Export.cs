// Stand-in for the Telsalin APL interpreter's export of classes as a .NET assembly (job 16):
// its function, field, event and class objects laid out as the bridge reads them
// (TelsalinNamespace: FunctionName, TokenSymbolIndex, SymToString, DefineTriggeredGetter), and the calls
// it makes: NewWorkspace, NewNamespace, EmitFunction, EmitField, EmitEvent, FinalizeNamespace,
// FinalizeWorkspace, EmitDestroy; and the instances that the exported classes make (InstanceCreate).
using System;
using System.Collections;
using Telsalin;

namespace TelsalinHost
{
    public unsafe partial class Interpreter
    {
        delegate int NewFn(int thunks, int cls, void* obj, Pocket* arg, char* msg, int mlen);
        int instances;

        // A new instance of class cls for the .NET object obj, whose handle its state keeps as
        // ⎕THIS; its index is negative (the class's own is its index). No stand-in class has a constructor.
        int New(int thunks, int cls, void* obj, Pocket* arg, char* msg, int mlen)
        {
            if (cls < 1 || cls > classes.Count) return Error(msg, mlen, 0, "No class " + cls);
            int idx = -++instances;
            states[(long)cls << 32 | (uint)idx] = new Hashtable { { "⎕THIS", (IntPtr)obj } };
            return idx;
        }

        // A symbol: its name, UTF-16 and zero-terminated, at +24.
        public static Pocket* Symbol(string name)
        {
            Pocket* p = (Pocket*)Workspace.Alloc(26 + 2 * name.Length);
            for (int i = 0; i < name.Length; i++) ((char*)((byte*)p + 24))[i] = name[i];
            return p;
        }

        // A function: kind 3; at +8 its symbols (symbol k at +8+4k), at +12 its tokens (token k,
        // the label 112+k naming symbol k: the function, then its arguments), at +16 its
        // signatures (each a vector of type names: the result's, "" for none, then the
        // arguments'), at +20 its flags (1: shared).
        public static LOCALP* Function(string name, string[] args, int flags, params string[][] signatures)
        {
            int n = args.Length + 1;
            int* syms = (int*)Workspace.Alloc(8 + 4 * n);
            byte* code = (byte*)Workspace.Alloc(8 + 4 * n);
            for (int k = 0; k < n; k++)
            {
                syms[2 + k] = (int)Symbol(k == 0 ? name : args[k - 1]);
                code[8 + 4 * k] = (byte)((112 + k) >> 8 << 4);
                code[9 + 4 * k] = (byte)(112 + k);
            }
            IntPtr[] sigs = Array.ConvertAll(signatures, s => (IntPtr)Pockets.Nested(Array.ConvertAll(s, t => (IntPtr)Pockets.Chars(t))));
            int* f = (int*)Workspace.Alloc(24);
            f[1] = 3;
            f[2] = (int)syms;
            f[3] = (int)code;
            f[4] = (int)Pockets.Nested(sigs);
            f[5] = flags;
            return Workspace.Local((Pocket*)f);
        }

        // A field or an event: its symbol, its type's name, then (a field) its initial value or 0.
        public static LOCALP* Member(string name, string type, Pocket* value = null)
        {
            LOCALP* m = (LOCALP*)Workspace.Alloc(12);
            m[0].pock = Symbol(name);
            m[1].pock = Pockets.Chars(type);
            m[2].pock = value;
            return m;
        }

        // The export of one class (flags 1<<16: an interface) with its functions, fields (and
        // their flags: 1 shared, 2 triggered) and events into the DLL dll, the workspace file
        // wsid in it; verInfo rows are attribute name and value. The handle FinalizeWorkspace gives.
        public void* Export(string dll, string wsid, string[,] verInfo, int flags, string cls, int id, string @base, string ints,
            LOCALP*[] fns, LOCALP*[] fields, uint[] fieldFlags, LOCALP*[] events)
        {
            tagDYALOGWORKSPACEINFO* info = Workspace.New<tagDYALOGWORKSPACEINFO>();
            IntPtr[] rows = new IntPtr[verInfo.Length];
            for (int i = 0; i < rows.Length; i++) rows[i] = (IntPtr)Pockets.Chars(verInfo[i / 2, i % 2]);
            info->verInfo = Pockets.Make(Pockets.APLPNTR, new[] { verInfo.GetLength(0), 2 }, rows);
            info->keyFile = Workspace.Alloc(4682);
            info->name = Workspace.Text(dll);
            info->flags = flags;
            void* ws = Thunk<del_NewWorkspace>("NewWorkspace")(sdyalog, info, 0);
            LOCALP* c = Workspace.Local((Pocket*)Workspace.Alloc(8));
            c->pock->flags = flags & 1 << 16;
            void* ns = Thunk<del_NewNamespace>("NewNamespace")(sdyalog, ws, null, c, id, Workspace.Text(cls),
                Workspace.Text(@base), Workspace.Text(ints), Workspace.Text(""), null, 1);
            foreach (LOCALP* f in fns) Thunk<del_EmitFunction>("EmitFunction")(sdyalog, ws, ns, f);
            for (int i = 0; i < fields.Length; i++) Thunk<del_EmitField>("EmitField")(sdyalog, ws, ns, fields[i], fieldFlags[i]);
            foreach (LOCALP* e in events) Thunk<del_EmitEvent>("EmitEvent")(sdyalog, ws, ns, e);
            Thunk<del_FinalizeNamespace>("FinalizeNamespace")(sdyalog, ns);
            void* asm = Thunk<del_FinalizeWorkspace>("FinalizeWorkspace")(sdyalog, ws, Workspace.Text(System.IO.Path.GetFileName(dll)), null, Workspace.Text(wsid));
            Thunk<del_EmitDestroy>("EmitDestroy")(sdyalog, ns);
            Thunk<del_EmitDestroy>("EmitDestroy")(sdyalog, ws);
            return asm;
        }
    }
}
