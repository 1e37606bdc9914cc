// Stand-in for the Telsalin APL interpreter's workspace memory (the interpreter is a host
// program and is not rebuilt here). Everything the interpreter hands the bridge lies below
// 2 GB, because the bridge keeps addresses in 32-bit ints: the workspace is one region mapped
// at a low address, from which pockets, LOCALPs, structures and tables are allocated.
using System;
using System.Runtime.InteropServices;
using Telsalin;

namespace TelsalinHost
{
    public static unsafe class Workspace
    {
        const long Size = 512L << 20;
        static readonly byte* start;
        static long used;

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

        static Workspace()
        {
            // PROT_READ|PROT_WRITE, MAP_PRIVATE|MAP_ANONYMOUS|MAP_NORESERVE|MAP_FIXED_NOREPLACE
            IntPtr p = mmap((IntPtr)0x10000000, (UIntPtr)(ulong)Size, 3, 0x02 | 0x20 | 0x4000 | 0x100000, -1, IntPtr.Zero);
            if (p == (IntPtr)(-1) || (ulong)p + (ulong)Size > 0x80000000UL)
                throw new OutOfMemoryException("no workspace below 2 GB (mmap gave " + p.ToString("x") + ")");
            start = (byte*)p;
        }

        // Zeroed memory, 8-byte aligned; the workspace is not compacted, so nothing is reused.
        public static void* Alloc(int bytes)
        {
            lock (typeof(Workspace))
            {
                if (used + bytes > Size) throw new OutOfMemoryException("workspace full");
                byte* p = start + used;
                used += (bytes + 7) & ~7;
                return p;
            }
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
