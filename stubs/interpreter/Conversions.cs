// Stand-in for the Telsalin APL interpreter (a host program, not rebuilt here): how it has the
// bridge convert an array to a .NET type (delPockToType, with a Type handle from IsType) and
// a .NET object back to an array (delObjectToPock).
using Telsalin;

namespace TelsalinHost
{
    public unsafe partial class Interpreter
    {
        void* assemblies;

        // A handle to the type of that name (mscorlib's or the bridge's), as IsType gives it.
        public void* TypeHandle(string name)
        {
            if (assemblies == null)
                assemblies = Thunk<del_LoadAssemblies>("LoadAssemblies")(sdyalog, null, null, Workspace.Text("mscorlib.dll"));
            void* h = null;
            Thunk<del_IsType>("IsType")(sdyalog, assemblies, Workspace.Text(name), &h);
            return h;
        }

        // The array p converted to the named .NET type: a handle to the object.
        public void* ToType(Pocket* p, string type)
        {
            return Thunk<del_delPockToType>("delPockToType")(sdyalog, p, TypeHandle(type));
        }

        // The object of the handle h as a new array; the handle is freed.
        public Pocket* ToPock(void* h)
        {
            return Thunk<del_delObjectToPock>("delObjectToPock")(sdyalog, h, 1);
        }
    }
}
