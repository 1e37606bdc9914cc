using System;
using System.Threading;
using TelsalinHost;
using Xunit;

// Job 13: an APL thread's requests run on its own .NET thread until AbortNetThread ends it.
public unsafe class ThreadTests
{
    [Fact]
    public void RequestRunsOnTheAplThreadsNetThreadUntilAborted()
    {
        Interpreter apl = Interpreter.Start();
        void* ac = apl.Thunk<del_LoadAssemblies>("LoadAssemblies")(apl.sdyalog, null, null, Workspace.Text("mscorlib.dll"));
        void* type = null, methods = null;
        int syn;
        Assert.Equal(1, apl.Thunk<del_IsType>("IsType")(apl.sdyalog, ac, Workspace.Text("System.Threading.Thread"), &type));
        apl.Thunk<del_IsMember>("IsMember")(apl.sdyalog, null, type, Workspace.Text("get_CurrentThread"), &syn, &methods, 0);

        ThreadMap* map = apl.NewThread(7);
        tagNET_FROM_APL* request = Workspace.New<tagNET_FROM_APL>();
        request->methods = methods;
        request->idx = map;
        Interpreter.Request(map, request);
        Thread t = (Thread)Module1.GetSavedObject(map->result);
        Assert.Equal("TelsalinSyncThread#7", t.Name);
        Assert.Equal(map->thread, t.ManagedThreadId);
        Assert.Equal(0, map->errno);

        // a call that fails sends its exception back; the thread serves on
        apl.Thunk<del_IsMember>("IsMember")(apl.sdyalog, null, type, Workspace.Text("Sleep"), &syn, &methods, 0);
        request->methods = methods;
        Interpreter.Request(map, request);
        Assert.Equal(90, map->errno);
        Assert.IsType<System.Reflection.TargetParameterCountException>(Module1.GetSavedObject(map->excep));

        Assert.Equal(1, apl.Thunk<del_AbortNetThread>("AbortNetThread")(map, 1));
        Assert.False(t.IsAlive);
        Assert.True(map->sync == null);
    }
}
