// Stand-in for the Telsalin APL interpreter's GUI: before its first .NET control it readies
// Windows Forms in the bridge's AppDomain (WinForms_InitInDomain on a ToTelsalinDelegates there),
// then makes each control (⎕WC 'NetControl') through NetControlLoad.
using System;
using Telsalin;

namespace TelsalinHost
{
    public unsafe partial class Interpreter
    {
        public void WinFormsInit()
        {
            Type t = typeof(ToTelsalinDelegates);
            (domain == null ? new ToTelsalinDelegates() :
                (ToTelsalinDelegates)((AppDomain)Module1.GetSavedObject(domain)).CreateInstanceAndUnwrap(t.Assembly.FullName, t.FullName)).WinForms_InitInDomain();
        }

        // The control of that name (from the ⎕USING assemblies) inside its container: the
        // container's handle, the control's in inner.
        public void* NetControl(string name, out void* inner)
        {
            void* i;
            void* h = Thunk<del_NetControlLoad>("NetControlLoad")(sdyalog, assemblies, Workspace.Text(name), Workspace.Local(), &i);
            inner = i;
            return h;
        }
    }
}
