// Stand-in for the Telsalin APL interpreter's arrays (pockets), laid out as the bridge reads
// them: +4 the type word (kind 15 in bits 0-3, rank in bits 4-7, element type in bits 8-11),
// +8 the shape, one int per axis, then the data, packed and row major. +0 holds the length.
using System;
using Telsalin;

namespace TelsalinHost
{
    public static unsafe class Pockets
    {
        public const int APLNCHAR = 0, APLBOOL = 1, APLSINT = 2, APLINTG = 3, APLLONG = 4, APLDOUB = 5,
            APLPNTR = 6, APLWCHAR8 = 7, APLWCHAR16 = 8, APLWCHAR32 = 9, APLDECF = 12;

        // Bits per element of each element type (0: not an element type).
        static readonly int[] bits = { 8, 1, 8, 16, 32, 64, 32, 8, 16, 32, 0, 0, 128 };

        public static int Rank(Pocket* p) { return (p->t >> 4) & 15; }
        public static int ElementType(Pocket* p) { return (p->t >> 8) & 15; }
        public static byte* Data(Pocket* p) { return (byte*)p + 8 + 4 * Rank(p); }

        public static int Count(Pocket* p)
        {
            int n = 1;
            for (int i = 0; i < Rank(p); i++) n *= (&p->items[0])[i];
            return n;
        }

        public static Pocket* Make(int type, int[] shape)
        {
            long n = 1;
            foreach (int d in shape) n *= d;
            int bytes = 8 + 4 * shape.Length + (int)((n * bits[type] + 7) / 8);
            Pocket* p = (Pocket*)Workspace.Alloc(bytes);
            *(int*)p = bytes;
            p->t = 15 | shape.Length << 4 | type << 8;
            for (int i = 0; i < shape.Length; i++) (&p->items[0])[i] = shape[i];
            return p;
        }

        // An array of the given element type and shape from values in row-major order:
        // numbers, chars (the ⎕AV index for APLNCHAR), Pocket addresses (IntPtr) for APLPNTR,
        // and Dec128 for APLDECF.
        public static Pocket* Make(int type, int[] shape, Array values)
        {
            Pocket* p = Make(type, shape);
            byte* d = Data(p);
            for (int i = 0; i < values.Length; i++)
            {
                object v = values.GetValue(i);
                switch (type)
                {
                    case APLBOOL: if (Convert.ToInt32(v) != 0) d[i >> 3] |= (byte)(128 >> (i & 7)); break;
                    case APLNCHAR: case APLSINT: case APLWCHAR8: d[i] = (byte)Convert.ToInt32(v); break;
                    case APLINTG: case APLWCHAR16: ((short*)d)[i] = (short)Convert.ToInt32(v); break;
                    case APLLONG: case APLWCHAR32: ((int*)d)[i] = Convert.ToInt32(v); break;
                    case APLDOUB: ((double*)d)[i] = Convert.ToDouble(v); break;
                    case APLPNTR: ((int*)d)[i] = (int)(IntPtr)v; break;
                    case APLDECF:
                        int[] b = Dec128.GetBits((Dec128)v);
                        for (int k = 0; k < 4; k++) ((int*)d)[4 * i + k] = b[k];
                        break;
                }
            }
            return p;
        }

        public static Pocket* Scalar(int type, object value) { return Make(type, new int[0], new[] { value }); }
        public static Pocket* Vector(int type, Array values) { return Make(type, new[] { values.Length }, values); }
        public static Pocket* Chars(string s) { return Vector(APLWCHAR16, s.ToCharArray()); }
        public static Pocket* Ints(params int[] v) { return Vector(APLLONG, v); }

        public static Pocket* Nested(params IntPtr[] items) { return Vector(APLPNTR, items); }

        // A reference to a .NET object as the bridge makes one: type word 22741, the handle at +8.
        public static Pocket* Ref(IntPtr handle)
        {
            Pocket* p = (Pocket*)Workspace.Alloc(12);
            *(int*)p = 12;
            p->t = 22741;
            p->items[0] = (int)handle;
            return p;
        }

        // The element i, as a .NET value (a nested element as what Read gives for it).
        public static object Element(Pocket* p, int i)
        {
            byte* d = Data(p);
            switch (ElementType(p))
            {
                case APLBOOL: return (d[i >> 3] & (128 >> (i & 7))) != 0 ? 1 : 0;
                case APLNCHAR: return TelsalinNet.AV.ToUnicode(d[i]);
                case APLSINT: return (int)((sbyte*)d)[i];
                case APLINTG: return (int)((short*)d)[i];
                case APLLONG: return ((int*)d)[i];
                case APLDOUB: return ((double*)d)[i];
                case APLPNTR: return Read((Pocket*)((int*)d)[i]);
                case APLWCHAR8: return (char)d[i];
                case APLWCHAR16: return ((char*)d)[i];
                case APLWCHAR32: return (char)((int*)d)[i];
                case APLDECF: return new Dec128(((apldecf128*)d)[i]);
            }
            throw new NotSupportedException("element type " + ElementType(p));
        }

        // The array as .NET sees it in a test: a scalar as its element, a character vector
        // as a string, any other array as a .NET array of its shape (object[] when nested),
        // a reference as its handle (IntPtr).
        public static object Read(Pocket* p)
        {
            if (p->t == 22741) return (IntPtr)p->items[0];
            int rank = Rank(p), n = Count(p);
            if (rank == 0) return Element(p, 0);
            int[] shape = new int[rank];
            for (int i = 0; i < rank; i++) shape[i] = (&p->items[0])[i];
            object[] items = new object[n];
            for (int i = 0; i < n; i++) items[i] = Element(p, i);
            int type = ElementType(p);
            bool chars = type == APLNCHAR || type >= APLWCHAR8 && type <= APLWCHAR32;
            if (chars && rank == 1) return new string(Array.ConvertAll(items, c => (char)c));
            Type et = n == 0 || type == APLPNTR ? typeof(object) : items[0].GetType();
            Array a = Array.CreateInstance(et, shape);
            int[] index = new int[rank];
            for (int i = 0; i < n; i++)
            {
                a.SetValue(items[i], index);
                for (int k = rank - 1; k >= 0 && ++index[k] == shape[k]; k--) index[k] = 0;
            }
            return a;
        }
    }
}
