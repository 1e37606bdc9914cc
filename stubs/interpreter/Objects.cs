// Stand-in for the Telsalin APL interpreter's side of ⎕USING, ⎕NEW, method calls, properties
// and fields: the thunk calls an APL session makes, with LOCALPs and a tagNET_FROM_APL in
// workspace memory, and ⎕EXCEPTION, which the bridge sets through IDYALOG.SetException.
using System;
using Telsalin;

namespace TelsalinHost
{
    public unsafe partial class Interpreter
    {
        public const int NET_SEARCH_INSTANCE = 1, NET_SEARCH_PROPERTY = 8;

        // ⎕EXCEPTION: the handle of the .NET exception the last failing call on this thread reported.
        [ThreadStatic] public static void* Exception;
        delegate void SetExceptionFn(void* handle);
        static void SetException(void* handle) { Exception = handle; }
        static void* SetExceptionPointer() { return Pointer(new SetExceptionFn(SetException)); }

        public int Errno;       // the error code of the last call: 0, or 90 for a .NET exception

        // ⎕USING: the assemblies TypeHandle and New look in.
        public void Using(string names)
        {
            assemblies = Thunk<del_LoadAssemblies>("LoadAssemblies")(sdyalog, null, null, Workspace.Text(names));
        }

        // ⎕NEW name args: a handle, or null and the error in ⎕EXCEPTION.
        public void* New(string name, Pocket* args = null)
        {
            void* h = Thunk<del_Load>("Load")(sdyalog, assemblies, Workspace.Text(name), TypeHandle(name), Workspace.Local(args));
            Errno = h == null ? 90 : 0;
            return h;
        }

        // The members of that name of an object (or of a type, for shared members): 3 methods,
        // 2 properties, 1 fields, 0 none.
        public int Member(void* obj, void* type, string name, out void* list, int flags = NET_SEARCH_INSTANCE)
        {
            int syn;
            void* l = null;
            int kind = Thunk<del_IsMember>("IsMember")(sdyalog, obj, type, Workspace.Text(name), &syn, &l, flags);
            list = l;
            return kind;
        }

        // obj.name args, through FindMethodMatch (or FindPropMatch for an indexed property's
        // accessors, given index or index value); the result as a pocket.
        public Pocket* Call(void* obj, void* type, string name, Pocket* args = null, bool property = false)
        {
            tagNET_FROM_APL* f = Workspace.New<tagNET_FROM_APL>();
            Member(obj, type, name, out f->methods);
            f->scanner = obj;
            f->args = Workspace.Local(args);
            Thunk<del_FindMethodMatch>(property ? "FindPropMatch" : "FindMethodMatch")(sdyalog, f);
            Errno = f->el_code;
            if (Errno != 0) { Exception = f->result; return null; }
            return f->result == null ? null : Thunk<del_delObjectToPock>("delObjectToPock")(sdyalog, f->result, 1);
        }

        // obj.name: a property or field.
        public Pocket* Get(void* obj, void* type, string name)
        {
            void* list;
            LOCALP* lp = Workspace.Local();
            bool field = Member(obj, type, name, out list, NET_SEARCH_INSTANCE | NET_SEARCH_PROPERTY) == 1;
            Errno = field ? Thunk<del_GetField>("GetField")(sdyalog, obj, list, lp) : Thunk<del_GetProperty>("GetProperty")(sdyalog, obj, list, lp);
            return lp->pock;
        }

        // obj.name←value.
        public void Set(void* obj, void* type, string name, Pocket* value)
        {
            void* list;
            LOCALP* lp = Workspace.Local(value);
            bool field = Member(obj, type, name, out list, NET_SEARCH_INSTANCE | NET_SEARCH_PROPERTY) == 1;
            Errno = field ? Thunk<del_SetField>("SetField")(sdyalog, obj, list, lp) : Thunk<del_SetProperty>("SetProperty")(sdyalog, obj, list, lp, 0);
        }
    }
}
