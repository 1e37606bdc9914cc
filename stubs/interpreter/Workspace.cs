// Stand-in for the Telsalin APL interpreter's workspace memory (the interpreter is a host
// program and is not rebuilt here). Everything the interpreter hands the bridge lies below
// 2 GB, because the bridge keeps addresses in 32-bit ints: the workspace is one region mapped
// at a low address, from which pockets, LOCALPs, structures and tables are allocated.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Telsalin;

namespace TelsalinHost
{
    public static unsafe class Workspace
    {
        const long Size = 512L << 20;
        static readonly byte* start;    // its first 8 bytes count the bytes used
        static readonly string Me = System.Diagnostics.Process.GetCurrentProcess().Id + ":";  // what this process's records begin with

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

        // One workspace for the process: an AppDomain after the first finds it in the environment.
        static Workspace()
        {
            string mapped = Recorded("TELSALIN_WORKSPACE");
            // PROT_READ|PROT_WRITE, MAP_PRIVATE|MAP_ANONYMOUS|MAP_NORESERVE|MAP_FIXED_NOREPLACE
            IntPtr p = mapped != null ? (IntPtr)long.Parse(mapped) : mmap((IntPtr)0x10000000, (UIntPtr)(ulong)Size, 3, 0x02 | 0x20 | 0x4000 | 0x100000, -1, IntPtr.Zero);
            if (p == (IntPtr)(-1) || (ulong)p + (ulong)Size > 0x80000000UL)
                throw new OutOfMemoryException("no workspace below 2 GB (mmap gave " + p.ToString("x") + ")");
            start = (byte*)p;
            Record("TELSALIN_WORKSPACE", ((long)p).ToString());
        }

        // A value the environment holds for this process (null: none); a child process inherits
        // the environment but not the parent's memory, so what it finds there is not its own.
        public static string Recorded(string name)
        {
            string v = Environment.GetEnvironmentVariable(name);
            return v != null && v.StartsWith(Me) ? v.Substring(Me.Length) : null;
        }

        public static void Record(string name, string value)
        {
            Environment.SetEnvironmentVariable(name, value == null ? null : Me + value);
        }

        // Zeroed memory, 8-byte aligned; the workspace is not compacted, so nothing is reused.
        public static void* Alloc(int bytes)
        {
            int size = (bytes + 7) & ~7;
            long end = 8 + Interlocked.Add(ref *(long*)start, size);
            if (end > Size) throw new OutOfMemoryException("workspace full");
            return start + end - size;
        }

        public static void Free(void* p) { }

        public static T* New<T>() where T : unmanaged { return (T*)Alloc(sizeof(T)); }

        // A zero-terminated UTF-16 copy of s.
        public static char* Text(string s)
        {
            if (s == null) return null;
            char* cp = (char*)Alloc(2 * s.Length + 2);
            for (int i = 0; i < s.Length; i++) cp[i] = s[i];
            return cp;
        }

        public static LOCALP* Local(Pocket* p = null)
        {
            LOCALP* lp = New<LOCALP>();
            lp->pock = p;
            return lp;
        }
    }
}
