// Stand-in for the Win32 (kernel32/user32) calls the bridge makes, compiled into bridge132.
// Files, libraries, thread ids, critical sections, semaphores, thread messages and thread-local slots are
// done with the .NET and POSIX facilities of this machine; a handle is a GCHandle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

unsafe partial class Module1
{
    internal static uint decfTLSvar;
    internal static int decf_tls_on;

    static List<LocalDataStoreSlot> tlsSlots = new List<LocalDataStoreSlot>();
    static Dictionary<uint, Queue<uint>> threadMessages = new Dictionary<uint, Queue<uint>>();
    static IntPtr processHeap = Marshal.AllocHGlobal(1);

    [DllImport("libdl.so.2")]
    static extern IntPtr dlopen(string file, int mode);

    // Memory the bridge frees comes from malloc (Marshal.AllocHGlobal).
    internal static void* GetProcessHeap() { return (void*)processHeap; }

    internal static int HeapFree(void* heap, uint flags, void* mem)
    {
        Marshal.FreeHGlobal((IntPtr)mem);
        return 1;
    }

    internal static HINSTANCE__* LoadLibraryW(char* file)
    {
        return (HINSTANCE__*)dlopen(new string(file), 2);
    }

    internal static int CopyFileW(char* src, char* dst, int failIfExists)
    {
        try { File.Copy(new string(src), new string(dst), failIfExists == 0); return 1; }
        catch (Exception) { return 0; }
    }

    internal static int DeleteFileW(char* file)
    {
        string f = new string(file);
        if (!File.Exists(f)) return 0;
        try { File.Delete(f); return 1; }
        catch (Exception) { return 0; }
    }

    // GENERIC_WRITE asks for writing; the share bits, the creation disposition and
    // FILE_FLAG_DELETE_ON_CLOSE have the values of FileShare, FileMode and FileOptions.
    internal static void* CreateFileW(char* file, uint access, uint share, void* security, uint disposition, uint flags, void* template)
    {
        try
        {
            FileAccess fa = (access & 0x40000000) != 0 ? FileAccess.ReadWrite : FileAccess.Read;
            FileStream fs = new FileStream(new string(file), (FileMode)disposition, fa, (FileShare)(share & 7), 4096, (FileOptions)(flags & 0x04000000));
            return (void*)GCHandle.ToIntPtr(GCHandle.Alloc(fs));
        }
        catch (Exception) { return (void*)-1; }
    }

    internal static int CloseHandle(void* h)
    {
        try
        {
            GCHandle g = GCHandle.FromIntPtr((IntPtr)h);
            IDisposable d = g.Target as IDisposable;
            if (d != null) d.Dispose();
            g.Free();
            return 1;
        }
        catch (Exception) { return 0; }
    }

    internal static uint GetCurrentThreadId() { return (uint)Thread.CurrentThread.ManagedThreadId; }

    // A critical section lies in the interpreter's memory, which every AppDomain shares: its
    // owner's thread id, taken with a compare-and-swap, and how often the owner entered it.
    internal static void EnterCriticalSection(_RTL_CRITICAL_SECTION* cs)
    {
        int me = (int)GetCurrentThreadId();
        if (cs->OwningThread != me)
            while (Interlocked.CompareExchange(ref cs->OwningThread, me, 0) != 0) Thread.Yield();
        cs->RecursionCount++;
    }

    internal static void LeaveCriticalSection(_RTL_CRITICAL_SECTION* cs)
    {
        if (--cs->RecursionCount == 0) Interlocked.Exchange(ref cs->OwningThread, 0);
    }

    // The semaphore handle is a GCHandle to a System.Threading.Semaphore.
    internal static int ReleaseSemaphore(void* h, int count, int previous)
    {
        try { ((Semaphore)GCHandle.FromIntPtr((IntPtr)h).Target).Release(count); return 1; }
        catch (Exception) { return 0; }
    }

    internal static int PostThreadMessageW(uint thread, uint msg, uint wParam, int lParam)
    {
        lock (threadMessages)
        {
            Queue<uint> q;
            if (!threadMessages.TryGetValue(thread, out q)) threadMessages[thread] = q = new Queue<uint>();
            q.Enqueue(msg);
        }
        return 1;
    }

    internal static uint FormatMessageW(uint flags, void* source, uint id, uint language, char* buffer, uint size, byte** arguments)
    {
        string s = new System.ComponentModel.Win32Exception((int)id).Message;
        uint n = (uint)Math.Min(s.Length, (int)size - 1);
        for (int i = 0; i < n; i++) buffer[i] = s[i];
        buffer[n] = '\0';
        return n;
    }

    internal static uint TlsAlloc()
    {
        lock (tlsSlots) { tlsSlots.Add(Thread.AllocateDataSlot()); return (uint)tlsSlots.Count - 1; }
    }

    internal static int TlsSetValue(uint index, void* value)
    {
        if (index >= tlsSlots.Count) return 0;
        Thread.SetData(tlsSlots[(int)index], (IntPtr)value);
        return 1;
    }
}
