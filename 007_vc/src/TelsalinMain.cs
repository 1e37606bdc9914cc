using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Security;

// The code names these two both bare and as Telsalin.X (a global using makes the bare names work).
namespace Telsalin
{
/// <summary>
/// The interpreter's interfaces together. Most thunks receive a pointer to this as their first
/// argument.
/// </summary>
public unsafe struct sTelsalinInterfaces
{
    public IDYALOG* telsalin;
    public IDYALOGOBJECTS* objects;
    public IDYALOGMEMORYMANAGER* memory;
    public IDYALOGTRANSLATE* trans;
    public IDYALOGSYNC* sync;
    public IDYALOGMETADATA* meta;
    public _RTL_CRITICAL_SECTION* semap;
};

// An APL array as the interpreter lays it out: the type word at +4
// (kind, rank, element type), the shape from +8, then the data.
[StructLayout(LayoutKind.Explicit)]
public unsafe struct Pocket
{
    /// <summary>
    /// t, typ and flags all name the same type word.
    /// </summary>
    [FieldOffset(4)] public int t;
    [FieldOffset(4)] public int typ;
    [FieldOffset(4)] public int flags;
    [FieldOffset(8)] public fixed int items[1];
    /// <summary>
    /// Takes the first item as the 4-byte address of another pocket.
    /// </summary>
    public Pocket* arrptr { get { fixed (int* a = items) return (Pocket*)*a; } }
}
}

// A local slot of the interpreter: the 4-byte address of its pocket.
public unsafe struct LOCALP
{
    int _pock;
    /// <summary>
    /// The slot holds 32 bits, so a pocket's address must fit in them. The interpreter's Alloc
    /// gives memory below 2 GB.
    /// </summary>
    public Pocket* var { get { return (Pocket*)_pock; } set { _pock = (int)value; } }
    public Pocket* pock { get { return (Pocket*)_pock; } set { _pock = (int)value; } }
}

// What the interpreter and the bridge exchange while matching and invoking a member.
public unsafe struct tagNET_FROM_APL
{
    public void* methods;
    public void* args;
    public void* byrefs;
    public void* scanner;
    public int is_object;
    public void* result;
    public void* base_type;
    public int el_code;
    public int me_idx;
    public int nbase;
    public ThreadMap* idx;
    public void* TypeId;
    public void* ObjectId;
    public void* ArgsId;
    public void* ErrorId;
    public int ErrorNumber;
    public int selected_method_index;
}

public unsafe struct tagDYALOGWORKSPACEINFO
{
    public Pocket* verInfo;
    public void* keyFile;
    public char* name;  // the assembly's file: folder, name and .dll
    public int flags;   // 1-2 the isolation (tagISOLATION), 64 strong-name it, 128 delay-sign
}

// An APL thread's link to the .NET thread that serves it.
public unsafe struct ThreadMap
{
    public int key;
    public int state;
    public int thunks;
    public int thread;
    public void* sync;
    public void* dotnet;
    public void* result;
    public void* excep;
    public int errno;
}

public enum tagISOLATION { ISOLATION_NONE, ISOLATION_ASSEMBLY, ISOLATION_APPLICATION }
/// <summary>
/// These are bit values, so a scan may combine them.
/// </summary>
[Flags] enum SCANFLAGS { NET_SEARCH_INSTANCE = 1, NET_SEARCH_NONPUBLIC = 2, NET_SEARCH_BASEMETHOD = 4, NET_SEARCH_PROPERTY = 8 }
[Flags] enum ScanFlags { NET_INVOKE = 1, NET_SETARGS = 2 }
/// <summary>
/// ECNET (90) is the error number RequestDone leaves in map-&gt;errno when a .NET exception was
/// thrown.
/// </summary>
enum ERRORS { NET_BINARY_OP = 11, ECNET = 90 }
enum QUALIFIER { TYPE, SIZE, INVALID }

// The interpreter's interfaces; each member is a function pointer into the interpreter.
// A member is called as (delegate* unmanaged[Cdecl]<...>) with the signature its comment gives.
public unsafe struct IDYALOG
{
    public void* OutputString;      // void (int level, int warning, char* text): a line of session output, an error or a warning
    public void* SetException;      // void (void* handle): the .NET exception the last call failed with, kept as ⎕EXCEPTION
}
public unsafe struct IDYALOGOBJECTS
{
    public void* Load;              // int (char* ws, byte* bytes, int length, char* cls, char* msg, int mlen): loads the workspace (from its file's bytes when given, else the one named ws) and returns the index (> 0) of its class cls, or 0 with the message in msg
    public void* Call;              // int (int thunks, int idx, int cls, char* name, char* prop, Pocket* arg, LOCALP* result, char* msg, int mlen): runs function name of instance idx (or class cls) on arg (null: none), calling .NET back through thunks, the result (null: none) to result->pock; with no such function but a prop, reads that property or field (arg null) or assigns arg to it; returns 0, or an APL error number with its message in msg
    public void* UnloadDomain;      // void (int thunks, char* domain, char* assembly): the AppDomain that loaded assembly's classes and made thunks is going
    public void* New;               // int (int thunks, int cls, void* obj, Pocket* arg, char* msg, int mlen): a new instance of class cls for the .NET object whose handle is obj, its constructor run on arg (null: none); returns its index (not 0), or 0 with the message in msg
}
public unsafe struct IDYALOGMEMORYMANAGER
{
    public void* Alloc;             // void* (int bytes): zeroed memory in the workspace, below 2 GB
    public void* Free;              // void (void* p)
}
public unsafe struct IDYALOGTRANSLATE { }
// An APL thread's requests to its .NET thread (ThreadMap, run by Module1.SyncServeRequests on that thread).
public unsafe struct IDYALOGSYNC
{
    public void* WaitRequest;       // void* (ThreadMap* map): waits on map->dotnet for the APL thread's next request, a tagNET_FROM_APL* (methods[me_idx] called on scanner with args); the first call tells that the map is filled
    public void* RequestDone;       // void (ThreadMap* map): the request is served: map->result holds its result, or map->excep its exception with map->errno 90
}
public unsafe struct IDYALOGMETADATA
{
    public void* AddType;           // void (char* assembly, char* type): a public type of that assembly, by its full name
    public void* AddMember;         // void (char* type, char* member, int kind): a member the type declares; kind its MemberTypes value
}
public struct _RTL_CRITICAL_SECTION { public int OwningThread, RecursionCount; }
public struct HINSTANCE__ { }
public struct IUnknown { }
public struct decf_thread_context { }
// A decimal128 number: 16 bytes, as in an APLDECF element.
public struct apldecf128 { public int i0, i1, i2, i3; }
public unsafe struct Bigint { public int wds; public fixed uint x[1]; }

// types of function pointers used in thunks
unsafe delegate int del_GetExceptionMessage(sTelsalinInterfaces* sdyalog, void* handle, char* cp, Int32 mlen);
unsafe delegate void* del_CreateException(sTelsalinInterfaces* p0, LOCALP* p1);
unsafe delegate void* del_CreateTelsalinException(sTelsalinInterfaces* p0, Int32 p1, char* p2, char* p3, char* p4);
unsafe delegate int del_DisplayException(sTelsalinInterfaces* p0, void* p1, Int32 p2);
unsafe delegate int del_NetControlGetIUnknown(sTelsalinInterfaces* p0, void* p1, IUnknown** p2);
unsafe delegate void* del_Load(sTelsalinInterfaces* p0, void* p1, char* p2, void* p3, LOCALP* p4);
unsafe delegate void* del_NetControlLoad(sTelsalinInterfaces* p0, void* p1, char* p2, LOCALP* p3, void** p4);
unsafe delegate int del_IsType(sTelsalinInterfaces* p0, void* p1, char* p2, void* *p3);
/// <summary>
/// The bool crosses as one byte (U1), not the 4-byte default.
/// </summary>
[return: MarshalAs(UnmanagedType.U1)]
unsafe delegate bool del_IsNamespace(sTelsalinInterfaces* p0, void* p1, char* p2);
unsafe delegate int del_IsTypeOrNamespace(sTelsalinInterfaces* p0, char* p1);
unsafe delegate int del_LoadAssembly(sTelsalinInterfaces* p0, char* p1, Int32 p2, char* p3, UInt32 p4);
unsafe delegate int del_RunOperator(sTelsalinInterfaces* p0, LOCALP* args, void* hl, void* hr, LOCALP* res, int fn);
unsafe delegate int del_RunmOperator(sTelsalinInterfaces* p0, LOCALP* args, void* hr, int fn);
unsafe delegate int del_CallBaseConstructor(sTelsalinInterfaces* p0, void* handle, void* type, Pocket **args);
unsafe delegate int del_Destroy(void* p0, Int32 p1);
unsafe delegate void* del_DupHandle(sTelsalinInterfaces* p0, void* p1);
unsafe delegate int del__Sync(sTelsalinInterfaces* p0, void *p1);
unsafe delegate int del__ToString(sTelsalinInterfaces* p0, void* p1, void* p2, LOCALP* p3);
unsafe delegate int del_Equality(sTelsalinInterfaces* p0, void* p1, void* p2);
unsafe delegate void* del_FindNetDefaultProp(sTelsalinInterfaces* p0, void* p1, void* p2, UInt32* p3);
unsafe delegate int del_GetDefaultProperty(sTelsalinInterfaces* p0, void* p1, void* p2, LOCALP* p3);
unsafe delegate int del_SetDefaultProperty(sTelsalinInterfaces* p0, void* p1, void* p2, LOCALP* p3);
unsafe delegate int del_GetField(sTelsalinInterfaces* p0, void* p1, void* p2, LOCALP* p3);
unsafe delegate int del_SetField(sTelsalinInterfaces* p0, void* p1, void* p2, LOCALP* p3);
unsafe delegate int del_InUse(void* p0);
unsafe delegate void* del_GetMyType(sTelsalinInterfaces* p0, void* p1, void* p2, char* p3);
unsafe delegate int del_GetProperty(sTelsalinInterfaces* p0, void* p1, void* p2, LOCALP* p3);
unsafe delegate int del_SetProperty(sTelsalinInterfaces* p0, void* p1, void* p2, LOCALP* p3, int p4);
unsafe delegate int del_GetEventArgs(sTelsalinInterfaces* p0, void* p1, char* p2, LOCALP* p3, void* *p4, void* *p5);
unsafe delegate int del_InSysError(sTelsalinInterfaces* p0, int p1, int p2);
unsafe delegate int del_SetEventHandler(sTelsalinInterfaces* p0, void* p1, int p2, void* p3, int p4, int p5, char* p6, char* p7);
unsafe delegate int del_EmitEvent(sTelsalinInterfaces* p0, void* p1, void* p2, LOCALP* p3);
unsafe delegate int del_EmitField(sTelsalinInterfaces* p0, void* p1, void* p2, LOCALP* p3, UInt32 p4);
unsafe delegate int del_EmitFunction(sTelsalinInterfaces* p0, void* p1, void* p2, LOCALP* p3);
unsafe delegate void del_EmitDestroy(sTelsalinInterfaces* sdyalog, void* hEmit);
unsafe delegate void* del_EnumeratorCreate(sTelsalinInterfaces* p0, void* p1);
unsafe delegate int del_EnumeratorGetAll(sTelsalinInterfaces* p0, void* p1, LOCALP* p2);
unsafe delegate int del_EnumeratorGetNext(sTelsalinInterfaces* p0, void* p1, LOCALP* p2);
unsafe delegate void* del_GetTypeBuilder(sTelsalinInterfaces* p0, void* p1);
unsafe delegate UInt32 del_GetTypeFlags(sTelsalinInterfaces* p0, void* p1);
unsafe delegate void* del_Cast(sTelsalinInterfaces* p0, int p1, void* p2, void* p3, LOCALP *p4);
unsafe delegate UInt32 del_GetMemberFlags(sTelsalinInterfaces* p0, void* p1, char* p2, UInt32 p3);
unsafe delegate int del_InstallMetaDataForType(sTelsalinInterfaces* p0, char* p1);
unsafe delegate int del_ListAllMetaData(sTelsalinInterfaces* p0);
/// <summary>
/// The bool crosses as one byte (U1), not the 4-byte default.
/// </summary>
[return: MarshalAs(UnmanagedType.U1)]
unsafe delegate bool del_ClassImplementsMember(sTelsalinInterfaces* p0, void* p1, void* p2, char* p3, UInt32 p4);
unsafe delegate int del_NameIsEvent(sTelsalinInterfaces* p0, void* p1, void* p2, char* p3);
unsafe delegate Pocket* del_GetMembers(sTelsalinInterfaces* sdyalog, void* handle, void* type, int classes, int NonPublic, char *cp);
unsafe delegate int del_GetClassTree(sTelsalinInterfaces* p0, void* p1, void* p2, LOCALP* p3);
unsafe delegate void* del_GetConstructors(sTelsalinInterfaces* p0, void* p1, int *p2);
unsafe delegate int del_IsInterfaceMethod(sTelsalinInterfaces* p0, void* p1, char* p2);
unsafe delegate void* del_LoadAssemblies(sTelsalinInterfaces* p0, void* p1, void* p2, char* p3);
unsafe delegate Pocket* del_ReadUnicodeFile(sTelsalinInterfaces* p0, char* p1, int p2);
unsafe delegate Pocket* del_SenseSearch(sTelsalinInterfaces* p0, void* ac, char* quns, char *sp);
unsafe delegate int del_FinalizeNamespace(sTelsalinInterfaces* p0, void* p1);
unsafe delegate void* del_GetTypeOf(sTelsalinInterfaces* p0, void* p1, char* p2);
unsafe delegate int del_Compact(sTelsalinInterfaces* p0);
unsafe delegate int del_ClearAppDomain(sTelsalinInterfaces* p0);
unsafe delegate int del_BridgeStop(sTelsalinInterfaces* p0);
unsafe delegate int del_RaiseEvent(sTelsalinInterfaces* p0, void* p1, char* p2, LOCALP* p3);
unsafe delegate int del_ExitApplication(sTelsalinInterfaces* p0, Int32 p1);
unsafe delegate void* del_FinalizeWorkspace(sTelsalinInterfaces* p0, void* p1, char* p2, char* p3, char* p4);
unsafe delegate void* del_GetControlHandle(sTelsalinInterfaces* p0, void* p1);
unsafe delegate int del_RemoveAllEvents(sTelsalinInterfaces* p0, void* p1, void* p2);
unsafe delegate int del_GetDesc(sTelsalinInterfaces* p0, void* p1, void* p2, char* p3, Int32 p4, Int32 p5);
unsafe delegate int del_CreateNetThread(sTelsalinInterfaces* p0, void* p1);
unsafe delegate int del_AbortNetThread(void* p0, int p1);
unsafe delegate void* del_NewNamespace(sTelsalinInterfaces* p0, void* p1, void* p2, LOCALP* p3, Int32 p4, char* p5, char* p6, char* p7, char* p8, void* p9, Int32 p10);
unsafe delegate void* del_NewWorkspace(sTelsalinInterfaces* p0, tagDYALOGWORKSPACEINFO* p1, Int32 p2);
unsafe delegate int del_IsMember(sTelsalinInterfaces* p0, void* p1, void* p2, char* p3, Int32* p4, void* *p5, Int32 p6);
unsafe delegate int del_SetUnicodeTable(char *p0);
delegate void del_SetThunks(int idyalog);
unsafe delegate int del_Break(sTelsalinInterfaces* p0, char* p1);
unsafe delegate int del_CallMethod(sTelsalinInterfaces* p0, void *p1, void *p2, LOCALP* p3, int p4);
unsafe delegate int del_SortRefArray(sTelsalinInterfaces* p0, void* *handle, UInt32 p2, Int32 p3);
unsafe delegate void* del_GetBaseImplementation(sTelsalinInterfaces* p0, void* p1, void* p2);
unsafe delegate int del_CreateTypedDelegate(sTelsalinInterfaces* p0, void* t, LOCALP* p2);
unsafe delegate int del_FindBaseConstructorMatch(sTelsalinInterfaces* p0, tagNET_FROM_APL* p1);
unsafe delegate int del_FindMethodMatch(sTelsalinInterfaces* p0, tagNET_FROM_APL* p1);
unsafe delegate int del_FindPropMatch(sTelsalinInterfaces* p0, tagNET_FROM_APL* p1);
unsafe delegate Pocket* del_GetNthStackSection(sTelsalinInterfaces* p0, Int32 p1);
unsafe delegate uint del_FindOverrideTargets(sTelsalinInterfaces* sdyalog, void* handle, void* type, LOCALP* ta);
unsafe delegate int del_SetDataTableContents(sTelsalinInterfaces* p0, void* p1, LOCALP* p2, LOCALP* p3);
unsafe delegate int del_GetDataTableContents(sTelsalinInterfaces* p0, void* p1, LOCALP* p2, LOCALP* p3);
unsafe delegate Pocket* del_delObjectToPock(sTelsalinInterfaces* p0, void* p1, int p2);
unsafe delegate void* del_delPockToType(sTelsalinInterfaces* p0, Pocket* p1, void* p2);
unsafe delegate int del_CheckThreadAbort();

// A single dynamic assembly, shared by all workspaces, that holds delegate types.
public class TelsalinDelegateAssembly
{
    /// <summary>
    /// One assembly per AppDomain, made once by the static constructor. Run access means it is
    /// never saved.
    /// </summary>
    private static AssemblyBuilder _assembly;

    public static AssemblyBuilder GetAssembly()
    {
        return _assembly;
    }

    // Static constructor
    static TelsalinDelegateAssembly()
    {
        AssemblyName myAssemblyName = new AssemblyName();
        myAssemblyName.Name = "Telsalin APL Delegate Assembly";

        _assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(myAssemblyName, AssemblyBuilderAccess.Run);
    }
}

// Contains state that is specific to the currently active Telsalin workspace.
class TelsalinWorkspace
{
    public AssemblyBuilder _AssemblyBuilder;
    public ModuleBuilder _ModuleBuilder;
    public AssemblyName _AssemblyName;

    public Hashtable _NamespaceDictionary;
    public string _File;

    public unsafe char* _src_file; // if source file is specified for the workspace.
    public int _ptrs; // pointers to structures (in debug menu).
    public int _save; // saved but not yet exported.
    public int _flags; // various assembly flags.
    public unsafe sTelsalinInterfaces* sdyalog;

    // STRING ATTRIBUTE HANDLING
    // All the methods here are used in conjunction with custom attributes
    // that were specified by the Export version information dialog.
    // Note that only custom attributes that take just a single string
    // in its constructor are supported this way.
    public string[,] _verInfo;

    /// <summary>
    /// The attribute types here need a constructor matching myctor. Otherwise GetConstructor gives
    /// null and CustomAttributeBuilder throws.
    /// </summary>
    public void AddTelsalinDebugAttribute(int debug)
    {
        Type[] myctor = new Type[] { typeof(Int32) };
        Object[] constructorArgs = new Object[] { debug };
        CustomAttributeBuilder myAB = new CustomAttributeBuilder(typeof(TelsalinDebugAttribute).GetConstructor(myctor), constructorArgs);
        _AssemblyBuilder.SetCustomAttribute(myAB);
    }

    public void AddIsolationAttribute(int isolation)
    {
        Type[] myctor = new Type[] { typeof(Int32) };
        Object[] constructorArgs = new Object[] { isolation };
        CustomAttributeBuilder myAB = new CustomAttributeBuilder(typeof(TelsalinIsolationAttribute).GetConstructor(myctor), constructorArgs);
        _AssemblyBuilder.SetCustomAttribute(myAB);
    }

    public void AddPartiallyTrustedAttribute()
    {
        Object[] constructorArgs = new Object[] { };
        Type[] myctor = new Type[] { };
        CustomAttributeBuilder ab = new CustomAttributeBuilder(typeof(AllowPartiallyTrustedCallersAttribute).GetConstructor(myctor), constructorArgs);
        _AssemblyBuilder.SetCustomAttribute(ab);
    }

    unsafe public void AddStringAttribute(Type t, Object[] args)
    {
        // args must hold exactly one element. The constructor is looked up by the runtime type of
        // that argument, so a string value matches only a (string) constructor.
        Type[] myctor = new Type[1];

        for (int i = 0; i < args.Length; i++)
            myctor[i] = args[i].GetType();

        ConstructorInfo ctor = t.GetConstructor(myctor);

        if (null == ctor)
        {
            Module1.OutputStringAsWarning(sdyalog, 0, "Could not find a constructor for CustomAttribute \"" + t.Name + "\" that accepts a single string parameter.\nCustom attributes that require different constructor parameters should be specified in the assembly's APL code rather than the Version Information Dialog.\nThis attribute has been omitted.");
        }
        else
        {
            CustomAttributeBuilder ab = new CustomAttributeBuilder(ctor, args);
            _AssemblyBuilder.SetCustomAttribute(ab);
        }
    }

    public void AddAssemblyKeyFileAttribute(String keyName)
    {
        Type[] myctor = new Type[] { typeof(String) };
        Object[] constructorArgs = new Object[] { keyName };
        CustomAttributeBuilder myAB = new CustomAttributeBuilder(typeof(AssemblyKeyFileAttribute).GetConstructor(myctor), constructorArgs);
        _AssemblyBuilder.SetCustomAttribute(myAB);
    }

    public void AddDelaySignAttribute()
    {
        Type[] myctor = new Type[] { typeof(Boolean) };
        Object[] constructorArgs = new Object[] { true };
        CustomAttributeBuilder myAB = new CustomAttributeBuilder(typeof(AssemblyDelaySignAttribute).GetConstructor(myctor), constructorArgs);
        _AssemblyBuilder.SetCustomAttribute(myAB);
    }

    unsafe public void AddVersionAttributes()
    {
        // _verInfo is an n×2 array of name and value rows. Length counts every element, so 3 rows
        // give Length 6, and 6 / 2 = 3 rows.
        uint rows = (uint)_verInfo.Length / 2;
        for (uint i = 0; i < rows; i++)
        {
            string name = _verInfo[i, 0];
            string val = _verInfo[i, 1];
            Type t = Type.GetType(name);
            if (null == t)
            {
                // A bare name such as "AssemblyTitleAttribute" isn't found by Type.GetType.
                // Retrying it as "System.Reflection.AssemblyTitleAttribute" finds it.
                t = Type.GetType("System.Reflection." + name); // try assuming its an assembly attribute
                if (null == t)
                {
                    Module1.OutputStringAsWarning(sdyalog, 0, "CustomAttribute type \"" + name + "\" could not be found in any of the referenced assemblies. Omitted.");
                    continue; // but try rest
                }
            }

            object[] args = new object[1];

            args[0] = val;
            AddStringAttribute(t, args);
        }
        // Always call DefineVersionInfoResource, so that Win32-style file
        // version information is created for the assembly even if none
        // has been explicitly specified.
        _AssemblyBuilder.DefineVersionInfoResource();
        return;
    }

    unsafe public void BuildVersionInfoCache(tagDYALOGWORKSPACEINFO *info)
    {
        // Replaces the rows read at construction with the current version information.
        _verInfo = (string[,])Module1.PockToType(sdyalog, info->verInfo, -1, typeof(string[,]));
    }

    unsafe public void AddAssemblyNameVersion()
    {
        if (null != _verInfo)
        {
            uint rows = (uint)_verInfo.Length / 2;
            for (uint i = 0; i < rows; i++)
            {
                string name = _verInfo[i, 0];
                string val = _verInfo[i, 1];
                // The match ignores case, and only the first matching row is used.
                if (0 == string.Compare("AssemblyVersionAttribute", name, true))
                {
                    try
                    {
                        _AssemblyName.Version = new Version(val);
                    }
                    catch (Exception e)
                    {
                        _verInfo[i, 1] = "0.0.0.0";
                        string msg = "Invalid AssemblyVersionAttribute \"" + val + "\": ";
                        msg += e.Message + "\n";
                        msg += "Version set to \"0.0.0.0\"";
                        Module1.OutputStringAsWarning(sdyalog, 0, msg);
                    }
                    break;
                }
            }
        }
    }

    unsafe public void AttachStrongNameKeyInfo(tagDYALOGWORKSPACEINFO *info)
    {
        // The key file's path is read as a null-terminated UTF-16 string that starts 4680 bytes
        // into the block keyFile points to.
        string keyFile = new string((char*)((byte*)info->keyFile + 4680));

        // Bit 64 of the workspace flags asks for a strong name; without it, the assembly name gets
        // neither a key pair nor a public key.
        if (0 != (_flags & 64) && null != keyFile)
        {
            FileStream fs = File.OpenRead(keyFile);
            try
            {
                byte[] ba = new byte[fs.Length];
                fs.Read(ba, 0, (int)fs.Length);
                fs.Close();

                // We'll start by parsing the file as a StrongNameKeyPair
                // and, as necessary, work backwards from there.
                StrongNameKeyPair snkp = new StrongNameKeyPair(ba);
                try
                {
                    // If the PublicKey property reads fine, then
                    // we can go ahead and use the snkp object.
                    byte[] _ignore = snkp.PublicKey;
                }
                catch (ArgumentException)
                {
                    // exception thrown when all we have is a public key file
                    snkp = null;
                }

                // Bit 128 asks for delay-signing, so a public key is enough. Without it, a key
                // pair with its private key is required, or this method throws ArgumentException.
                if (0 != (_flags & 128))
                {
                    // Then all we have is a public key file, or a .snk file containing
                    // key material that might not match the public key which is
                    // used by 3rd parties (i.e. the right key might not be on the developers
                    // system at all). So a .snk file really is only good to specify the
                    // match criteria in the form of a 160-bit SHA1 hashed public key,
                    // which is then used by the assembly in public key only form - just as now

                    if (snkp != null)
                    {
                        _AssemblyName.SetPublicKey(snkp.PublicKey);
                    }
                    else
                    {
                        // then we know it was really a key-file, so just assign that to the Assembly
                        _AssemblyName.SetPublicKey(ba);
                    }
                }
                else
                {
                    // we're not delay-signing, which means that we need the
                    // private key of the .snk file too, otherwise that generates
                    // an error. So if we get an exception, diagnose it
                    if (snkp != null)
                    {
                        _AssemblyName.KeyPair = snkp;
                    }
                    else
                    {
                        // Thrown inside the try, so the finally still disposes the file stream.
                        throw new ArgumentException("Strong name key file is missing the private key needed for signing", keyFile);
                    }
                }
            }
            finally
            {
                if (null != fs)
                {
                    fs.Dispose();
                }
            }
        }
        return;
    }


    unsafe public void BuildAssemblyName(string Name, tagDYALOGWORKSPACEINFO *info)
    {
        _AssemblyName = new AssemblyName();
        _AssemblyName.Name = Name;

        _verInfo = (string[,])Module1.PockToType(sdyalog, info->verInfo, -1, typeof(string[,]));
        AddAssemblyNameVersion(); // pull out AssemblyVersion
        // into AssemblyName.Version
        AttachStrongNameKeyInfo(info);
    }

    /// <summary>
    /// The bytes of the whole workspace file are embedded in the assembly as a BinaryAttribute
    /// argument.
    /// </summary>
    public static void AddWorkspaceAttribute(AssemblyBuilder ass, byte[] ws)
    {
        Object[] args = new Object[1];
        Type[] myctor = new Type[1];

        args[0] = ws;
        myctor[0] = typeof(byte[]);

        CustomAttributeBuilder ab = new CustomAttributeBuilder(typeof(BinaryAttribute).GetConstructor(myctor), args);
        ass.SetCustomAttribute(ab);
    }

    unsafe public void AddSourceFileAttribute(char *file)
    {
        // Only the first non-empty file name is recorded. Later calls leave _src_file and the
        // attribute as they are, so the attribute is added at most once.
        if (null == file || (0 == *((ushort*)file)) || 0 != (int)_src_file)
        {
            return;
        }

        _src_file = file;

        Object[] args = new Object[1];
        args[0] = new string(_src_file);

        Type[] myctor = new Type[1];
        myctor[0] = typeof(string);

        CustomAttributeBuilder ab = new CustomAttributeBuilder(typeof(TelsalinSourceFileAttribute).GetConstructor(myctor), args);
        _AssemblyBuilder.SetCustomAttribute(ab);
    }

    unsafe public void CreateResource(char *wsid)
    {
        Stream resourceStream = File.Open(new string(wsid), FileMode.Open, FileAccess.Read);

        int n = (int)resourceStream.Length;
        byte[] ba = new byte[n];
        resourceStream.Read(ba, 0, n);

        AddWorkspaceAttribute(_AssemblyBuilder, ba);

        resourceStream.Close();
    }

    unsafe public TelsalinWorkspace(sTelsalinInterfaces* _sdyalog, tagDYALOGWORKSPACEINFO* info, int ptrs)
    {
        sdyalog = _sdyalog;
        _ptrs = ptrs;
        _flags = info->flags;
        _NamespaceDictionary = new Hashtable();
        _File = new string(info->name);
        // _flags and sdyalog must be set before this call, because key handling reads _flags and
        // warnings go through sdyalog. The name, with its version and key, must be complete before
        // DefineDynamicAssembly, which fixes it.
        BuildAssemblyName(Path.GetFileNameWithoutExtension(_File), info);
        // With ptrs set, the types only serve the session, so Run is enough. Otherwise RunAndSave,
        // with the folder of the target file as the save directory.
        _AssemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(_AssemblyName,
            0 != ptrs ? AssemblyBuilderAccess.Run : AssemblyBuilderAccess.RunAndSave, Path.GetDirectoryName(Path.GetFullPath(_File)));
        // Save needs a module that has a file name, so the saved case names the module file after
        // the DLL.
        _ModuleBuilder = 0 != ptrs ? _AssemblyBuilder.DefineDynamicModule(_AssemblyName.Name)
            : _AssemblyBuilder.DefineDynamicModule(_AssemblyName.Name, Path.GetFileName(_File));
        // The low two bits hold the isolation. 0 (ISOLATION_NONE) adds no attribute.
        if (0 != (_flags & 3)) AddIsolationAttribute(_flags & 3);
    }

    unsafe public TelsalinNamespace AddNamespace(LOCALP* Class, int id, char* name, char* __base, char* ints, char* file, void* hac, int dbg)
    {
        AddSourceFileAttribute(file);
        TelsalinNamespace ns = new TelsalinNamespace(sdyalog, hac);
        // Every namespace shares the workspace's dictionary, so the types defined in one can be
        // looked up from the others.
        ns._NamespaceDictionary = _NamespaceDictionary;
        return ns.DefineType(_AssemblyBuilder, _ModuleBuilder, null, _ptrs, Class, id, name, __base, ints, dbg);
    }

    // Adds the version attributes (or the Win32 resource file given), the workspace and,
    // unless the types serve the session (ptrs), saves the DLL as name.
    unsafe public void* FinalizeWorkspace(char* name, char* resource, char* wsid)
    {
        // A given Win32 resource file takes the place of the version attributes and the version
        // resource built from them. Only one of the two is ever added.
        if (null != resource && 0 != *resource) _AssemblyBuilder.DefineUnmanagedResource(new string(resource));
        else AddVersionAttributes();
        // Attributes must be on the builder before Save, or the saved file lacks them.
        if (null != wsid && 0 != *wsid) CreateResource(wsid);
        if (0 == _ptrs) _AssemblyBuilder.Save(new string(name));
        // The builder is returned as a handle for the interpreter.
        return Module1.SaveObject(_AssemblyBuilder);
    }
}

internal class TelsalinNoConversionException : Exception
{
    public TelsalinNoConversionException(string msg)
        : base(msg) { }
}

namespace Telsalin
{
    public class ByRefException : Exception
    {
        public ByRefException()
            : base("Attempt to change type or shape of value") { }
        public ByRefException(string msg)
            : base(msg) { }
    }
};

namespace Telsalin
{
    internal class RefComparer : System.Collections.IComparer
    {
        object[] Refs;
        object[] Pair;
        MethodInfo LessThan;
        MethodInfo GreaterThan;

        public RefComparer(object[] refs, MethodInfo lt, MethodInfo gt)
        {
            Refs = refs;
            LessThan = lt;
            GreaterThan = gt;
            // Pair is reused by every Compare call, so an instance serves one sort at a time.
            Pair = new object[2];
        }

        public int Compare(object x, object y)
        {
            // x and y are indices into Refs, so the array being sorted holds positions and the
            // objects themselves stay in place.
            Pair[0] = Refs[Convert.ToInt32(x)];
            Pair[1] = Refs[Convert.ToInt32(y)];
            // LessThan is tried first, and GreaterThan only when it is false. A nonzero result
            // means true, so the result is -1, 0 or 1.
            return (Convert.ToInt32(LessThan.Invoke(null, Pair)) != 0) ? -1 : ((Convert.ToInt32(GreaterThan.Invoke(null, Pair)) == 0) ? 0 : 1);
        }
    }
};

public class TelsalinControlContainer : System.Windows.Forms.ContainerControl
{
    Control Inner;

    private void resize_inner(object sender, EventArgs e)
    {
        // Keeps the inner control at the container's full size. It was placed at 0,0 below.
        Inner.Width = this.Width;
        Inner.Height = this.Height;
    }

    public TelsalinControlContainer(Control inner)
    {
        // If setting up the inner control throws, the container is disposed before the exception
        // leaves the constructor. ok is set only after the last step.
        bool ok = false;
        try
        {
            Inner = inner;
            this.Resize += new EventHandler(resize_inner);
            Inner.Left = 0;
            Inner.Top = 0;
            this.Controls.Add(inner);
            ok = true;
        }
        finally
        {
            if (!ok)
                base.Dispose(true);
        }
    }
}

public class Globals
{
    static Dictionary<Assembly, AssemblyMetaDataCache> createdCaches;
    public static AssemblyMetaDataCache GetMetaDataCache(Assembly ass)
    {
        AssemblyMetaDataCache result = null;
        // Creation and lookup share the lock, so two threads asking for one assembly get the same
        // cache.
        lock (typeof(Globals))    // caches are made from any thread the interpreter calls on
        {
            if (createdCaches == null)
            {
                createdCaches = new Dictionary<Assembly, AssemblyMetaDataCache>();
            }
            if (!createdCaches.TryGetValue(ass, out result))
            {
                result = new AssemblyMetaDataCache(ass);
                createdCaches.Add(ass, result);
            }
        }
        return result;
    }
}

public class ThreadSync
{
    public unsafe sTelsalinInterfaces* _sdyalog;
    public unsafe ThreadMap* _map;
    public ToTelsalinDelegates _delegates;
    public Thread _thread;

    public unsafe void StartSync()
    {
        _delegates = new ToTelsalinDelegates(_sdyalog);

        // The GCHandle keeps the delegates from being collected while the interpreter holds them.
        // Its value is stored in a 4-byte int.
        _map->state = (int)GCHandle.ToIntPtr(GCHandle.Alloc(_delegates));
        _map->thunks = _delegates.thunks;
        // Recorded so Abort can post to this thread when a join times out.
        _map->thread = (int)Module1.GetCurrentThreadId();
        try
        {
            Module1.SyncServeRequests(_sdyalog, _map, null, null);
        }
        catch (Exception e)
        {
            // An abort is the normal way this thread ends, so it returns quietly. Any other
            // exception goes on.
            if (TelsalinNet.Utils.IsThreadAbortException(e))
            {
                return;
            }
            else
            {
                throw e;
            }
        }
    }

    public unsafe ThreadSync(sTelsalinInterfaces* sdyalog, ThreadMap* map)
    {
        _sdyalog = sdyalog;
        _map = map;

        StringBuilder sb = new StringBuilder();
        // For example, key 255 names the thread "TelsalinSyncThread#FF".
        sb.AppendFormat("TelsalinSyncThread#{0:X}", (UInt32)map->key);
        _thread = new Thread(new ThreadStart(this.StartSync));
        _thread.Name = sb.ToString();
        _thread.Start();
    }

    public unsafe Int32 Abort(Int32 del)
    {
        int ok = 1;
        _thread.Abort();
        // Thread.Abort takes effect only once the thread runs managed code again. Releasing the
        // semaphore lets a thread blocked in WaitRequest return so the abort can land.
        Module1.ReleaseSemaphore(_map->dotnet, 1, 0);
        if (del != 0)
        {
            // Only when del is nonzero are the delegates freed and the saved state handle deleted.
            _delegates.Free();
            Module1.DeleteSavedObject((void*)_map->state);
        }
        // The thread gets two joins of 2 seconds, with a posted message in between to wake a wait
        // on the thread's message queue. It returns 0 if the thread is still alive after both.
        if (!_thread.Join(2000))
        {
            Module1.PostThreadMessageW((UInt32)_map->thread, 0, 0, 0);
            if (!_thread.Join(2000))
            {
                ok = 0;
            }
        }
        return ok;
    }
}

namespace TelsalinNet
{
    public class Utils
    {
        public static bool IsThreadAbortException(Exception e) { return e is ThreadAbortException; }
        public static bool IsTargetInvocationException(Exception e) { return e is TargetInvocationException; }
        public static bool IsConstructor(MethodBase m) { return m is ConstructorInfo; }
        public static bool IsVoid(Type t) { return t == typeof(void); }
        public static bool ObjectIsArray(object o) { return o is Array; }
        public static bool Type_IsArray(Type t) { return t.IsArray; }
        public static bool Type_IsSystemArray(Type t) { return t == typeof(Array); }
        public static Type typeof_Object() { return typeof(object); }

        // The name given by the type's DefaultMemberAttribute, or null.
        public static string FindDefaultProperty(Type t)
        {
            object[] atts = t.GetCustomAttributes(typeof(DefaultMemberAttribute), true);
            // Only a single DefaultMemberAttribute counts. With none, or several through
            // inheritance, there is no default property.
            return atts.Length == 1 ? ((DefaultMemberAttribute)atts[0]).MemberName : null;
        }

        // The folder of the running .NET Framework's assemblies, ending in a separator (LoadAssemblies appends a file name).
        public static string NetInstallDir() { return RuntimeEnvironment.GetRuntimeDirectory().TrimEnd('/', '\\') + Path.DirectorySeparatorChar; }
    }

    // The interpreter's ⎕AV: 256 characters, set by the interpreter through SetUnicodeTable.
    public class AV
    {
        static char[] table = new char[256];
        /// <summary>
        /// ⎕AV maps each index to the same code point until the interpreter supplies its table.
        /// </summary>
        static AV() { for (int i = 0; i < 256; i++) table[i] = (char)i; }
        /// <summary>
        /// chars must hold at least 256 entries, since ToUnicode indexes up to 255.
        /// </summary>
        public static void SetUnicodeTable(char[] chars) { table = chars; }
        /// <summary>
        /// Only the low byte is used: 300 &amp; 255 = 44.
        /// </summary>
        public static char ToUnicode(int c) { return table[c & 255]; }
    }
}
