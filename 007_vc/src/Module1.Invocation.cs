/*
 * Lets the interpreter reach .NET objects through reflection. Objects cross the boundary as
 * handles: GetSavedObject turns a handle into its object and SaveObject stores a result and
 * returns a new handle. _IsMember builds the saved member lists that _CallMethod, _GetProperty,
 * _SetProperty, _GetField and _SetField take later. For a call, MatchArgs picks the overload and
 * stores the coerced arguments and their ByRefs in the tagNET_FROM_APL record. _InvokeMethodMatch
 * or _InvokePropMatch then consumes those handles, invokes, and copies ref and out values back.
 * Failures are unwrapped by GetInnerException and then either returned as codes through
 * ReturnException, sent to a thread's map by MapException, or left in from_apl's el_code and
 * result.
 */
using System;
using VALUE = System.Object;
using VALUES = System.Array;
using ARRAY = System.Array;
using System.Runtime.InteropServices;
using Telsalin;
using System.Reflection;
using System.Reflection.Emit;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using TelsalinNet;
using System.Diagnostics;


partial class Module1
{
    /// <summary>
    /// Forces a full garbage collection; the result is 1 whatever the collector frees.
    /// </summary>
    internal static int _Compact()
    {
        GC.Collect();
        return 1;
    }

    /// <summary>
    /// Writes into cp a null-terminated description, given len characters of room: the type name,
    /// then, when full is nonzero and the object's own ToString differs from it, :'text' with the
    /// text cut short and ended by ... if it doesn't fit. Returns 0 and leaves cp untouched when
    /// the handle resolves to no object.
    /// </summary>
    internal static unsafe int _GetDesc(void *handle, void *type, char* cp, int len, int full)
    {
        Object o;
        Type t;
        string s;
        string os;
        char* ip, jp;
        int i;

        if ((o=GetSavedObject(handle))!=null)
        {
            t=GetSavedType(o,type);
            os=null;
            s=t.ToString();
            // Keeps one character for the terminating 0. With len 20 and a type name of 12
            // characters, 12 are copied and 7 remain for the rest.
            len--;

            // jp is an unmanaged copy of the type name, freed only at the end, after every branch
            // that reads it.
            jp=StringToHGlobal(s);
            if (len<s.Length) 
                i=len;
            else
                i=s.Length;
            AVcpy(cp,jp,(uint)i);
            cp+=i;
            len-=i;
            if (full!=0)
            {
                try
                {
                    os=o.ToString();
                }
                catch(Exception e)
                {
                    os = GetInnerException(e).Message;
                }
                // len-6 keeps room for the quote marks, the colon and the three dots. With 7
                // characters left, only 1 is free for the text, so a text of 5 characters becomes
                // :'1...' and the buffer ends exactly at its 0.
                if (os!=null && len-6>0 && 0!=String.Compare(os,s))
                {
                    ip=StringToHGlobal(os);
                    *cp++=':';
                    *cp++='\'';
                    if (len<os.Length) 
                        i=len;
                    else
                        i=os.Length;
                    // i is never more than the remaining room, so the text is cut only when it is
                    // longer than len-6. When it fits, it is copied whole with no dots.
                    if (i>len-6)
                    {
                        AVcpy(cp,ip,(uint)(len-6));
                        cp+=len-6;
                        *cp++='.';
                        *cp++='.';
                        *cp++='.';
                    }
                    else
                    {
                        AVcpy(cp,ip,(uint)i);
                        cp+=i;
                    }
                    *cp++='\'';
                    FreeHGlobal(ip);
                }
            }
            *cp=(char)(0);
            FreeHGlobal(jp);
            return 1;
        }
        return 0;
    }


    /// <summary>
    /// Searches the loaded assemblies in the order the domain reports them and returns the first
    /// type found under that full name. Returns null when no assembly knows it.
    /// </summary>
    internal static Type GetTypeFromCurrentDomain(string name)
    {
        AppDomain domain = AppDomain.CurrentDomain;
        Assembly[] assemblies;
        Type t=null;

        assemblies=domain.GetAssemblies();
        for(int i=0;i<assemblies.Length;i++)
        {
            t=assemblies[i].GetType(name);
            if (t!=null) break;
        }
        return t;
    }

    /// <summary>
    /// Takes names separated by ';' and returns the index of one that names a type or a type-name
    /// prefix, or -1 when none does. An entry that Type.GetType resolves wins first, in list order.
    /// </summary>
    internal static int _IsTypeOrNamespace(String list)
    {
        char[] delimiter={';'};       
        String[] typelist;
        string[] swlist;
        AppDomain domain;
        Assembly[] assemblies;
        Module[] modules;
        int m,k,i,j;

        typelist=list.Split(delimiter);

        // first, check if it's a System.Type 
        for(k=0;k<typelist.Length;k++)
        {
            if (null!=Type.GetType(typelist[k])) 
            {
                return k;
            }
        }
        domain=AppDomain.CurrentDomain;

        assemblies=domain.GetAssemblies();

        // Each entry gets a trailing '*', so Module.FilterTypeName matches any type whose simple
        // name begins with that entry.
        m=typelist.Length;
        swlist=new string[m];
        for(i=0;i<typelist.Length;i++)
        {
            swlist[i]=typelist[i]+"*";
        }

        // Assemblies form the outer loop, so the index returned is the first entry matched in the
        // first module with any match, which is not always the lowest matching index.
        for(j=0;j<assemblies.Length;j++)
        {
            modules=assemblies[j].GetModules();

            for(i=0;i<modules.Length;i++)
            {
                Module m1;
                Type[] types;
                m1=modules[i];
                for (k=0;k<swlist.Length;k++)
                {
                    types=m1.FindTypes(Module.FilterTypeName,swlist[k]);
                    if (types.Length!=0)
                    {
                        return k;
                    }
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// Finds an already loaded assembly by file name alone, ignoring case and directory, and
    /// returns null when none matches.
    /// </summary>
    static Assembly FindLoadedAssembly(Assembly[] all,String name)
    {
        int i;
        Assembly a;
        String n1;

        String n2=System.IO.Path.GetFileName(name);

        for(i=0;i<all.Length;i++)
        {
            try
            {
                // An assembly whose CodeBase can't be read, such as a dynamic one, throws here and
                // is skipped.
                n1=System.IO.Path.GetFileName(all[i].CodeBase);
                if(0==String.Compare(n2,n1,true))
                {
                    a=all[i];
                    return a;
                }
            }
            catch(Exception){}
        }
        return null;
    }

    /// <summary>
    /// On failure, returns null and puts the exception into ep; on success ep keeps whatever it
    /// held.
    /// </summary>
    static Assembly LoadSingleAssembly(string filename,ref Exception ep)
    {
        Assembly a=null;
        try
        {
            a=Assembly.LoadFrom(filename);
        }
        catch(Exception e)
        {
            ep=e;
        }
        return a;
    }

    /// <summary>
    /// Builds an AssemblyCache from the names in the comma-separated list and returns its handle.
    /// </summary>
    internal static unsafe void *_LoadAssemblies(sTelsalinInterfaces *sdyalog,void* domain,void *assembly,char* names)
    {
        string[] str;
        uint i;
        String n,n1,s=new String(names);
        char[] delimiter={','};
        object saved;
        Exception e1=null,e2=null;

        str=s.Split(delimiter);

        i=(uint)str.Length;

        // The array gets one slot per name, one for the executing assembly and one more when a
        // saved assembly is given. For "a.dll,b.dll" and no saved assembly the result is
        // [executing, a, b]; with a saved assembly it comes first and the array has four slots.
        if (assembly!=null) i++;
        if (i!=0)
        {
            Assembly[] assemblies;
            Assembly[] loaded;
            // ExeFilePath trims trailing separators, so exactly one is added back before bare file
            // names are appended.
            string exePath=ExeFilePath()+Path.DirectorySeparatorChar;
            assemblies=new Assembly[i+1];

            loaded=AppDomain.CurrentDomain.GetAssemblies();
            i=0;
            if (assembly!=null)
            {
                saved=GetSavedObject(assembly);
                assemblies[0]=saved as AssemblyBuilder;
                if (null==assemblies[0])
                    assemblies[0]=saved as Assembly;

                i=1;
            }
            assemblies[i]=Assembly.GetExecutingAssembly();
	
            i++;
            foreach(String s1 in str)
            {
                try
                {
                    n=s1;
                    n1=Path.GetFileName(n);
                    // A name already loaded under the same file name is reused rather than loaded
                    // again.
                    assemblies[i]=FindLoadedAssembly(loaded,n1);
                    if (null == assemblies[i])
                    {
                        // A name with a directory separator is loaded as given. A bare name is
                        // tried in the program folder and then in Utils.NetInstallDir(), and the
                        // exception from each attempt is kept for the report below.
                        if (-1!=n.IndexOf(Path.DirectorySeparatorChar)) assemblies[i]=Assembly.LoadFrom(n);
                        else
                        {
                            // first try looking in the DLL folder
                            String fn= exePath+n;
                            assemblies[i]=LoadSingleAssembly(fn,ref e1);
                            if (null == assemblies[i]) 
                            {
                                fn = Utils.NetInstallDir()+ n;
                                assemblies[i]=LoadSingleAssembly(fn,ref e2);
                            }
                        }
                        // A failed name leaves null in its slot, so the positions of the other
                        // assemblies stay the same.
                        if (null == assemblies[i])
                        {
                            // If we got an exception from both search paths
                            // try printing both exceptions.
                            OutputStringAsError(sdyalog,0,"Assembly load failed:");
                            OutputStringAsError(sdyalog,0,e1.Message);
                            if (String.Compare(e1.Message,e2.Message)!=0)
                                OutputStringAsError(sdyalog,0,e2.Message);
                        }
                    }

                    }
                catch(Exception e)
                {
                    assemblies[i]=null;
                    OutputStringAsError(sdyalog,0,e.Message);
                }
                i++;
            } // foreach


            // Every name gets its slot whether it loaded or not, and the cache is built from the
            // whole array.
            return SaveObject(new AssemblyCache(assemblies));
        }// if i!=0
        return (void*)0;
    }

    /// <summary>
    /// Returns a handle to the base type of the given type, or of the object's runtime type when no
    /// type handle is given. Type.BaseType is null for System.Object and for interfaces, so null is
    /// saved then.
    /// </summary>
    internal static unsafe void* _GetBaseImplementation(sTelsalinInterfaces* sdyalog, void* handle, void* type)
    {
        Type t=GetSavedType(GetSavedObject(handle),type);
        if (t!=null) 
        {
            t=t.BaseType;
        }
        return SaveObject(t);
    }

    /// <summary>
    /// Writes the exception chain to the interpreter as errors, outermost first.
    /// </summary>
    internal static unsafe void _DisplayException(sTelsalinInterfaces* sdyalog, Exception e, int debug)
    {
        string s;
        string msg;
        int level=0;

        // Each exception prints as "Type: message". The level grows by one for each inner
        // exception, and one more for a stack trace, so with debug on an outer exception is at
        // level 0, its trace at 1 and its inner exception at 2.
        while (e!=null)
        {
            s=e.GetType().ToString();
            msg=e.Message;
            if (msg!=null)
            {
                s=s+": "+msg;
            }
            OutputStringAsError(sdyalog,level,s);
            if (debug!=0)
            {
                msg=e.StackTrace;
                if (msg!=null)
                {
                    level++;
                    OutputStringAsError(sdyalog,level,"("+msg+")");
                }
            }
            e=e.InnerException;
            level++;
        }
    }

    /// <summary>
    /// Returns true only when ac resolves to an object, the name is non-empty and the cache reports
    /// that namespace. Any exception, including a handle that isn't an AssemblyCache, gives false.
    /// </summary>
    internal static unsafe bool _IsNamespace(sTelsalinInterfaces* sdyalog, void* ac, char* name)
    {
        Object o;
        string s;

        try
        {
            o=GetSavedObject(ac);
            s=new string(name);
            if (o!=null && s.Length!=0 && ((AssemblyCache)GetSavedObject(ac)).ContainsNamespace(s))
            {
                return true;
            }
        }
        catch(Exception)
        {}
        return false;
    }

    internal static Type _IsType(AssemblyCache ac, string s)
    {
        return ac.GetType(s);
    }

    /// <summary>
    /// Returns null for a zero cache handle, an empty name or any exception during the lookup; the
    /// overload taking a cache object does no such checks.
    /// </summary>
    internal static unsafe Type _IsType(void* ac, string s)
    {
        try
        {
            if (ac!=(void*)0 && s.Length!=0)
            {
                return _IsType((AssemblyCache)GetSavedObject(ac),s);
            }

        }
        catch(Exception)
        {}
        return null;
    }

    internal static unsafe Type _IsType(AssemblyCache ac,char *cp)
    {
        string s = new string(cp);

        return _IsType(ac,s);
    }

    internal static unsafe Type _IsType(void* ac,char *cp)
    {
        string s = new string(cp);

        return _IsType(ac,s);

    }

    /// <summary>
    /// Puts the text of the object into lp-&gt;var and returns 0 even on failure. In that case the
    /// text is the message of the unwrapped exception.
    /// </summary>
    internal static unsafe int __ToString(sTelsalinInterfaces* sdyalog, void* handle, void *type, LOCALP *lp)
    {
        Object o;
        Type t;
        MethodInfo mi;

        try
        {
            o=GetSavedObject(handle);
            t=GetSavedType(o,type);
            // The public parameterless ToString is looked up on the type from GetSavedType, which
            // may be a type handed in rather than the runtime type. For an interface GetMethod
            // finds none, so the object's own ToString is called.
            mi=t.GetMethod("ToString",new Type[0]);
            string s;
            if (mi!=null)
            {
                s = mi.Invoke(o,null) as string;
            } else
            {
                s = o.ToString();
            }
            lp->var=StringToPock(sdyalog,s);
        }
        catch(Exception e)
        {
            lp->var=StringToPock(sdyalog,GetInnerException(e).Message);
        }
        return 0;
        
    }

    /// <summary>
    /// Both creators save a new exception object and return its handle; the text arguments are
    /// converted from the interpreter's strings first.
    /// </summary>
    internal static unsafe void* _CreateTelsalinException(int error,char* msg,char* stack,char* source)
    {
        return SaveObject(new TelsalinException(error, AVToString(msg), AVToString(stack), AVToString(source)));
    }

    internal static unsafe void* _CreateException(LOCALP *lp)
    {
        return SaveObject(new System.Exception( PockToString(lp->var) ) );
    }

    internal static void _BridgeStop()
    {
    }

    static void _ExitApplication(int n)
    {
        System.Environment.Exit(n);
    }

    static void ExitApplication(int n)
    {
        _ExitApplication(n);
    }

    /// <summary>
    /// Walks up the base-type chain and returns 1 when System.Delegate is the type itself or any
    /// ancestor, so every delegate type, being derived from MulticastDelegate, gives 1.
    /// </summary>
    static int IsDelegate(Type t)
    {
        Type d = typeof(System.Delegate);

        while (t != null)
        {
            if (t.Equals(d))
            {
                return 1;
            }
            t = t.BaseType;
        }
        return 0;
    }
    /// <summary>
    /// Follows a pocket through links and returns it when it passes the flag test, otherwise a null
    /// pointer.
    /// </summary>
    static unsafe Pocket* _IsFunction(Pocket *p)
    {
        // Pointer values below 512 are never dereferenced, neither on entry nor after following a
        // link.
        if ((uint)p>=512)
        {
            // While the low four flag bits are 9, the pocket links on through arrptr, as the
            // inline comment says.
            while ((p->flags & 15) == 9)
            {
                p=p->arrptr; // It's an index pointer, so follow it
                if ((uint)p<512) break;
            }
        }

        // Only a pocket whose low four flag bits are 3, or whose flags read as a short equal
        // 20805, is returned.
        if ( (uint)p<512 || !(((p->flags & 15)==3)||(((short)p->flags)==20805)) )
        {
            p=(Pocket*)0;
        }
        return p;
    }

    /// <summary>
    /// An explicit type handle takes precedence over the object's runtime type; with neither, the
    /// result is null.
    /// </summary>
    internal static unsafe Type GetSavedType(Object o, void *type)
    {
        Type t=null;

        if (type!=(void*)0)
        {
            t=(Type)GetSavedObject(type);
        } else if (o!=null)
        {
            t=o.GetType();
        }
        return t;
       
    }

    internal static unsafe int _FindMethodMatch(sTelsalinInterfaces *sdyalog, tagNET_FROM_APL* from_apl)
    {
        MethodBase[] methods=Methods(GetSavedObject(from_apl->methods));

        return _FindMethodMatch(sdyalog,from_apl,methods);
    }

    /// <summary>
    /// The returned buffer is an unmanaged UTF-16 copy ending in 0, which the caller must release
    /// with FreeHGlobal.
    /// </summary>
    internal static unsafe char* StringToHGlobal(string s)
    {
        return (char*)Marshal.StringToHGlobalUni(s).ToPointer();
    }

    internal static unsafe void FreeHGlobal(char* gp)
    {
        Marshal.FreeHGlobal(new IntPtr((void*)gp));
    }

    /// <summary>
    /// buf must hold the whole string and its 0; the temporary unmanaged copy is freed once gstrcpy
    /// has copied it.
    /// </summary>
    static unsafe void StringToBuf(string s,char *buf)
    {
        char* ip;

        ip = StringToHGlobal(s);
        gstrcpy(buf,ip);
        FreeHGlobal(ip);
    }

    /// <summary>
    /// Decides whether a call's non-null result goes back as an object reference rather than as a
    /// converted APL value. *trslt is cleared first and is set only for interface returns.
    /// </summary>
    static unsafe bool should_save_object(Object result, MethodInfo method, void **trslt)
    {
        bool saveobj=false;

        *trslt=(void*)0;

        // Array results stay references only when made by CreateInstance on a System.Array type or
        // by ByRef.ToStringVector. Because arrays are tested first, an array returned through an
        // interface-typed method is still converted.
        if (Utils.ObjectIsArray(result))
        {
            if (String.Equals(method.Name,"CreateInstance") &&
                    Utils.Type_IsSystemArray(method.ReflectedType))
            {
                saveobj=true;
            } else if (String.Equals(method.Name,"ToStringVector") && 
                       method.ReflectedType == typeof(Telsalin.ByRef))
            {
                saveobj=true;
            }
        } else if (method.ReturnType.IsInterface)
        {
            // treat cast object as an object ref
            saveobj=true;
            *trslt=SaveObject(method.ReturnType);
        }
        return saveobj;
    }

    /// <summary>
    /// Invokes the overload MatchArgs chose, using the argument and ByRef handles it saved in
    /// from_apl. Returns 0 even on failure, which goes through HandleInvokeException into el_code
    /// and result.
    /// </summary>
    static unsafe int _InvokeMethodMatch(sTelsalinInterfaces *sdyalog, tagNET_FROM_APL* from_apl, MethodBase method)
    {
        try
        {
            Object[] inargs;
            Object instance;
            Object result=null;
            Type[] types;
            ParameterInfo[] pib;
            MethodInfo mi;
            string mname;
            void *byrefs;
            ByRef[] brefs;

            // The saved arguments and ByRefs are read and then deleted, with their fields zeroed,
            // before the call. They are therefore released even when the invocation throws.
            inargs=(object[])GetSavedObject(from_apl->args);
            instance=GetSavedObject(from_apl->scanner);
            byrefs=from_apl->byrefs;
            brefs=(ByRef[])GetSavedObject(byrefs);
            DeleteSavedObject(from_apl->args);
            from_apl->args=(void*)0;
            DeleteSavedObject(from_apl->byrefs);
            from_apl->byrefs=(void*)0;

            from_apl->is_object=0;

            // Delegate types are built by CreateDelegate from the arguments instead of their
            // constructor, and every constructor result is returned as an object.
            if (Utils.IsConstructor(method))
            {
                if (IsDelegate(method.DeclaringType)!=0)
                {
                    result=CreateDelegate(sdyalog,method.DeclaringType,inargs);
                } else
                {
                    result=((ConstructorInfo)method).Invoke(inargs);
                }
                from_apl->is_object=1;
            } else
            {
                // it must be a method. Can be:
                // static method, or instance method.  If it's an interface
                // we need to find the base.

                if (from_apl->nbase!=0)
                {
                    // A base call is redirected to the declaring type's method named "$BASE" plus
                    // the method's name with the same parameter types. For Foo(int, string) it
                    // looks up $BASEFoo(int, string).
                    pib=method.GetParameters();

                    types=new Type[pib.Length];
                    mname="$BASE"+method.Name;
                    for(int k=0;k<types.Length;k++) types[k]=pib[k].ParameterType;
                    method=method.DeclaringType.GetMethod(mname,types);
                }

                result=method.Invoke(instance,inargs);
                if (result!=null)
                {
                    mi=(MethodInfo)method;
                    from_apl->is_object=should_save_object(result,mi,&(from_apl->base_type)) ? 1 : 0;
                }
            }
            // byrefs is tested from the copy taken before its handle was deleted. FillByRefs gets
            // the array after Invoke, which writes ref and out results back into it.
            if (byrefs!=null)
                FillByRefs(brefs,inargs);
            from_apl->result=SaveObject(result);
        }
        catch(Exception e)
        {
            HandleInvokeException(e,from_apl);
        }
        return 0;
    }

    /// <summary>
    /// Returns the method at me_idx in the saved list, or null when the list, the index or the cast
    /// fails.
    /// </summary>
    static unsafe MethodBase GetMethodMatchMethod(tagNET_FROM_APL *from_apl)
    {
        object[] methods;
        MethodBase method=null;
        try
        {
            methods=(object[])GetSavedObject(from_apl->methods);
            method=(MethodBase)methods[from_apl->me_idx];
        }
        catch(Exception)
        {}
        return method;
    }

    static unsafe int _InvokeMethodMatch(sTelsalinInterfaces *sdyalog, tagNET_FROM_APL* from_apl)
    {
        MethodBase method=GetMethodMatchMethod(from_apl);

        return _InvokeMethodMatch(sdyalog,from_apl,method);
    }

    /// <summary>
    /// Works like _InvokeMethodMatch for property accessors. It has no constructor or base-call
    /// path, and it also deletes the saved method list before invoking.
    /// </summary>
    static unsafe int _InvokePropMatch(sTelsalinInterfaces* sdyalog, tagNET_FROM_APL* from_apl)
    {
        try
        {
            Object[] inargs;
            Object instance;
            Object result=null;
            MethodInfo mi;
            void *byrefs;

            object[] methods;
            ByRef[] brefs;

            inargs=(object[])GetSavedObject(from_apl->args);
            methods=(object[])GetSavedObject(from_apl->methods);
            MethodBase method=(MethodBase)methods[from_apl->me_idx];

            instance=GetSavedObject(from_apl->scanner);
            byrefs=from_apl->byrefs;
            brefs=(ByRef[])GetSavedObject(byrefs);
            DeleteSavedObject(from_apl->args);
            from_apl->args=(void*)0;
            DeleteSavedObject(from_apl->byrefs);
            from_apl->byrefs=(void*)0;
            DeleteSavedObject(from_apl->methods);
            from_apl->methods=(void*)0;

            from_apl->is_object=0;

            result=method.Invoke(instance,inargs);

            if (result!=null)
            {
                mi=(MethodInfo)method;
                from_apl->is_object=should_save_object(result,mi,&(from_apl->base_type)) ? 1 : 0;
            }
            if (byrefs!=null)
                FillByRefs(brefs,inargs);

            from_apl->result=SaveObject(result);
        }
        catch(Exception e)
        {
            HandleInvokeException(e,from_apl);
        }
        return 0;
    }
    /// <summary>
    /// Returns the name of the first method in the saved list, or null when the handle is empty or
    /// anything fails.
    /// </summary>
    static unsafe string MethodName(void * methods)
    {
        Object o;
        MethodBase[] mi;
        try
        {
            o = GetSavedObject(methods);
            mi = (MethodBase[])o;
            if (o!=null)
            {
                return mi[0].Name;
            }
        } catch(Exception)
        {}
        return null;
    }

    /// <summary>
    /// Sets the first field of the saved member list on the object. The APL value is converted to
    /// the field's type first.
    /// </summary>
    internal static unsafe int _SetField(sTelsalinInterfaces* sdyalog, void *handle, void *method, LOCALP *args,ThreadMap *map)
    {
        Object o;
        FieldInfo[] fia;
        Object v;

        try
        {
            o=GetSavedObject(handle);

            fia=Array.ConvertAll((MemberInfo[])GetSavedObject(method),m=>(FieldInfo)m);
            v = PockToType(sdyalog,args->var,-1,fia[0].FieldType);
            fia[0].SetValue(o,v);
        }

        catch(Exception e1)
        {
            Exception e=GetInnerException(e1);
            // With a thread map, a thread abort goes to SyncAbortThread and any other exception to
            // SetRequestException, and the result is 0. Without one, the error code from
            // ReturnException is returned; MapException follows the same rule.
            if (map!=null)
            {
                if (Utils.IsThreadAbortException(e))
                {
                    SyncAbortThread(map);
                } else
                {
                    SetRequestException(map,e);
                }
            } else
            {
                return ReturnException(sdyalog,e);
            }
        }
        return 0;
    }

    /// <summary>
    /// Null name or handler pointers reach AddEventHandler as null strings rather than empty ones.
    /// </summary>
    internal static unsafe int _SetEventHandler(sTelsalinInterfaces* sdyalog, Type t, Object o, int idx,
                                       Hashtable d,int inst, int cls, char* name, char* fn)
    {
        String name_s=null;
        String fn_s=null;

        if (name!=null)
        {
            name_s = new String(name);
        }

        if (fn!=null)
        {
            fn_s = new String(fn);
        }

        return AddEventHandler(sdyalog,t,o,idx,d,inst,cls,name_s, fn_s);
    }

    /// <summary>
    /// FindMembers with MemberTypes.Method yields only MethodInfo objects, so the as-cast keeps the
    /// array the same length as the members found.
    /// </summary>
    static MethodInfo[] FindMethods(Type t,BindingFlags binding,string name)
    {
        MemberInfo[] bmi=t.FindMembers(MemberTypes.Method,binding,
            Type.FilterName,name);

        MethodInfo[] mi;

        int m=bmi.Length;

        mi=new MethodInfo[m];
        for(int i=0;i<bmi.Length;i++)
        {
            mi[i]=bmi[i] as MethodInfo;
        }

        return mi;
    }
    static MethodInfo[] GetOpExplicits(Type t,Type target)
    {
        return FindConversionOperators("op_Explicit",t,target);
    }

    /// <summary>
    /// Returns the operators of the given name declared on t whose return type is exactly target.
    /// Two passes, one counting and one filling, size the array exactly.
    /// </summary>
    static MethodInfo[] FindConversionOperators(String which, Type t, Type target)
    {
        int i,j,m;
        int n;
        MethodInfo[] mi;
        MethodInfo[] m1;

        m1=FindMethods(t,BindingFlags.Static|BindingFlags.Public|BindingFlags.Instance,which);

        m=0;
        for(i=0;i<m1.Length;i++)
        {
            if (m1[i].ReturnType.Equals(target)) m++;
        }

        mi=new MethodInfo[m];

        for(n=0,j=0;n<m1.Length;n++)
        {
            if (m1[n].ReturnType.Equals(target))
            {
                mi[j++]=m1[n];
            }
        }
        return mi;
    }

    // this will find implicit conversion operators that are defined
    // by converting TO this object.
    static MethodInfo[] GetOpImplicits(Type t)
    {
        // Passing t as both owner and target keeps the op_Implicit operators that produce t; for
        // decimal, the one converting int to decimal qualifies.
        return FindConversionOperators("op_Implicit",t,t);
    }

    /// <summary>
    /// Returns how many public instance events of t carry exactly that name, 0 when there are none.
    /// </summary>
    internal static unsafe int _IsEvent(Type t, char* name)
    {
        string s = new string(name);

        return t.FindMembers(MemberTypes.Event,BindingFlags.Instance|BindingFlags.Public,
            Type.FilterName,s).Length;
    }

    /// <summary>
    /// Removes members that a subclass entry with the same signature text hides. Entries declared
    /// on t itself are never removed, and the rest are compacted into a new array.
    /// </summary>
    static MemberInfo[] CheckBaseClasses(Type t,MemberInfo[] mInfo)
    {
        int i,idx,j;
        MemberInfo[] rslt;

        int n=mInfo.Length;
  
        for(i=0;i<mInfo.Length;i++)
        {
            // For [Derived.Foo(), Base.Foo()] searched on Derived, Base.Foo is not declared on t.
            // Derived is a subclass of Base and both read "Void Foo()", so Base.Foo is nulled and
            // the result is [Derived.Foo].
            if (mInfo[i]!=null && !mInfo[i].DeclaringType.Equals(t))
            {
                for(j=0;j<mInfo.Length;j++)
                {
                    // assume that all DeclaringTypes in an interface are
                    // the same.
                    if (i!=j && mInfo[j]!=null && mInfo[i]!=null && 
                        0==String.Compare(mInfo[i].ToString(),mInfo[j].ToString()))
                    {
                        // Once mInfo[i] is nulled, the null test stops the inner loop from
                        // matching it again, so n is decreased once per removed entry.
                        if (mInfo[j].DeclaringType.IsSubclassOf(
                            mInfo[i].DeclaringType))
                        {
                            mInfo[i]=null;
                            n--;
                        }
                    }
                }
            }

        }
        rslt=new MemberInfo[n];

        for(i=0,idx=0;i<mInfo.Length;i++)
        {
            if (mInfo[i]!=null)
            {
                rslt[idx++]=mInfo[i];
            }
        }
        return rslt;
    }

    /// <summary>
    /// Sets to null the internal methods declared in an assembly other than t's. The array keeps
    /// its length, so callers must skip nulls.
    /// </summary>
    static void CheckAssemblyAccess(Type t,MemberInfo[] info)
    {
        for(int i=0;i<info.Length;i++)
        {
            if (info[i].MemberType==MemberTypes.Method)
            {
                MethodInfo m1=info[i] as MethodInfo;
                if (m1.IsAssembly && 
                    !t.Assembly.Equals(m1.DeclaringType.Assembly))
                {
                    info[i]=null;
                }
            }
        }
    }
    /// <summary>
    /// Looks up a named member and returns 0 when nothing is found, 1 for a field, 2 for a
    /// property, 3 once any method or expanded indexed property is found, or 10 for a nested type.
    /// *syn collects the ScanFlags the caller needs, and *lst receives the saved member list or
    /// nested type.
    /// </summary>
    internal static unsafe int _IsMember(Type t, Object o, char* name,int * syn,void **lst,int flags)
    {
        int   ec=0;
        int   i;
        string s;
        BindingFlags bf;
        MemberInfo[] members;
        MemberInfo m=null;
        MethodInfo mw=null;
        PropertyInfo m2=null;
        ParameterInfo[] p=null;
        MethodInfo met=null;
        MemberInfo[] grown=null;
        Type t1=null;

        if (lst!=(void*)0) *lst=(void*)0;

        *syn=0;

        try
        {
            s=new string(name);
            // Statics are always searched. Instance members are added by NET_SEARCH_INSTANCE or by
            // having an object, and FlattenHierarchy brings in inherited statics only when there
            // is no object.
            bf=BindingFlags.Static|BindingFlags.Public;

            if ((flags & (int)SCANFLAGS.NET_SEARCH_INSTANCE)!=0) 
                bf=BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public;

            if ((flags & (int)SCANFLAGS.NET_SEARCH_NONPUBLIC)!=0) 
                bf |= BindingFlags.NonPublic;

            if (o!=null)
                bf |= BindingFlags.Instance;
            else
                bf |= BindingFlags.FlattenHierarchy;

            members=null;

            members = t.FindMembers(MemberTypes.Field|MemberTypes.Method|MemberTypes.Property,bf,Type.FilterName,s);

            // An object seen through an interface that has no such member is searched again on its
            // runtime type.
            if (o!=null && t.IsInterface && members.Length==0)
            {
                t=o.GetType();
                members = t.FindMembers(MemberTypes.Field|MemberTypes.Method|MemberTypes.Property,bf,Type.FilterName,s);
            }

            if ((bf & BindingFlags.NonPublic)!=0)
            {
                CheckAssemblyAccess(t,members);
            }

            int leng=members.Length;

            for(i=0;i<leng;i++)
            {
                m = members[i];
                if (m!=null)
                {
                    if (m.MemberType==MemberTypes.Method)
                    {
                        // it's a method, or a constructor.
                        mw = m as MethodInfo;

                        // The base definition is used only to read the parameters; the saved list
                        // keeps the member as it was found.
                        if ((flags & (int)SCANFLAGS.NET_SEARCH_BASEMETHOD)!=0)
                        {
                            mw=mw.GetBaseDefinition();
                        }

                        p = mw.GetParameters();
                        *syn |= (int)ScanFlags.NET_INVOKE;
                        // BaseConstructor always needs arguments set, as does any method that has
                        // parameters.
                        if (0==String.Compare("BaseConstructor",s))
                            *syn |= (int)ScanFlags.NET_SETARGS;

                        if (p.Length!=0) *syn |= (int)ScanFlags.NET_SETARGS;

                        ec=3;
                    }
                    else if (m.MemberType==MemberTypes.Property)
                    {

                        m2=m as PropertyInfo;
                        p = m2.GetIndexParameters();
                        // Unless a property search is requested, an indexed property is turned
                        // into methods: its getter replaces it in the list and its setter is
                        // appended. leng grows, so the loop visits the setter as a method too.
                        if (p.Length!=0)
                        {
                            *syn |= (int)ScanFlags.NET_SETARGS;
                            if (0==(flags & (int)SCANFLAGS.NET_SEARCH_PROPERTY))
                            {
                                ec=3;
                                members[i]=m2.GetGetMethod(true);
                                met=m2.GetSetMethod(true);
                                if (null!=met)
                                {
                                    int k;
                                    k=leng+1;
                                    grown=new MemberInfo[k];
                                    Array.Copy(members,grown,leng);
                                    grown[leng]=met;
                                    leng=k;
                                    members=grown;
                                }
                            }
                        } 
                        // A property never lowers a result of 3 from a method already seen.
                        if(ec<3) ec=2;
                    }
                    else if (m.MemberType==MemberTypes.Field)
                    {
                        if(ec<3) ec=1;
                        *syn |= (int)ScanFlags.NET_INVOKE;
                    }
                }
            }
            // When no member is found, the nested type is saved instead, even if it is null. Any
            // exception keeps the code reached so far.
            if (ec!=0)
            {
                if (lst!=(void*)0) 
                {
                    *lst=SaveObject(members);
                }
            } else
            {
                t1 = t.GetNestedType(s);
                if (t1!=null)
                {
                    ec=10;
                }
                if (lst!=(void*)0) 
                {
                    *lst=SaveObject(t1);
                }
            }
        }
        catch(Exception )
        {
        }
        return ec;
    }


    /// <summary>
    /// Reads the property that Utils.FindDefaultProperty names for t and puts its value into
    /// lp-&gt;var. With no such property, 0 is returned and lp-&gt;var is left as it was; failures
    /// return ReturnException's code.
    /// </summary>
    internal static unsafe int _GetDefaultProperty(sTelsalinInterfaces* sdyalog, object o, System.Type t, LOCALP* lp)
    {
        string pname = Utils.FindDefaultProperty(t);
        try
        {
            if (pname != null)
            {
                PropertyInfo pi = t.GetProperty(pname);
                if (pi != null)
                {
                    Object ov=pi.GetValue(o, null);
                    lp->var = ObjectToPock(sdyalog, ov);
                }
            }
        }
        catch (Exception e)
        { return ReturnException(sdyalog, e); }
        return 0;
     }

    /// <summary>
    /// Converts lp-&gt;var to an object and assigns it to t's default property. The
    /// missing-property and error cases behave as in the getter.
    /// </summary>
    internal static unsafe int _SetDefaultProperty(sTelsalinInterfaces* sdyalog, object o, System.Type t, LOCALP* lp)
    {
        string pname = Utils.FindDefaultProperty(t);
        try
        {
            if (pname != null)
            {
                PropertyInfo pi = t.GetProperty(pname);
                if (pi != null)
                {
                    Object ov=PockToObject(sdyalog, lp->var);
                    pi.SetValue(o, ov, null);
                }
            }
        }
        catch (Exception e)
        { return ReturnException(sdyalog, e); }
        return 0;
    }

    internal static unsafe int InitBridge(int sdyalog,char *name,void **idomain)
    {
        return _InitBridge(sdyalog,name,idomain);
    }

    /// <summary>
    /// Unloads the saved AppDomain, deletes its handle and zeroes *domain, returning 1. If the
    /// handle is empty or the unload throws, the result is 0; after a throw the handle is kept.
    /// </summary>
    internal static unsafe int BinAppDomain(int* sdyalog,void **domain)
    {
        int r=0;

        if ((*domain)!=(void*)0)
        {
            try
            {
                AppDomain.Unload((AppDomain)GetSavedObject(*domain));
                DeleteSavedObject(*domain);
                *domain=(void*)0;
                r=1;
            }
            catch(Exception )
            {
            }
        }
        return r;
    }

    internal static  void _InSysError()
    {
        Debugger.Break();
    }

    /// <summary>
    /// Combines two values of the same enum type with a bitwise or and returns 1. FileAccess.Read
    /// (1) with FileAccess.Write (2) gives 3, which is ReadWrite. Any other pair returns 0 so the
    /// operator search can run.
    /// </summary>
    static unsafe int AddEnum(sTelsalinInterfaces* sdyalog, LOCALP* args, void* hl, void* hr, LOCALP* rslt)
    {
       if (hl!=null && hr!=null)
        {
            Type t1,t2;
            Object o1,o2;
            int x;

            o1=GetSavedObject(hl);
            o2=GetSavedObject(hr);
            t1=o1.GetType();
            t2=o2.GetType();
            if (t1.Equals(t2) && t1.IsEnum)
            {
                x=Convert.ToInt32(o2) | Convert.ToInt32(o1);
                Object ox=Enum.ToObject(t1,x);
                rslt->var=ObjectToPock(sdyalog,ox);
                return 1;
            }
        }
        return 0;
    }

    /// <summary>
    /// A null from BinaryOperation means no operator was found and becomes NET_BINARY_OP;
    /// exceptions become ReturnException's code.
    /// </summary>
    static unsafe int RunBinaryOperator(sTelsalinInterfaces* sdyalog, LOCALP* args,
        void* hl, void* hr, LOCALP* rslt, char* name, int fn)
    {
        int ec = 0;
        try
        {
            Object o = BinaryOperation(sdyalog, args, hl, hr, name, fn);
            if (null == o)
            {
                ec = (int)ERRORS.NET_BINARY_OP;
            } else
            {
                rslt->var = ObjectToPock(sdyalog, o);
            }
        }
        catch(Exception e)
        {
            ec = ReturnException(sdyalog,e);
        }
        return ec;
    }

    /// <summary>
    /// Comparisons always produce a bool through the fallback, so the result is converted without a
    /// null test.
    /// </summary>
    static unsafe int RunBoolOperator(sTelsalinInterfaces* sdyalog, LOCALP* args, 
        void* hl, void* hr, LOCALP* rslt, char * name, int fn)
    {
        int ec=0;
        try
        {
            Object o = BinaryOperation(sdyalog,args,hl,hr,name,fn);
            rslt->var=ObjectToPock(sdyalog,o);
        }
        catch(Exception e)
        {
            ec = ReturnException(sdyalog,e);
        }
        return ec;
    }

    /// <summary>
    /// The order must match the character strings in _RunOperator and _RunmOperator: the first six
    /// follow "+-×÷∨∧", the next six "=≠&lt;≤≥&gt;", and the last three "-+~".
    /// </summary>
    static string[] Operators = { "op_Addition", "op_Subtraction", "op_Multiply", "op_Division", "op_BitwiseOr", "op_BitwiseAnd",
        "op_Equality", "op_Inequality", "op_LessThan", "op_LessThanOrEqual", "op_GreaterThanOrEqual", "op_GreaterThan",
        "op_UnaryNegation", "op_UnaryPlus", "op_LogicalNot" };

    // Runs the operator of the APL primitive fn (its character) on the objects hl and hr;
    // ∨ of two values of one enum is their or
    internal static unsafe int _RunOperator(sTelsalinInterfaces* sdyalog, LOCALP* args, void* hl, void* hr, LOCALP* rslt, int fn)
    {
        // For '≤' the index is 9, so op_LessThanOrEqual is used, and since 9 is 6 or more the
        // comparison path runs.
        int i = "+-×÷∨∧=≠<≤≥>".IndexOf((char)fn);
        if (i < 0) return (int)ERRORS.NET_BINARY_OP;
        if (fn == '∨' && AddEnum(sdyalog, args, hl, hr, rslt) != 0) return 0;
        // fixed pins the operator name so its char pointer stays valid while BinaryOperation
        // copies it into a string.
        fixed (char* name = Operators[i])
            return (i < 6) ? RunBinaryOperator(sdyalog, args, hl, hr, rslt, name, fn) : RunBoolOperator(sdyalog, args, hl, hr, rslt, name, fn);
    }

    // The same for the monadic primitive fn of the object hr, its result in args
    internal static unsafe int _RunmOperator(sTelsalinInterfaces* sdyalog, LOCALP* args, void* hr, int fn)
    {
        int i = "-+~".IndexOf((char)fn);
        if (i < 0) return (int)ERRORS.NET_BINARY_OP;
        // '~' has index 2 and so maps to Operators[14], op_LogicalNot. A null left handle makes
        // BinaryOperation use the single operand, and the result goes back into args.
        fixed (char* name = Operators[12 + i])
            return RunBinaryOperator(sdyalog, args, null, hr, args, name, fn);
    }

    /// <summary>
    /// Unwraps only one level, and only when Utils.IsTargetInvocationException accepts the wrapper,
    /// so a reflection call yields the callee's own exception.
    /// </summary>
    static Exception GetInnerException(Exception e)
    {
        if (e.InnerException != null)
        {
            if (Utils.IsTargetInvocationException(e))
            {
                return e.InnerException;
            }
        }
        return e;
    }

    /// <summary>
    /// Returns the code of the first message in the chain that contains one of the two markers, or
    /// 0 when none does. Within one message, the CUTSTACK marker is checked before RESET.
    /// </summary>
    static unsafe int GetDebugErrorCode(Exception e)
    {
        string m;

        if (e!=null)
        {
            do
            {
                m=e.Message;
                if (m.Contains("DEBUG CUTSTACK")) return 32774;
                if (m.Contains("DEBUG RESET")) return 32775;
                e = e.InnerException;
            } while (e != null);
        }
        return 0;
    }

   
    /// <summary>
    /// Records a failed match or invoke in from_apl for MatchError to read.
    /// </summary>
    static unsafe void HandleInvokeException(Exception e, tagNET_FROM_APL *from_apl)
    {
        Exception e2=GetInnerException(e);

        if (Utils.IsThreadAbortException(e2))
        {
            SyncAbortThread(from_apl->idx);
        } else
        {
            int ec=GetDebugErrorCode(e2);
            
            // A debug code goes into el_code alone. Otherwise the exception is saved into result
            // with el_code ECNET, so result holds an exception rather than a value whenever
            // el_code is ECNET.
            if (ec!=0)
            {
                from_apl->el_code=ec;
            } else
            {
                from_apl->result=SaveObject(e2);
                from_apl->el_code=(int)ERRORS.ECNET;
            }
        }
    }

    // Makes the delegates the interpreter calls, in their own AppDomain when
    // a name is given (its handle goes to *idomain), and returns their thunks
    internal static unsafe int _InitBridge(int sdyalog,char *name,void **idomain)
    {
        ToTelsalinDelegates d;

        // An empty name counts as no name.
        if (name!=null && *name!=0)
        {
            // The delegates object is created inside the new domain and reached through a proxy.
            // The interface pointer is passed to it as an int through SetThunks rather than to its
            // constructor.
            AppDomain domain=AppDomain.CreateDomain(new string(name),null,AppDomain.CurrentDomain.SetupInformation);
            *idomain=SaveObject(domain);
            d=(ToTelsalinDelegates)domain.CreateInstanceAndUnwrap(typeof(ToTelsalinDelegates).Assembly.FullName,typeof(ToTelsalinDelegates).FullName);
            d.SetThunks(sdyalog);
        } else
        {
            d=new ToTelsalinDelegates((sTelsalinInterfaces*)sdyalog);
        }
        return d.GetThunksAndStick();
    }

    static unsafe void OutputString(sTelsalinInterfaces* sdyalog, int level, int warning, string s)
    {
        // The unmanaged copy is freed as soon as the callback returns, so the interpreter must
        // copy the text rather than keep the pointer. warning is 0 for errors and 1 for warnings.
        char* cp=StringToHGlobal(s);
        ((delegate* unmanaged[Cdecl]<int,int,char*,void>)sdyalog->telsalin->OutputString)(level,warning,cp);
        FreeHGlobal(cp);
    }

    internal static unsafe void OutputStringAsError(sTelsalinInterfaces* sdyalog, int level, string s)
    {
        OutputString(sdyalog,level,0,s);
    }

    internal static unsafe void OutputStringAsWarning(sTelsalinInterfaces* sdyalog, int level, string s)
    {
        OutputString(sdyalog,level,1,s);
    }

    // The folder of the program
    internal static string ExeFilePath()
    {
        // The trailing separator is trimmed so callers can append exactly one.
        return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/','\\');
    }

    // Loads one assembly file (and hands its metadata to the interpreter when read is set);
    // on failure puts the message into ebuf (elen characters with its 0) and returns 0
    internal static unsafe int _LoadAssembly(sTelsalinInterfaces* sdyalog, char* file, int read, char* ebuf, uint elen)
    {
        try
        {
            Assembly a=Assembly.LoadFrom(new String(file));
            if (read!=0) ReadAssembly(sdyalog,a);
            return 1;
        }
        catch(Exception e)
        {
            string msg=GetInnerException(e).Message;
            // The message is cut to elen-1 characters so it fits with its 0. With elen 8, a
            // message of 20 characters leaves 7 in ebuf; with elen 0, ebuf is not written.
            if (elen!=0) StringToBuf(msg.Substring(0,Math.Min(msg.Length,(int)elen-1)),ebuf);
        }
        return 0;
    }

    // The names of the members of the object or type, as a vector of names;
    // nested types too when classes is set, and non-public members when NonPublic is
    internal static unsafe Pocket* _GetMembers(sTelsalinInterfaces* sdyalog, void* handle, void* type, int classes, int NonPublic, char* cp)
    {
        List<string> names=new List<string>();
        MemberTypes mt=MemberTypes.Field|MemberTypes.Property|MemberTypes.Method|MemberTypes.Event;
        // FlattenHierarchy adds inherited static members to the instance and static members of the
        // type itself.
        BindingFlags bf=BindingFlags.Public|BindingFlags.Instance|BindingFlags.Static|BindingFlags.FlattenHierarchy;

        if (classes!=0) mt|=MemberTypes.NestedType;
        if (NonPublic!=0) bf|=BindingFlags.NonPublic;
        AssemblyMetaDataCache.GetMembers(GetSavedType(GetSavedObject(handle),type),mt,bf,new String(cp),names);
        // An ordinal sort orders by character code, so names starting with capitals come before
        // those starting with lower-case letters.
        names.Sort(StringComparer.Ordinal);
        return ObjectToPock(sdyalog,names.ToArray());
    }

    // The namespaces and types of the cache whose names start with cp, taken as it is and
    // within each of the namespaces quns lists (separated by ';'), named as they were sought
    internal static unsafe Pocket* _SenseSearch(sTelsalinInterfaces* sdyalog, void* ac, char* quns, char* cp)
    {
        List<string> names=new List<string>();
        string s=new String(cp);

        foreach (string ns in new String(quns).Split(';'))
        {
            List<string> found=new List<string>();
            // The empty namespace, which a trailing ';' also produces, searches the text as given.
            // Otherwise the namespace and a dot are prefixed for the search and stripped from each
            // match, so with "System" a match System.Console comes back as Console.
            string prefix=(ns.Length==0)? ns : ns+".";
            ((AssemblyCache)GetSavedObject(ac)).SearchPartialMatch(prefix+s,found);
            // A name found under several namespaces is kept once.
            foreach (string f in found)
                if (!names.Contains(f.Substring(prefix.Length))) names.Add(f.Substring(prefix.Length));
        }
        names.Sort(StringComparer.Ordinal);
        return ObjectToPock(sdyalog,names.ToArray());
    }

    // The class tree of the object or type into rslt: for the type and each of its base
    // classes, a vector of that class and the interfaces it adds to those of its base
    internal static unsafe int _GetClassTree(sTelsalinInterfaces* sdyalog, void* handle, void* type, LOCALP* rslt)
    {
        List<Type[]> tree=new List<Type[]>();

        for (Type t=GetSavedType(GetSavedObject(handle),type); t!=null; t=t.BaseType)
        {
            // The loop starts from the type and moves up to the root, so the first entry is the
            // type itself. For each class, its base's interfaces, or none at the root, are
            // compared with its own interfaces.
            tree.Add(TypeUnion(new Type[]{t},TypeDifference((t.BaseType==null)? Type.EmptyTypes : t.BaseType.GetInterfaces(),t.GetInterfaces())));
        }
        rslt->var=ObjectToPock(sdyalog,tree.ToArray());
        return 1;
    }

    internal static unsafe void* _Load(sTelsalinInterfaces* sdyalog, void* ac, char* name, void* type, LOCALP* args, ThreadMap* map)
    {
        tagNET_FROM_APL from_apl=new tagNET_FROM_APL();

        from_apl.args=args;
        from_apl.idx=map;
        try
        {
            // The type is the saved one when a handle is given, otherwise the name looked up in
            // the cache. Its public constructors are then matched and invoked as methods would be.
            Type t=(type!=(void*)0) ? GetSavedType(null,type) : _IsType(ac,name);
            _FindMethodMatch(sdyalog,&from_apl,t.GetConstructors());
        }
        catch(Exception e)
        {
            HandleInvokeException(e,&from_apl);
        }
        // Returns the saved new object, or null after MatchError has passed the failure on.
        return (MatchError(sdyalog,&from_apl,map)==0) ? from_apl.result : (void*)0;
    }

    internal static unsafe int _CallMethod(sTelsalinInterfaces* sdyalog, void* handle, void* methods, LOCALP* args, int baseref, ThreadMap* map)
    {
        tagNET_FROM_APL from_apl=new tagNET_FROM_APL();
        int ec;

        from_apl.scanner=handle;
        from_apl.args=args;
        // A nonzero baseref makes _InvokeMethodMatch call the $BASE method instead.
        from_apl.nbase=baseref;
        from_apl.idx=map;
        try
        {
            _FindMethodMatch(sdyalog,&from_apl,Methods(GetSavedObject(methods)));
        }
        catch(Exception e)
        {
            HandleInvokeException(e,&from_apl);
        }
        // On success the result handle is deleted and its object converted into args->var.
        ec=MatchError(sdyalog,&from_apl,map);
        if (ec==0)
            args->var=ObjectToPock(sdyalog,DeleteSavedObject(from_apl.result));
        return ec;
    }

    internal static unsafe int _GetProperty(sTelsalinInterfaces* sdyalog, void* handle, void* method, LOCALP* args, ThreadMap* map)
    {
        try
        {
            // The getters of the saved property list are matched against args like overloads,
            // which covers indexed properties; the value returned replaces args->var.
            args->var=ObjectToPock(sdyalog,InvokeMatch(sdyalog,Accessors(method,false),GetSavedObject(handle),args));
        }
        catch(Exception e)
        {
            return MapException(sdyalog,map,e);
        }
        return 0;
    }

    internal static unsafe int _SetProperty(sTelsalinInterfaces* sdyalog, void* handle, void* method, LOCALP* args, ThreadMap* map, int indexable)
    {
        try
        {
            Object o=GetSavedObject(handle);
            // Indexed properties match and call their setters with the arguments. A plain property
            // takes the first entry of the list and converts the value to its type.
            if (indexable!=0)
            {
                InvokeMatch(sdyalog,Accessors(method,true),o,args);
            } else
            {
                PropertyInfo pi=(PropertyInfo)((MemberInfo[])GetSavedObject(method))[0];
                pi.SetValue(o,PockToType(sdyalog,args->var,-1,pi.PropertyType),null);
            }
        }
        catch(Exception e)
        {
            return MapException(sdyalog,map,e);
        }
        return 0;
    }

    internal static unsafe int _GetField(sTelsalinInterfaces* sdyalog, void* handle, void* method, LOCALP* args, ThreadMap* map)
    {
        try
        {
            // Reads the first field of the saved list; for a static field the object is not
            // needed.
            FieldInfo fi=(FieldInfo)((MemberInfo[])GetSavedObject(method))[0];
            args->var=ObjectToPock(sdyalog,fi.GetValue(GetSavedObject(handle)));
        }
        catch(Exception e)
        {
            return MapException(sdyalog,map,e);
        }
        return 0;
    }

    internal static unsafe int _FindPropMatch(sTelsalinInterfaces* sdyalog, tagNET_FROM_APL* from_apl)
    {
        int i=-1;
        try
        {
            // Matching failures are recorded in from_apl by MatchArgs itself. The outer catch
            // covers the member list not converting to methods.
            i=MatchArgs(sdyalog,from_apl,Methods(GetSavedObject(from_apl->methods)));
        }
        catch(Exception e)
        {
            HandleInvokeException(e,from_apl);
        }
        // Returns the chosen index, or -1 without invoking anything.
        if (i>=0)
            _InvokePropMatch(sdyalog,from_apl);
        return i;
    }

    internal static unsafe int _FindMethodMatch(sTelsalinInterfaces* sdyalog, tagNET_FROM_APL* from_apl, MethodBase[] methods)
    {
        int i=MatchArgs(sdyalog,from_apl,methods);

        if (i>=0)
        {
            // A zero TypeId invokes the match at once.
            if (from_apl->TypeId==(void*)0)
            {
                _InvokeMethodMatch(sdyalog,from_apl,methods[i]);
            } else
            {
                // a base constructor: CallBaseConstructor invokes it with these arguments
                from_apl->ArgsId=from_apl->args;
                // After the move, args no longer holds the argument handle, so nothing else
                // releases it.
                from_apl->args=(void*)0;
            }
        }
        return i;
    }

    // Chooses the overload of methods that the APL arguments (the LOCALP in from_apl->args) fit
    // best, and replaces them by its coerced arguments and the ByRefs given for its ref and out
    // parameters; -1 and the error in from_apl when none fits
    static unsafe int MatchArgs(sTelsalinInterfaces* sdyalog, tagNET_FROM_APL* from_apl, MethodBase[] methods)
    {
        int i=-1;
        try
        {
            LOCALP* args=(LOCALP*)from_apl->args;
            // Match throws when no overload fits. Every failure here goes to HandleInvokeException
            // and leaves i at -1, because i is set only after every step has succeeded.
            int m=Match(sdyalog,methods,args);
            Object[] inargs=CoerceParameters(sdyalog,methods[m],args);
            ParameterInfo[] pib=methods[m].GetParameters();
            ByRef[] brefs=new ByRef[inargs.Length];

            // Slots for non-ref parameters stay null in brefs, so brefs lines up with the
            // parameters by index.
            for (int k=0;k<inargs.Length;k++)
            {
                if (pib[k].ParameterType.IsByRef && (brefs[k]=ByRef.Convert(inargs[k]))!=null)
                {
                    Type et=pib[k].ParameterType.GetElementType();
                    // The ByRef's value is passed in place of the ByRef itself, converted when it
                    // doesn't fit the element type. A boxed double 3.0 for a ref int parameter
                    // becomes 3.
                    inargs[k]=(brefs[k].Value==null || et.IsInstanceOfType(brefs[k].Value)) ? brefs[k].Value : Convert.ChangeType(brefs[k].Value,et);
                }
            }
            // from_apl->args held the LOCALP pointer until now. From here it holds the handle of
            // the coerced object array that the invoke methods consume.
            from_apl->args=SaveObject(inargs);
            from_apl->byrefs=SaveObject(brefs);
            from_apl->me_idx=from_apl->selected_method_index=i=m;
        }
        catch(Exception e)
        {
            HandleInvokeException(e,from_apl);
        }
        return i;
    }

    // The index of the overload the APL arguments fit best; an exception when none does
    static unsafe int Match(sTelsalinInterfaces* sdyalog, MethodBase[] methods, LOCALP* args)
    {
        // When FindMatch finds no overload, MissingMethodException names the first method's
        // declaring type and name.
        int i=FindMatch(sdyalog,methods,args,1);

        if (i<0)
            throw new MissingMethodException(methods[0].DeclaringType.FullName,methods[0].Name);
        return i;
    }

    static unsafe Object InvokeMatch(sTelsalinInterfaces* sdyalog, MethodBase[] methods, Object o, LOCALP* args)
    {
        // The coerced arguments go straight to Invoke, so ref and out values are not copied back
        // here.
        int i=Match(sdyalog,methods,args);

        return methods[i].Invoke(o,CoerceParameters(sdyalog,methods[i],args));
    }

    // The methods of a member list (IsMember's lists are MemberInfo[])
    static MethodBase[] Methods(Object o)
    {
        // Every entry must be a method or constructor; a field or property in the list makes the
        // cast throw.
        return Array.ConvertAll((MemberInfo[])o,m=>(MethodBase)m);
    }

    // The get or set accessors of a list of properties
    static unsafe MethodBase[] Accessors(void* method, bool set)
    {
        // GetGetMethod and GetSetMethod are called with true, so non-public accessors are included
        // too.
        return Array.ConvertAll((MemberInfo[])GetSavedObject(method),
                                m=>(MethodBase)(set ? ((PropertyInfo)m).GetSetMethod(true) : ((PropertyInfo)m).GetGetMethod(true)));
    }

    // Hands the exception of a failed match or call to the interpreter, or to the thread's map
    static unsafe int MatchError(sTelsalinInterfaces* sdyalog, tagNET_FROM_APL* from_apl, ThreadMap* map)
    {
        // Any code other than ECNET, including 0 for success and the debug codes, is returned
        // unchanged.
        if (from_apl->el_code!=(int)ERRORS.ECNET)
            return from_apl->el_code;
        // With ECNET, result holds the saved exception. It is deleted, the field is cleared, and
        // the exception is handed on.
        Exception e=(Exception)DeleteSavedObject(from_apl->result);
        from_apl->result=(void*)0;
        return MapException(sdyalog,map,e);
    }

    /// <summary>
    /// Unwraps the exception first. Without a map it returns ReturnException's code; with one it
    /// reports to the thread and returns 0.
    /// </summary>
    static unsafe int MapException(sTelsalinInterfaces* sdyalog, ThreadMap* map, Exception e1)
    {
        Exception e=GetInnerException(e1);

        if (map==null)
            return ReturnException(sdyalog,e);
        if (Utils.IsThreadAbortException(e))
            SyncAbortThread(map);
        else
            SetRequestException(map,e);
        return 0;
    }

    /// <summary>
    /// Returns a handle to the public constructors, and in *flags whether any takes no arguments
    /// (NET_INVOKE) and whether any takes some (NET_SETARGS).
    /// </summary>
    internal static unsafe void* _GetConstructors(void* type, int* flags)
    {
        ConstructorInfo[] cons=GetSavedType(null,type).GetConstructors();

        // NET_INVOKE: one takes no arguments; NET_SETARGS: one takes some
        *flags=0;
        // For constructors () and (int), both flags are set.
        foreach (ConstructorInfo c in cons)
            *flags|=(int)((c.GetParameters().Length==0) ? ScanFlags.NET_INVOKE : ScanFlags.NET_SETARGS);
        return SaveObject(cons);
    }

    internal static unsafe void* _Cast(sTelsalinInterfaces* sdyalog, int code, void* type, void* handle, LOCALP* args)
    {
        try
        {
            Type t=GetSavedType(null,type);
            // An existing object is checked as it is. Otherwise the APL value is first converted
            // to the target type.
            Object o=(handle!=(void*)0) ? GetSavedObject(handle) : PockToType(sdyalog,args->var,-1,t);

            // An object that isn't an instance of the type throws, which reports the failure
            // through ReturnException and returns null.
            if (!t.IsInstanceOfType(o))
                throw new InvalidCastException();
            return SaveObject(o);
        }
        catch(Exception e)
        {
            ReturnException(sdyalog,e);
        }
        return (void*)0;
    }

    /// <summary>
    /// Hands the unwrapped exception to the interpreter through its SetException callback and
    /// returns ECNET. A debug code is returned instead, without calling the callback.
    /// </summary>
    internal static unsafe int ReturnException(sTelsalinInterfaces* sdyalog, Exception e)
    {
        Exception e2=GetInnerException(e);
        int ec=GetDebugErrorCode(e2);

        if (ec==0)
        {
            ((delegate* unmanaged[Cdecl]<void*,void>)sdyalog->telsalin->SetException)(SaveObject(e2));
            ec=(int)ERRORS.ECNET;
        }
        return ec;
    }

    // The operator name of the objects hl and hr (hr alone when hl is null); with no such
    // operator, a comparison fn compares them by Equals or IComparable, others give null
    internal static unsafe object BinaryOperation(sTelsalinInterfaces* sdyalog, LOCALP* args, void* hl, void* hr, char* name, int fn)
    {
        // The left operand comes first when present, so its type's operators are tried before
        // those of the right operand.
        Object[] o = (hl == null) ? new Object[] { GetSavedObject(hr) } : new Object[] { GetSavedObject(hl), GetSavedObject(hr) };
        Type[] types = Type.GetTypeArray(o);
        string s = new string(name);

        foreach (Type t in types)
        {
            // Looks for a public static method of that name declared for the operand types; the
            // first one found is invoked with the operands.
            MethodInfo mi = t.GetMethod(s, BindingFlags.Static | BindingFlags.Public, null, types, null);
            if (mi != null) return mi.Invoke(null, o);
        }
        // Equality uses the static Object.Equals, so two nulls are equal and different types
        // compare unequal.
        if (fn == '=' || fn == '≠') return Equals(o[0], o[1]) == (fn == '=');
        int i = "<≤≥>".IndexOf((char)fn);
        if (i < 0) return null;
        // A left operand that isn't IComparable makes the cast throw, which callers turn into an
        // error code.
        int c = ((IComparable)o[0]).CompareTo(o[1]);
        // i is 0 to 3 for <, ≤, ≥ and >. The tests work out to c<0, c<1 (that is, c≤0), c>-1 (that
        // is, c≥0) and c>0.
        return (i < 2) ? c < i : c > i - 3;
    }
};
