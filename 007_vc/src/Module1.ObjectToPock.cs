using System;
using System.Collections;
using System.Collections.Generic;

using System.Text;
using System.Security;
using System.Runtime.InteropServices;

using System.Reflection;
using System.Reflection.Emit;

#nullable disable

internal partial class Module1
    {


    // Removes extraneous lines from the current stack trace
    static internal String[] GenerateStack()
 {
        String[] t;
        String[] s;
        int i1;
        int i2;
        int i3;
        int count;
        int ii;
        int i6;
        int i7;
        count=0;
        // Splitting on both '\r' and '\n' leaves an empty entry between each pair; these are
        // removed below.
        s = Environment.StackTrace.Split(new []{'\n','\r'});
        for (i2=0;(i2<s.Length);i2++)
     {
            if (((s[i2]!=null)&&s[i2].Length==0))
         {
                // The rest of the array shifts left over the empty line and the freed last slot is
                // nulled, so the length stays the same.
                for (i3=i2;(i3<s.Length-1);i3++)
             {
                    s[i3]=s[(i3+1)];
                }
                s[i3]=null;
            }
        }
        for (i1=0;(i1<s.Length);i1++)
     {
            if (s[i1]!=null)
         {
                // After the indentation the first three characters are dropped, and " (" closes up
                // so the method name meets its parameter list. A line shorter than three
                // characters throws here.
                s[i1]=s[i1].TrimStart().Remove(0,3).Replace(" (","(");
                if (s[i1].StartsWith($"ToTelsalin.Call("))
             {
                    // This clears up to six lines above the ToTelsalin.Call frame but keeps the
                    // frame itself; i7 keeps the start index from going negative.
                    if ((i1 >= 6))
                 {
                        i7=6;
                    }
             else
                 {
                        i7=i1;
                    }
                    Array.Clear( s, (i1-i7) , i7);
                }
         else
                 if (s[i1].StartsWith($"ToTelsalinDelegates.Load("))
             {
                    // This clears this line and the four above it, so it needs i1 of at least 4.
                    // The StartSync case below clears seven and needs at least 6.
                    Array.Clear( s, (i1-4) , 5);
                }
         else
                 if (s[i1].StartsWith($"ThreadSync.StartSync("))
             {
                    Array.Clear( s, (i1-6) , 7);
                }
            }
        }
        for (i6=0,ii=s.Length;(i6<ii);i6++)
     {
            if (s[i6]!=null)
         {
                count++;
            }
        }
        // t holds exactly the non-null lines, in their original order.
        t=new String[count];
        for (i2=0,i7=0;(i2<s.Length);i2++)
     {
            if (s[i2]!=null)
         {
                t[i7]=s[i2];i7++;
            }
        }
        return (t);
    }


    // The _FindNetDefaultProp function finds the properties named by
    // the DefaultMemberAttribute of the class "t" and returns a handle to them.
    static internal unsafe void* _FindNetDefaultProp (sTelsalinInterfaces* sdyalog,Type t,UInt32* fnsyn)
 {
    int i;
    void* ret;
    MemberInfo[] mi;
    string MemberName;
    ParameterInfo[] pi;

    pi = null;
    mi=null;
    try{
        // Step 1: get the MemberName in the DefaultMemberAttribute
        Type atype = typeof(System.Reflection.DefaultMemberAttribute);

        // Inherited attributes count too. Anything other than exactly one gives null without
        // writing *fnsyn.
        Object[] aa=t.GetCustomAttributes(atype,true);

        if (aa.Length==1){
            MemberName=((System.Reflection.DefaultMemberAttribute)aa[0]).MemberName;

            // Step 2: FindMembers with appropriate filter
            MemberInfo[] ami=t.FindMembers(MemberTypes.Property,BindingFlags.Public |BindingFlags.Instance |BindingFlags.Static,Type.FilterName,MemberName);
            mi=new PropertyInfo[ami.Length];

            // Step 3: flag the property as indexed if it takes parameters
            *fnsyn=0;
            for (i=0;i<ami.Length;i++){
                mi[i]=ami[i] as PropertyInfo;
                // Once one overload has index parameters, bit value 4 is set and the remaining
                // properties are not examined.
                if (0==*fnsyn){
                    pi=((PropertyInfo)mi[i]).GetIndexParameters();
                    if (pi.Length!=0){
                        *fnsyn|=(1<<2);
                    }
                }
            }
            ret=SaveObject(mi);
            return ret;
        }
    }
    catch(Exception e)
    {
        // Errors are reported and null is returned.
        _DisplayException (sdyalog,e,0);
    }
        return null;
    }


    // The _GetMyType function uses reflection to find, either
    // a nested type nested within the Type pointed to by "ptype"
    // or, if this is null a type within the assembly pointed
    // to by "ac" and returns a handle to the Type.
    static internal unsafe void* _GetMyType (sTelsalinInterfaces* sdyalog,void* ptype,void* ac,char* name)
 {
    void* ret;
    Type t;
    String s;

    s=AVToString(name);
    if (ptype!=null)
 {
        // GetNestedType(string) finds only public nested types. A name that is not found gives
        // null, and so a null handle.
        t=((Type)GetSavedObject(ptype)).GetNestedType(s);
    }
    else
     {
        t=_IsType(ac,s);
    }

    ret=SaveObject(t);

    return (ret);
}


    // Implements a union function for type arrays
    static internal Type[] TypeUnion (Type[] all,Type[] some)
 {
    int i1;
    int i2;
    Type[] types;
    int i5;

    i5=all.Length;
    // This is concatenation, not a set union: duplicates are kept, with all first and then some,
    // so 2 and 3 types give 5.
    types=new Type[(some.Length+i5)];
    for (i1=0 ; (i1 < all.Length) ; i1++)
 {
        types[i1]=all[i1];
    }
    for (i2=0 ; (i2 < some.Length) ; i2++)
 {
        types[i1]=some[i2];
        i1++;
    }

    return (types);
}


    // Implements a "removal" function for type arrays: returns the
    // types in "some" that are not in "all"
    static internal Type[] TypeDifference (Type[] all,Type[] some)
 {
    int i1;
    int i2;
    int i3;
    ArrayList al;
    int found;
    Type[] types;
    Array ar;


    al=new ArrayList();


    for (i3=0 ; (i3 < some.Length) ; i3++)
 {
        Type t;

        found=0;
        i2=all.Length;
        for (i1=0 ; (i1 < i2) ; i1++)
     {
            t=some[i3];
            // Types are matched with ==, and the order and duplicates in some are kept.
            if (all[i1]==t)
         {
                // Setting i1 to i2 ends the inner loop at the first match.
                i1=i2;
                found=1;
            }
        }
        if (found==0)
     {
            al.Add(some[i3]);
        }
    }

    types=new Type[al.Count];
    ar=al.ToArray(typeof(Type));
    for (i1=0;(i1<al.Count);i1++)
 {
        types[i1]=ar.GetValue(i1)as Type;
    }

    return (types);
}


    // given a pointer "type" to a Type and a char
    // pointer to the text of the identifier, name, with a
    // length "nlen" returns a binary value made of
    // bitwise combinations of flags
    // indicating whether the member is virtual, static and/or public
    static internal unsafe UInt32 _GetMemberFlags (void* type,char* name,UInt32 nlen)
 {
    UInt32 mType;
    String s;
    MemberInfo[] methods;
    Object t;

    s=AVToString(name,nlen);
    t=GetSavedObject(type);
    mType=0;
    // Only the first method of that name is examined, so overloads with different attributes are
    // not told apart. No method gives 0.
    methods=((Type)t).FindMembers(MemberTypes.Method,BindingFlags.Public |BindingFlags.Instance |BindingFlags.Static |BindingFlags.NonPublic,Type.FilterName,s);

    if (methods.Length > 0)
 {

        // is_virtual
        if ((((MethodBase)methods[0]).Attributes & MethodAttributes.Virtual)!=0)
     {
            mType=0x8000;
        }
        // is_static
        if ((((MethodBase)methods[0]).Attributes & MethodAttributes.Static)!=0)
     {
            mType|=0x00000040;
        }
        // is_public
        if ((((MethodBase)methods[0]).Attributes & MethodAttributes.MemberAccessMask)==MethodAttributes.Public)
     {
            mType|=0x00000001;
        }
    }

    return (mType);
}


    // Returns !0 iff the type cType (representing a class)
    // publicly implements the method of the interface iType specified by name
    // of length n_len.
    static internal unsafe UInt32 _ClassImplementsMember (void* cType,void* iType, char* name,UInt32 n_len)
 {
        int i;
        Type[] types;
        ParameterInfo[] pi;
        MethodInfo mi;
        Type ct;
        Type t;
        String MemberName;

        ct=GetSavedType(null,cType);
        t=GetSavedType(null,iType);
        MemberName=AVToString(name,n_len);
        MethodInfo imethod= t.GetMethod(MemberName,BindingFlags.Public |BindingFlags.Instance |BindingFlags.FlattenHierarchy);
        mi=null;
        if (null!=imethod)
     {
            pi= imethod.GetParameters();
            types=new Type[pi.Length];
            for (i=0;(i<types.Length);i++)
         {
                types[i]=pi[i].ParameterType;
            }
            // The class method must be public and take exactly the interface method's parameter
            // types. An explicit interface implementation is not public, so it gives 0.
            mi= ct.GetMethod(MemberName,types);
        }


        if (null==mi)
     {
            return (0);
        }
        else
     {
            return 1;
        }
    }


    // Returns the length of a NULL terminated
    // UTF 16 string of WORD's
    static internal unsafe UInt32 symlen (ushort* sp)
 {
    UInt32 len;

    // This counts 16-bit units before the zero; the terminator itself is not counted.
    for (len=0;(0 != (sp[0]));len++)
 {
        sp=(ushort*)((byte*)sp+2);
    }

    return (len);
}


    // Converts the UTF16 text of the symbol "sym" to a
    // C-sharp string returned by the function
    static internal unsafe String SymToString (Pocket* sym)
 {
    ushort* sp;
    int sl;
    char[] buf;
    Pocket* p;
    int i;

    // The symbol's zero-terminated text begins 24 bytes in.
    p=(Pocket*)((byte*)sym+24);
    sl=(int)(symlen((ushort*)p));
    buf=new char[sl];
    sp=(ushort*)p;
    for (i=0;i<sl;i++)
 {
        buf[i]=(char)(sp[0]);
        sp=(ushort*)((byte*)sp+2);
    }
    return new String(buf);
}


    // Writes the extent of each dimension of "a" into the shape of the
    // Pocket "p" and fills in the lower and upper bounds and the
    // starting element index
    static internal unsafe void SetPocketShape (Array a,Pocket* p,int[] lower,int[] upper,int[] elem)
 {
    int i;
    int rank;
    Pocket* pws;

    rank=a.Rank;
    for (i=0;i<rank;i++)
 {
        pws=(Pocket*)((byte*)p+8+i*4);
        upper[i]=a.GetUpperBound(i);
        lower[i]=a.GetLowerBound(i);
        *(int*)pws=1-(lower[i])+upper[i];
        elem[i]=lower[i];
    }
}






    static internal unsafe Pocket* ObjectToPock (sTelsalinInterfaces* sdyalog, Object obj)
{
    return (_ObjectToPock(sdyalog, obj,1));
}



    // Convert C# object to a new Telsalin array
    static internal unsafe Pocket* ObjectToNewPock (sTelsalinInterfaces* sdyalog, Object obj)
 {
    Pocket* ret;

    ret=_ObjectToPock(sdyalog, obj,0);
    return (ret);
}


    // Returns the number of elements in the array p, i.e. the product
    // of its dimensions for simple arrays, 1 for some other objects
    // and 0 otherwise
    static internal unsafe UInt32 Bound (Pocket *p)
{
    UInt32 prod;
    UInt32 i;
    UInt32 r;
    UInt32 code;
    int* dp;

    prod=0;
    if (null!= p)
 {
        code=*(UInt32*)((byte*)p+4);
        // Low bits 7 or 15 mark a simple array, whose count is the product of its rank (bits 4 to
        // 7) shape words from +8. Rank 0 gives 1, and shape 3 4 gives 12. The unsigned product
        // wraps on overflow.
        switch(code & 15)
     {
            case(7):
         case(15):
             prod=1;
             r=(code>>4)&15;
             for (dp=(int*)((byte*)p+8),i=r; i > 0 ; i--)
         {
                prod*=(uint)(*dp);
                dp++;
            }

            break;
        default:
            // Only the low 16 bits of the type word are compared. Reference pockets and functions
            // count as one element; anything else counts as 0.
            if (*(short*)((byte*)p+4)==22741)
        {
            prod=1;
        }
            else if (_IsFunction(p)!=null)
        {
            prod=1;
        }
                break;
        }
    }
    return (prod);
}



    // Convert UTF 16 C-string to .NET string
    static internal unsafe String AVToString (char* buf,UInt32 len)
 {
    return new String(buf,0,(int)len);
}


    // Convert string pointed to by buf to System::String
    static internal unsafe String AVToString (char* buf)
{
    return (new String(buf));
}


    // Converts a vector of UTF 32 characters into
    // an array of UTF 16 C# characters
    static internal unsafe char[] APLWCHAR32ToCharVector (Pocket* p)
 {
    UInt32 n;
    int cl;
    char[] cb;
    int j;
    int res;
    byte[] buf;
    UInt32* u32;
    UInt32* q32;
    UTF32Encoding u32e;
    UInt32 r;

    r=Bound(p);
    u32e= new UTF32Encoding();
    // Data starts after the 8-byte header and one 4-byte word per dimension.
    q32=(UInt32*)((((*(UInt32*)((byte*)p+4))>>4)&15) * sizeof(UInt32)+(byte*)p+2*4);

    n = r;
    cl = 0;
    // This first pass only sizes the result. A code point above U+FFFF becomes two chars, so 3
    // elements including one such point need 4. An empty array skips both loops.
    if (n>0)
 {
        do
     {
            cl += u32e.GetCharCount(BitConverter.GetBytes(q32[0]));
            q32 = (UInt32*)((byte*)q32+4);
        }
            while (--n > 0);
    }

    cb = new char[cl];

    u32 = (UInt32*)((((*(UInt32*)((byte*)p+4))>>4)&15) * sizeof(UInt32)+(byte*)p+2*4);
    j = 0;
    n = r;
    if (n>0)
 {
        do
     {
            buf = BitConverter.GetBytes(u32[0]);
            // j counts chars written so far, not elements.
            res = u32e.GetChars(buf, 0, 4, cb, j);
            u32 = (UInt32*)((byte*)u32+4);
            j+=res;
        }
            while (--n > 0);
    }
    return(cb);
}


    // Converts the data from the Telsalin array to a C#
    // String (provided all the elements are actually
    // characters!)
    static internal unsafe String PockToString (Pocket* p)
{
    if (null!= p)
 {
        UInt32 code=*(UInt32*)((byte*)p+4);
        UInt32 q=Bound(p);
        // The element type is in bits 8 to 11; types without a case return null, as does a null
        // pocket.
        switch((code>>8)&15)
     {
            case(0)  :
                byte* np=(byte*)((((code>>4)&15)) *4 +(byte*)p+2*4);
                char[] nbuf = new char[q];
                // Each element is one byte, mapped through AV.ToUnicode.
                for (UInt32 n=0;(n<q);n++) nbuf[n]=TelsalinNet.AV.ToUnicode(np[n]);
                return new String(nbuf);
            case(1)  :
                break;
            case(2) :
                break;
            case(3)  :
                break;
            case(4)  :
                break;
            case(5)  :
                break;
            case(6)   :
                break;
            case(7) :
                byte*ds;
                UInt32 v;

                ds=(byte*)((((code>>4)&15)) * 4+ (byte*)p + 2 * 4);
                char[] buf = new char[q];

                for (v=0;(v<q);v++){
                    // Each byte is widened straight to a char, so byte values are taken as code
                    // points 0 to 255.
                    buf[v]=((char)ds[0]);
                    ds=(byte*)((byte*)ds+1);
                }

                return new String(buf);
            case(8) :
                // 16-bit elements are already UTF-16 and are copied unchanged.
                return new String((char*)((((code>>4)&15)) *4 +(byte*)p+2*4),0,(int)q);
            case(9) :
                return new String(APLWCHAR32ToCharVector(p));
            default:     break;
        }
    }
    return(null);
}


    // Writes val at the index elem of arrayPtr, as a bool if bools
    // is set (otherwise as a byte); if inc is set, then advances
    // elem to the next index in row major order within dims
    static internal void WriteElement (Array array,int val,int[] elem,int[] dims,int inc,int bools)
 {
    int rank;
    int rm1;
    int i;
    int j;
    int elem0;

    rank = dims.Length;
    if (bools != 0)
 {
        // Any nonzero value becomes true or 1, bytes included.
        elem0 = ((val== 0)?0:1);
        array.SetValue ((elem0!= 0), elem);
    }
    else
     {
        elem0 = ((val== 0)?0:1);
        array.SetValue ((byte)elem0, elem);
    }

    // A carry out of elem[0] would index elem[-1] and throw, so callers pass inc=0 for the last
    // element.
    if (inc!=0)
 {
        // must increment this index
        rm1 = (rank-1);
        // This is an odometer increment: the last index is bumped, and each index that reaches its
        // extent resets to 0 and carries into the one before. With dims {2,3}, {0,2} becomes
        // {1,0}.
        elem[rm1]=elem[rm1]+1;
        i=rm1;
        if (i>=0){
            j=(i-1);
            do{
                if ((elem[i] >= dims[i]))
             {
                    // overflow elem[i]
                    elem[j]=elem[j]+1;
                    elem[i]=(0);
                }
                i--;
                j--;
            }
                while (i>=0);
        }
    }
    return;
}


    // Converts a Telsalin array of APLLONGINTs to an array of
    // C#-bools (note, 0 => false others => true)
    static internal unsafe Array APLLONGPockToBoolArray (sTelsalinInterfaces* sdyalog, Pocket* p)
 {
    UInt32 i;
    int c;
    Pocket* pp;
    int[] dims;
    int rank;
    int* vp;
    int[] ibuf;
    UInt32 bound;
    UInt32 r;
    Array ret;

    bound = Bound(p);
    r = ((*(UInt32*)((byte*)p+4))>>4)&15;
    rank=(int)r;
    vp=(int*)(r * 4 +(byte*)p+2*4);
    ibuf = new int[(int)r];
    dims = new int[rank];
    c=0;

    if ((0 != r) )
 {
        do
     {
            ibuf[c]=0;
            c++;
        }
            while ((c < r));
    }

    c=0;
    if (rank>0)
 {
        pp=(Pocket*)((byte*)p + 8);
        do
     {
            dims[c]=*(int*)pp;
            c++;
            pp=(Pocket*)((byte*)pp+4);
        }
            while (c < rank);
    }

    // The result is zero-based. dims holds the extents read from the shape words at +8.
    ret=Array.CreateInstance(typeof(bool),dims) ;
    for (i=0;i<bound;i++)
 {
        // Row Major - advance the index after every element but the last
        int inc;
        int b;
        UInt32 lm1;

        lm1=(bound-1);
        // inc is 0 only for the last element, so the index never carries past the first dimension.
        // Rank 0 has one element and never increments.
        inc=(i<lm1)?1:0;
        b=(vp[0]);
        WriteElement(ret,b,ibuf,dims,inc,1);
        vp=(int*)((byte*)vp+4);
    }
    return( ret);
}


    // Converts a Telsalin array of APLINTGs to an array of
    // C#-bools (note, 0 => false others => true)
    static internal unsafe Array APLINTGPockToBoolArray (sTelsalinInterfaces* sdyalog, Pocket* p)
 {
    UInt32 i;
    int c;
    Pocket* pp;
    int[] dims;
    int rank;
    short* vp;
    int[] ibuf;
    UInt32 bound;
    UInt32 r;
    Array ret;

    bound = Bound(p);
    r = ((*(UInt32*)((byte*)p+4))>>4)&15;
    rank=(int)r;
    vp=(short*)(r * 4 +(byte*)p+2*4);
    ibuf = new int[(int)r];
    dims = new int[rank];
    c=0;

    if ((0 != r) )
 {
        do
     {
            ibuf[c]=0;
            c++;
        }
            while ((c < r));
    }

    c=0;
    if (rank>0)
 {
        pp=(Pocket*)((byte*)p + 8);
        do
     {
            dims[c]=*(int*)pp;
            c++;
            pp=(Pocket*)((byte*)pp+4);
        }
            while (c < rank);
    }

    ret=Array.CreateInstance(typeof(bool),dims) ;
    for (i=0;i<bound;i++)
 {
        // Row Major - advance the index after every element but the last
        int inc;
        int b;
        UInt32 lm1;

        lm1=(bound-1);
        inc=(i<lm1)?1:0;
        b=(vp[0]);
        WriteElement(ret,b,ibuf,dims,inc,1);
        vp=(short*)((byte*)vp+2);
    }
    return (ret);
}


    // Converts a Telsalin array of APLSINTs to an array of
    // C#-bools (note, 0 => false others => true)
    static internal unsafe Array APLSINTPockToBoolArray (sTelsalinInterfaces* sdyalog,Pocket* p)
 {
    UInt32 i;
    int c;
    Pocket* pp;
    int[] dims;
    int rank;
    sbyte* vp;
    int[] ibuf;
    UInt32 bound;
    UInt32 r;
    Array ret;

    bound = Bound(p);
    r = ((*(UInt32*)((byte*)p+4))>>4)&15;
    rank=(int)r;
    vp=(sbyte*)(r * 4 +(byte*)p+2*4);
    ibuf = new int[(int)r];
    dims = new int[rank];
    c=0;

    if ((0 != r) )
 {
        do
     {
            ibuf[c]=0;
            c++;
        }
            while ((c < r));
    }

    c=0;
    if (rank>0)
 {
        pp=(Pocket*)((byte*)p + 8);
        do
     {
            dims[c]=*(int*)pp;
            c++;
            pp=(Pocket*)((byte*)pp+4);
        }
            while (c < rank);
    }

    ret=Array.CreateInstance(typeof(bool),dims) ;
    for (i=0;i<bound;i++)
 {
        // Row Major - advance the index after every element but the last
        int inc;
        int b;
        UInt32 lm1;

        lm1=(bound-1);
        inc=(i<lm1)?1:0;
        b=(vp[0]);
        WriteElement(ret,b,ibuf,dims,inc,1);
        vp=(sbyte*)((byte*)vp+1);
    }
    return (ret);
}


    static internal unsafe Object GetSavedObject (void* i)
 {
    GCHandle h;
    IntPtr ip;
    Object o;

    o=null;
    // A null or invalid handle yields null, and any exception is swallowed.
    try
 {
        if (i !=null)
     {
            ip=(IntPtr)i;
            h=(GCHandle)ip;
            o=h.Target;
        }
    }
    catch(Exception)
 {
    }

    return o;
}


    static internal unsafe Object DeleteSavedObject (void* i)
 {
    GCHandle h;
    IntPtr ip;
    Object o=null;

    if (i != null)
 {
        try
     {
            ip=(IntPtr)i;
            h=(GCHandle)ip;
            o=h.Target;
            // The target is read before the handle is freed; the handle must not be used
            // afterwards.
            h.Free();
        }
        catch(Exception)
     {
        }
    }

    return o;
}


    // Frees the handle, removes its object from IDXs and, if so
    // directed, calls the Dispose method on the object
    static internal unsafe Int32 _Destroy(void* handle, int dispose)
 {
    Object o=null;

    if (handle!=null) {
        GCHandle h;
        IntPtr ip;
        try
     {
            ip=(IntPtr)handle;
            h=(GCHandle)ip;
            o=h.Target;
            h.Free();
        }
            catch(Exception)
     {
            // -1 is returned only when the handle cannot be freed. A null handle and a successful
            // free both return 1.
            return (-1);
        }
        UnHashObject(o);

        if (o!=null)
     {
            if (!(0 == dispose))
         {
                // call Dispose if supported (COM objects don't).
                IDisposable disposable;
                try
             {
                    // Dispose runs only on request and only for IDisposable objects; its
                    // exceptions are ignored.
                    disposable=o as IDisposable;
                    if (disposable!=null) disposable.Dispose();
                }
                    catch(Exception)
             {
                }
            }
        }
    }

    return(1);
}


    // Save the .NET object pointed to by "object" and
    // return an IntPtr to the GCHandle with Weak TrackingType
    static internal unsafe void* SaveObjectWeak (object @object)
 {
    GCHandle h;
    IntPtr ip;

    // A weak handle does not keep the object alive, and its target reads as null once the object
    // is collected.
    h=GCHandle.Alloc (@object,GCHandleType.Weak);
    ip=(IntPtr)h;
    return ((void*)ip);
}


    // Save the .NET object pointed to by "object" and
    // return an IntPtr to a GCHandle that keeps it alive; null for null
    static internal unsafe void* SaveObject (object @object)
 {
    if (@object==null)
 {
        return null;
    }
    // A normal handle keeps the object alive until it is freed. Null maps to a null handle, so
    // GetSavedObject returns null for it.
    return ((void*)GCHandle.ToIntPtr(GCHandle.Alloc(@object)));
}


    // A second handle to the object of the handle "i"
    static internal unsafe void* DupSavedObject (void* i)
 {
    // The new handle is independent and must be freed separately. A null or collected target gives
    // null.
    return SaveObject(GetSavedObject(i));
}


    static internal unsafe UInt32 IsAllocated(void* i)
 {
    GCHandle h;
    IntPtr ip;
    UInt32 ret;

    // A null pointer reports 1. A freed handle or collected target reports 0, and a pointer that
    // cannot be read as a handle reports UInt32.MaxValue.
    ret=1;
    if (i!=null)
 {
        try{
            ip=(IntPtr)i;
            h=GCHandle.FromIntPtr (ip);
            ret=((h.IsAllocated)&&(null!=h.Target)?(uint)1:0);
        }
        catch(Exception)
     {
            ret=UInt32.MaxValue;
        }
    }
    return ret;
}


    // Returns 1 if the handles "id1" and "id2" both reference
    // the same object, or 0 if not.
    static internal unsafe Int32 _Equality(void* id1,void* id2)
{
    Object o1,o2;
    Int32 ret=0;
    try
 {
        o2=GetSavedObject(id1);
        o1=GetSavedObject(id2);

        // This tests identity, not Equals. A null on either side gives 0, so two null handles
        // compare unequal.
        if (null!=o2&&null!=o1)
     {
            return ((object.ReferenceEquals (o2,o1)?1:0));
        }
        else
     {
            return (0);
        }
    }
    catch(Exception)
     {
    }

    return ret;
}


    // Returns the length of a NULL terminated string of 16-bit characters
    static internal unsafe int wstrlen (char* buf)
{
    int i=0;

    while (0 != (buf[0]))
 {
        buf=(char*)((byte*)buf+2);
        i++;
    }
    return(i);
}


    static internal unsafe void AVtoW3 (sTelsalinInterfaces* sdyalog,char* cp,UInt32 len)
{

    return;
}


    static internal unsafe void W3toAV(sTelsalinInterfaces* sdyalog,char* cp,UInt32 len)
{
    return;
}


    static internal unsafe Int32 ReadAssembly (sTelsalinInterfaces* sdyalog,System.Reflection.Assembly assembly)
 {
    Int32 ret;

    ret = new MetadataReader(sdyalog).ReadAssembly(assembly);

    return ret;
}


    static internal unsafe Int32 ReadMetadata (sTelsalinInterfaces* sdyalog,Type t)
 {
    System.Reflection.Assembly a;
    Module m;
    Int32 ret;

    ret=0;
    m = t.Module;
    if (m!=null){
        a=m.Assembly;
        if (a!=null)
     {
            ret=new MetadataReader(sdyalog).ReadAssembly(a);
        }
    }

    return ret;
}


    // Reads the metadata of every assembly loaded in the current
    // AppDomain and returns the sum of the results
    static internal unsafe Int32 _ListAllMetaData (sTelsalinInterfaces* sdyalog)
{
    int i;
    Int32 ret;
    ret=0;
    System.Reflection.Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
    for (i=0;(i<assemblies.Length);i++)
 {
        System.Reflection.Assembly a;

        a=assemblies[i];
        ret=(new MetadataReader(sdyalog).ReadAssembly(a)+ret);
    }

    return ret;
}


    // Installs the meta data for the class AND its
    // assembly
    static internal unsafe Int32 _InstallMetaDataForType (sTelsalinInterfaces* sdyalog,String type)
 {
    Int32 ret;
    Type t;


    // Without an assembly-qualified name, Type.GetType searches only the calling assembly and
    // mscorlib. A type that is not found gives 0.
    t=Type.GetType(type);
    ret=0;
    if (t!=null)
 {
        int i;
        Module m;

        i=0;
        m=t.Module; //MetadataReader needs an Assembly ...
        if (m!=null){
            Assembly a=m.Assembly;
            if (a!=null)
         {
                i=new MetadataReader(sdyalog).ReadAssembly(a);
            }
        }
        ret=i;
    }


    return ret;
}





    static internal void UnHashObject(System.Object obj)
{
    if (null!=obj) IDXs.remove(obj);
    return;
}


    // Deletes a file.
    static internal unsafe int DeleteFile(char* lpFileName)
{
    Int32 ret;
    ret=DeleteFileW(lpFileName);
    return ret;
}


    // Copies an existing file to a new file.
    static internal unsafe int CopyFile(char* lpExistingFileName,char* lpNewFileName,int bFailIfExists)
{
    Int32 ret;
    // The Win32 return is nonzero on success. A nonzero bFailIfExists makes the copy fail when the
    // target already exists.
    ret=CopyFileW(lpExistingFileName,lpNewFileName,bFailIfExists);
    return ret;
}


    static internal System.Reflection.Assembly CastAssembly(System.Reflection.Emit.AssemblyBuilder ab)
 {
    System.Reflection.Assembly a;

    a=(System.Reflection.Assembly)ab;
    return a;
}


    static internal String LastName (String FullName)
 {
    String shortname;
    String[] sPieces;
    Int32 max;

    // "A.B.C" gives "C", and a name without a dot is returned whole.
    sPieces = FullName.Split(new[]{'.'});
    max=sPieces.Length;
    shortname=sPieces[max-1]; // last piece
    return shortname;
}


    static internal unsafe AssemblyCache AssemblyCacheLoad (void* hac,AssemblyBuilder assemblyBuilder,uint keep_dynamic)
{
    AssemblyCache ax;
    // With no handle, a new cache holding only mscorlib is made and no filtering is done.
    // Otherwise filter failures are ignored and the existing cache is returned.
    if (0==(long)hac)
 {
        System.Reflection.Assembly[] assemblies=new System.Reflection.Assembly[]{System.Reflection.Assembly.Load("mscorlib")};
        ax= new AssemblyCache(assemblies);
    }
    else
     {
        ax=(AssemblyCache)GetSavedObject(hac);
        try
     {
            // Filter the dynamic assemblies held in the cache
            ax.FilterDynamicAssemblies(assemblyBuilder,keep_dynamic);
        }
            catch(Exception)
     {
        }
    }
    return ax;
}


    // Creates a new workspace and returns a handle to it
    static internal unsafe void* _NewWorkspace (sTelsalinInterfaces* sdyalog, tagDYALOGWORKSPACEINFO* info,int ptrs)
 {
    void* ret;
    ret=null;
    try
 {
        ret = SaveObject(new TelsalinWorkspace(sdyalog,info,ptrs));
    }
        catch(Exception x)
 {
        _DisplayException(sdyalog,x,0);
    }
    return ret;
}


    // Emits the overloads of a function into a namespace
    static internal unsafe Int32 _EmitFunction (void* ws,void* ns, LOCALP* fn)
 {
    TelsalinWorkspace dw;
    TelsalinNamespace dn;

    // The handles must refer to a TelsalinNamespace and a TelsalinWorkspace. The result is always
    // 1.
    dn=GetSavedObject(ns) as TelsalinNamespace;
    dw=GetSavedObject(ws) as TelsalinWorkspace;// get the Telsalin enhanced namespace dictionary
    dn.EmitFunctionOverloads(dw._NamespaceDictionary,fn);
    return 1;
}


    // Emits a field into a namespace
    static internal unsafe Int32 _EmitField(void* ws, void* ns,LOCALP* fld,UInt32 flags)
 {
        TelsalinNamespace dn = GetSavedObject(ns) as TelsalinNamespace;
        TelsalinWorkspace dw = GetSavedObject(ws) as TelsalinWorkspace;
        dn.EmitField(dw._NamespaceDictionary,fld,flags);
        return 1;
    }

    // Emits an event into a namespace
    static internal unsafe Int32 _EmitEvent(void* ws, void* ns,LOCALP* @event)
 {
        TelsalinNamespace dn = GetSavedObject(ns) as TelsalinNamespace;
        TelsalinWorkspace dw = GetSavedObject(ws) as TelsalinWorkspace;
        dn.EmitEvent(dw._NamespaceDictionary,@event);
        return 1;
    }



    // Adds a namespace to the namespace hNS or, if that is null,
    // to the workspace hWS and returns a handle to it
    static internal unsafe void* _NewNamespace (void *hWS,void *hNS, LOCALP *Class,Int32 id,char *name,char *@base,char *ints,char *@file,void *hac,Int32 dbg)
 {
    void *ret;
    TelsalinWorkspace dw;
    TelsalinNamespace dn;

    // hNS takes precedence; hWS is used only when hNS is null.
    if (hNS!=null)
 {
        dn=GetSavedObject(hNS) as TelsalinNamespace;
        ret=SaveObject(dn.AddNamespace(Class,id,name,@base,ints,@file,hac,dbg));
    }
    else
     {
        dw=GetSavedObject(hWS) as TelsalinWorkspace;
        ret=SaveObject(dw.AddNamespace(Class,id,name,@base,ints,@file,hac,dbg));
    }
    return ret;
}


    static internal unsafe void* _FinalizeWorkspace (void *hEmit,char *name,char *resource,char *wsid)
 {
    void *ret;
    TelsalinWorkspace dw;

    dw=(GetSavedObject(hEmit)as TelsalinWorkspace);
    ret=dw.FinalizeWorkspace(name,resource,wsid);
    return ret;
}


    static internal unsafe Type _GetTypeBuilder (void *hEmit)
 {
    TelsalinNamespace dn;

    dn=GetSavedObject(hEmit) as TelsalinNamespace;
    return dn._TypeBuilder;
}


    static internal unsafe Int32 _FinalizeNamespace (void* hEmit)
{
    TelsalinNamespace dn;

    dn=GetSavedObject(hEmit) as TelsalinNamespace;
    return (dn.FinalizeNamespace());
}


    static internal AssemblyBuilder DefineDynamicAssembly()
{
    return (TelsalinDelegateAssembly.GetAssembly());
}


    // Finds a type with a given name inside a given assembly
    static internal Type FindType (System.Reflection.Assembly assembly,string Name) {
    Type[] types;
    int i;

    // every module's types (Mono's AssemblyBuilder.GetTypes gives its first module's only)
    List<Type> all=new List<Type>();
    foreach (Module m in assembly.GetModules())
        all.AddRange(m.GetTypes());
    types=all.ToArray();
    for (i=0;(i<types.Length);i++)
 {
        // Matching is by simple name and case-sensitive, with the namespace ignored; the first
        // match across modules wins.
        if (0==String.Compare(types[i].Name,Name))
     {
            return (types[i]);
        }
    }

    return null;
}


    // Defines a constructor for a function pointer wrapper in the
    // Delegate taking two IntPtrs, two Int32s, a String and an Object;
    // the first four build the ToTelsalin held in fields[0]
    static internal void DefineDelegateConstructor (TypeBuilder tBuilder,FieldBuilder[] fields)
 {
    ConstructorBuilder cBuilder;
    ILGenerator ilGen;
    ConstructorInfo ci;

    cBuilder=TypeBuilder_DefineConstructor(tBuilder, new Type[]{typeof(IntPtr),typeof(IntPtr),typeof(Int32),typeof(Int32),typeof(String),typeof(Object)} );
    ilGen=cBuilder.GetILGenerator();
    ci=typeof(ToTelsalin).GetConstructor( new Type[]{typeof(IntPtr),typeof(IntPtr),typeof(Int32),typeof(Int32)} );

    // The stack for the first store holds this, then arguments 1 to 4 for the ToTelsalin
    // constructor. Newobj consumes the four, and Stfld stores the result into fields[0] of this.
    ilGen.Emit(OpCodes.Ldarg_0);
    ilGen.Emit(OpCodes.Ldarg_1);
    ilGen.Emit(OpCodes.Ldarg_2);
    ilGen.Emit(OpCodes.Ldarg_3);
    // Ldarg takes a 16-bit index, so the short cast picks the Emit overload that writes a 2-byte
    // operand; an int would write 4 bytes and misalign the IL.
    ilGen.Emit(OpCodes.Ldarg, ((short)(4)));
    ilGen.Emit(OpCodes.Newobj,ci);
    ilGen.Emit(OpCodes.Stfld,fields[0]);
    ilGen.Emit(OpCodes.Ldarg_0);
    // Argument 4 is used twice: once in the ToTelsalin and again as fields[1]. This constructor
    // does not set fields[3].
    ilGen.Emit(OpCodes.Ldarg, ((short)(4)));
    ilGen.Emit(OpCodes.Stfld,fields[1]);
    ilGen.Emit(OpCodes.Ldarg_0);
    ilGen.Emit(OpCodes.Ldarg, ((short)(5)));
    ilGen.Emit(OpCodes.Stfld,fields[2]);
    ilGen.Emit(OpCodes.Ldarg_0);
    ilGen.Emit(OpCodes.Ldarg, ((short)(6)));
    ilGen.Emit(OpCodes.Stfld,fields[4]);
    ilGen.Emit(OpCodes.Ret);
}

    // Bits per element of each element type of a pocket
    static readonly int[] PockBits = { 8, 1, 8, 16, 32, 64, 32, 8, 16, 32, 0, 0, 128 };

    // A new pocket in the interpreter's workspace (below 2 GB): an array of element type et
    // and that shape, its data zeroed, its length in bytes at +0
    static internal unsafe Pocket* NewPock (sTelsalinInterfaces* sdyalog, int et, int[] shape)
    {
        long n = 1;
        foreach (int d in shape) n *= d;
        // The size is an 8-byte header, 4 bytes per dimension, then the data rounded up to whole
        // bytes. A 3 by 5 boolean array takes 8+8+(15+7)/8 = 18 bytes, and a 3-element type-4
        // vector takes 8+4+12 = 24. An empty shape gives n=1, a scalar; a zero extent gives the
        // header alone.
        int bytes = 8 + 4 * shape.Length + (int)((n * PockBits[et] + 7) / 8);
        Pocket* p = (Pocket*)((delegate* unmanaged[Cdecl]<int,void*>)sdyalog->memory->Alloc)(bytes);
        *(int*)p = bytes;
        // The low 4 bits are 15, the rank sits in bits 4 to 7 (so at most 15), and the element
        // type starts at bit 8. Bound and PockToString read these same fields.
        p->t = 15 | shape.Length << 4 | et << 8;
        for (int i = 0; i < shape.Length; i++) (&p->items[0])[i] = shape[i];
        return p;
    }

    // The element type of a pocket that holds values of type t; -1 for none (a reference)
    static internal int PockElementType (Type t)
    {
        // An enum stays a reference rather than becoming its underlying number.
        if (t == null || t.IsEnum) return -1;
        if (t == typeof(Telsalin.Dec128)) return 12;
        switch (Type.GetTypeCode(t))
        {
            case TypeCode.Boolean: return 1;
            case TypeCode.SByte: return 2;
            // Byte widens to 16 bits because type 2 is signed 8-bit and cannot hold 128 to 255.
            // UInt16 widens to 32 bits for the same reason.
            case TypeCode.Byte: case TypeCode.Int16: return 3;
            case TypeCode.UInt16: case TypeCode.Int32: return 4;
            // All of these become 64-bit doubles, so Int64 and UInt64 values beyond 2^53 lose
            // precision.
            case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64: case TypeCode.Single: case TypeCode.Double: return 5;
            case TypeCode.Char: return 8;
            case TypeCode.Decimal: return 12;
        }
        return -1;
    }

    // Convert a .NET object to a new Telsalin array: a number, bool or char to a scalar, a string
    // to a character vector, an array of any rank to an array of that shape (nested when its
    // elements are not simple), and any other object (an enum, null) to a reference pocket:
    // type word 22741, the object's handle at +8
    static internal unsafe Pocket* _ObjectToPock (sTelsalinInterfaces* sdyalog, Object obj, int reuse)
    {
        Pocket* p;
        // Strings are tested first because PockElementType gives -1 for them, which would
        // otherwise make a reference pocket.
        if (obj is String) return StringToPock(sdyalog, (String)obj);
        Array a = obj as Array;
        // Arrays are typed by their element type and everything else by its own type. Null gives
        // -1 and so becomes a reference pocket holding a null handle.
        int et = PockElementType(a != null ? a.GetType().GetElementType() : obj == null ? null : obj.GetType());
        if (a == null && et < 0)
        {
            p = NewPock(sdyalog, 4, new int[0]);
            // This replaces the type word NewPock wrote. The block sized for a rank-0 type-4
            // pocket leaves 4 bytes for the handle at +8.
            p->t = 22741;
            p->items[0] = (int)SaveObject(obj);
            return p;
        }
        int[] shape = new int[a == null ? 0 : a.Rank];
        for (int i = 0; i < shape.Length; i++) shape[i] = a.GetLength(i);
        // Elements with no simple type are stored as 32-bit pointers to nested pockets, as type 6.
        p = NewPock(sdyalog, et < 0 ? 6 : et, shape);
        byte* d = (byte*)p + 8 + 4 * shape.Length;
        int k = 0;
        // foreach over a multidimensional Array yields elements in row-major order, the order the
        // pocket stores them. A scalar is wrapped in a one-element array so the same switch fills
        // it.
        foreach (Object v in a ?? new Object[] { obj })
        {
            switch (et)
            {
                // Booleans are packed most significant bit first. Element k goes to byte k>>3
                // under mask 128>>(k&7), so k=9 sets 0x40 in byte 1. Only set bits are written, so
                // this relies on the data starting at zero.
                case 1: if ((bool)v) d[k >> 3] |= (byte)(128 >> (k & 7)); break;
                case 2: ((sbyte*)d)[k] = (sbyte)v; break;
                case 3: ((short*)d)[k] = Convert.ToInt16(v); break;
                case 4: ((int*)d)[k] = Convert.ToInt32(v); break;
                case 5: ((double*)d)[k] = Convert.ToDouble(v); break;
                case 8: ((char*)d)[k] = (char)v; break;
                case 12: ((Telsalin.Dec128*)d)[k] = v is Telsalin.Dec128 ? (Telsalin.Dec128)v : new Telsalin.Dec128((decimal)v); break;
                // Nested elements are converted recursively, and a null element becomes a
                // reference pocket.
                default: ((int*)d)[k] = (int)_ObjectToPock(sdyalog, v, reuse); break;
            }
            k++;
        }
        return p;
    }

    // Convert a .NET string to a new character vector (APLWCHAR16)
    static internal unsafe Pocket* StringToPock (sTelsalinInterfaces* sdyalog, String s)
    {
        Pocket* p = NewPock(sdyalog, 8, new int[] { s.Length });
        // items[1] lies just past the single shape word, where the data starts. An empty string
        // gives an empty vector.
        Marshal.Copy(s.ToCharArray(), 0, (IntPtr)(&p->items[1]), s.Length);
        return p;
    }
}
