// Stand-in for the C runtime calls the bridge makes, compiled into bridge132.
// Windows' wchar_t is 16 bits and this platform's is 32, so the wide-string functions
// are written here over 16-bit characters rather than called from libc.
using System;
using System.Globalization;
using System.Runtime.InteropServices;

unsafe partial class Module1
{
    [ThreadStatic] static IntPtr errnoSlot;
    [ThreadStatic] static char* wcstokNext;

    internal static void* malloc(uint size) { return (void*)Marshal.AllocHGlobal((int)size); }

    internal static int* _errno()
    {
        if (errnoSlot == IntPtr.Zero) errnoSlot = Marshal.AllocHGlobal(4);
        return (int*)errnoSlot;
    }

    internal static int _finite(double d) { return (double.IsNaN(d) || double.IsInfinity(d)) ? 0 : 1; }

    // A negative value is written with a sign in radix 10, as unsigned otherwise.
    internal static char* _itow(int value, char* str, int radix)
    {
        string s = (radix == 10 || value >= 0) ? ToRadix(Math.Abs((long)value), radix) : ToRadix((uint)value, radix);
        if (radix == 10 && value < 0) s = "-" + s;
        for (int i = 0; i < s.Length; i++) str[i] = s[i];
        str[s.Length] = '\0';
        return str;
    }

    internal static char* _ltow(int value, char* str, int radix) { return _itow(value, str, radix); }

    static string ToRadix(long v, int radix)
    {
        string s = "";
        do { s = "0123456789abcdefghijklmnopqrstuvwxyz"[(int)(v % radix)] + s; v /= radix; } while (v != 0);
        return s;
    }

    internal static int iswalpha(char c) { return char.IsLetter(c) ? 1 : 0; }
    internal static int iswdigit(char c) { return (c >= '0' && c <= '9') ? 1 : 0; }
    internal static char towlower(char c) { return char.ToLowerInvariant(c); }
    internal static char towupper(char c) { return char.ToUpperInvariant(c); }

    internal static char* wcschr(char* s, char c)
    {
        for (; ; s++)
        {
            if (*s == c) return s;
            if (*s == '\0') return null;
        }
    }

    internal static char* wcsrchr(char* s, char c)
    {
        char* found = null;
        for (; ; s++)
        {
            if (*s == c) found = s;
            if (*s == '\0') return found;
        }
    }

    internal static uint wcsspn(char* s, char* set)
    {
        uint n = 0;
        while (s[n] != '\0' && wcschr(set, s[n]) != null) n++;
        return n;
    }

    internal static uint wcscspn(char* s, char* set)
    {
        uint n = 0;
        while (s[n] != '\0' && wcschr(set, s[n]) == null) n++;
        return n;
    }

    internal static char* wcspbrk(char* s, char* set)
    {
        s += wcscspn(s, set);
        return *s == '\0' ? null : s;
    }

    internal static char* wcsstr(char* s, char* sub)
    {
        for (; ; s++)
        {
            int i = 0;
            while (sub[i] != '\0' && s[i] == sub[i]) i++;
            if (sub[i] == '\0') return s;
            if (*s == '\0') return null;
        }
    }

    // Splits s at the characters of delim; a null s goes on from the last token.
    internal static char* wcstok(char* s, char* delim)
    {
        if (s == null) s = wcstokNext;
        if (s == null) return null;
        s += wcsspn(s, delim);
        if (*s == '\0') { wcstokNext = null; return null; }
        char* end = s + wcscspn(s, delim);
        if (*end == '\0') wcstokNext = null;
        else { *end = '\0'; wcstokNext = end + 1; }
        return s;
    }

    internal static char* wcsncat(char* dst, char* src, uint count)
    {
        char* p = dst;
        while (*p != '\0') p++;
        while (count-- > 0 && *src != '\0') *p++ = *src++;
        *p = '\0';
        return dst;
    }

    internal static char* wcsncpy(char* dst, char* src, uint count)
    {
        uint i = 0;
        for (; i < count && src[i] != '\0'; i++) dst[i] = src[i];
        for (; i < count; i++) dst[i] = '\0';
        return dst;
    }

    internal static int wcsncmp(char* a, char* b, uint count)
    {
        for (uint i = 0; i < count; i++)
        {
            if (a[i] != b[i]) return a[i] < b[i] ? -1 : 1;
            if (a[i] == '\0') break;
        }
        return 0;
    }

    internal static int wcsnicmp(char* a, char* b, uint count)
    {
        for (uint i = 0; i < count; i++)
        {
            char x = towlower(a[i]), y = towlower(b[i]);
            if (x != y) return x < y ? -1 : 1;
            if (x == '\0') break;
        }
        return 0;
    }

    // The longest prefix (after white space) that reads as a number; *end after it.
    internal static double wcstod(char* s, char** end)
    {
        char* p = s;
        while (char.IsWhiteSpace(*p)) p++;
        char* start = p;
        if (*p == '+' || *p == '-') p++;
        char* digits = p;
        while (*p >= '0' && *p <= '9') p++;
        if (*p == '.') { p++; while (*p >= '0' && *p <= '9') p++; }
        // Only a sign, digits, a point and an exponent are read here. Infinity and NaN therefore
        // give 0 with *end at s, and a hexadecimal number stops after its leading 0, whereas the
        // C99 wcstod reads all three forms.
        if (p == digits || (p == digits + 1 && *digits == '.'))
        {
            if (end != null) *end = s;
            return 0;
        }
        if (*p == 'e' || *p == 'E')
        {
            char* q = p + 1;
            if (*q == '+' || *q == '-') q++;
            if (*q >= '0' && *q <= '9') { while (*q >= '0' && *q <= '9') q++; p = q; }
        }
        if (end != null) *end = p;
        double d = double.Parse(new string(start, 0, (int)(p - start)), CultureInfo.InvariantCulture);
        if (double.IsInfinity(d)) *_errno() = 34;
        return d;
    }

    internal static int wcstol(char* s, char** end, int @base)
    {
        bool negative;
        ulong v = ReadInteger(s, end, @base, (ulong)int.MaxValue + 1, out negative);
        if (!negative && v > int.MaxValue) { *_errno() = 34; return int.MaxValue; }
        return negative ? (int)-(long)v : (int)v;
    }

    internal static uint wcstoul(char* s, char** end, int @base)
    {
        bool negative;
        ulong v = ReadInteger(s, end, @base, uint.MaxValue, out negative);
        return negative ? (uint)-(long)v : (uint)v;
    }

    // Reads [space][sign][0x|0]digits in base (0: from the prefix), clamping at max (errno ERANGE).
    static ulong ReadInteger(char* s, char** end, int @base, ulong max, out bool negative)
    {
        char* p = s;
        while (char.IsWhiteSpace(*p)) p++;
        negative = *p == '-';
        if (*p == '+' || *p == '-') p++;
        if ((@base == 0 || @base == 16) && p[0] == '0' && (p[1] == 'x' || p[1] == 'X')) { p += 2; @base = 16; }
        else if (@base == 0) @base = (p[0] == '0') ? 8 : 10;
        ulong v = 0;
        char* digits = p;
        for (; ; p++)
        {
            int d = (*p >= '0' && *p <= '9') ? *p - '0' : (*p >= 'a' && *p <= 'z') ? *p - 'a' + 10 : (*p >= 'A' && *p <= 'Z') ? *p - 'A' + 10 : 99;
            if (d >= @base) break;
            v = v * (ulong)@base + (ulong)d;
            if (v > max) { v = max; *_errno() = 34; }
        }
        if (end != null) *end = (p == digits) ? s : p;
        return v;
    }

    // Copies count characters.
    internal static void AVcpy(char* dst, char* src, uint count)
    {
        for (uint i = 0; i < count; i++) dst[i] = src[i];
    }
}
