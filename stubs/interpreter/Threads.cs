// Stand-in for the Telsalin APL interpreter's threads (IDYALOGSYNC): an APL thread that calls
// .NET gets a ThreadMap and a .NET thread (CreateNetThread); it posts each request through the
// map's `dotnet` semaphore (a GCHandle to a Semaphore) and waits until the bridge has served it.
// The thread's first WaitRequest tells that it has filled the map (state, thunks, thread).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Telsalin;

namespace TelsalinHost
{
    public unsafe partial class Interpreter
    {
        class AplThread
        {
            public Semaphore dotnet = new Semaphore(0, int.MaxValue), done = new Semaphore(0, int.MaxValue);
            public ManualResetEvent ready = new ManualResetEvent(false);
            public IntPtr request;
        }
        static readonly Dictionary<IntPtr, AplThread> aplThreads = new Dictionary<IntPtr, AplThread>();

        delegate void* WaitRequestFn(ThreadMap* map);
        delegate void RequestDoneFn(ThreadMap* map);

        static AplThread Of(ThreadMap* map) { lock (aplThreads) return aplThreads[(IntPtr)map]; }

        static void* WaitRequest(ThreadMap* map)
        {
            AplThread t = Of(map);
            t.ready.Set();
            t.dotnet.WaitOne();
            return (void*)Interlocked.Exchange(ref t.request, IntPtr.Zero);
        }

        static void RequestDone(ThreadMap* map) { Of(map).done.Release(); }

        // APL thread `key` gets its map and its .NET thread, once that thread has filled the map
        // and waits for requests.
        public ThreadMap* NewThread(int key)
        {
            AplThread t = new AplThread();
            ThreadMap* map = Workspace.New<ThreadMap>();
            lock (aplThreads) aplThreads[(IntPtr)map] = t;
            map->key = key;
            map->dotnet = (void*)GCHandle.ToIntPtr(GCHandle.Alloc(t.dotnet));
            Thunk<del_CreateNetThread>("CreateNetThread")(sdyalog, map);
            t.ready.WaitOne();
            return map;
        }

        // Posts the request to the map's .NET thread and waits until it is served.
        public static void Request(ThreadMap* map, tagNET_FROM_APL* request)
        {
            AplThread t = Of(map);
            t.request = (IntPtr)request;
            t.dotnet.Release();
            t.done.WaitOne();
        }
    }
}
