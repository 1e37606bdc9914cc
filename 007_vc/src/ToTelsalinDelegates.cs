/*
 * Exposes entry points for the native interpreter, most of which forward straight to Module1 after
 * turning saved-object handles into objects or types. SetThunks binds a delegate to each public
 * method named by a field of delegates_DotNetFns. It keeps the delegates in Fns and writes their
 * native function pointers into a table allocated with the interpreter's own allocator. thunks
 * holds that table's address and is what GetThunks returns. Free releases the table only when this
 * instance allocated it, and the failed flag limits LoadAssemblies to showing one exception until
 * Init clears it.
 */
using System;
using System.Collections;
using System.Reflection;
using TelsalinNet;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;

public partial class ToTelsalinDelegates : MarshalByRefObject
{
	/// <summary>
	/// Keeps the bound delegates referenced while their function pointers in the thunks table are
	/// in use; Free replaces it with an empty struct.
	/// </summary>
	public delegates_DotNetFns Fns;
	public int thunks;					// handle to _SAVED_ bridge delagates
	public int failed;					// we don't want exceptions to stack

	/// <summary>
	/// Set only by SetThunks. Free reaches the interpreter's allocator through it, so null here
	/// means this instance did not allocate the table.
	/// </summary>
	public unsafe sTelsalinInterfaces *_sdyalog;

	////////////////////// START NEW STUFF COMMON TO 2012 and UNICODE BRIDGES

	public int GetThunks() { return(thunks);}
	
	/// <summary>
	/// Registers this instance through Module1.SaveObject, ignoring the returned handle, then
	/// returns the table address, which is 0 until SetThunks or the int constructor sets it.
	/// </summary>
	public unsafe int GetThunksAndStick() {	// don't call ToTelsalin.GetThunks - it crashes the CLR!
		Module1.SaveObject(this); 
		return GetThunks();
	}

	/// <summary>
	/// Resets state without freeing anything, so running it after SetThunks discards the table
	/// address; each constructor calls it first.
	/// </summary>
	public unsafe void Init() {
		failed=0;
		_sdyalog=null;
		thunks=0;
	}
	
	public void WinForms_InitInDomain() { Module1.WinForms_Init(); }

	public ToTelsalinDelegates() { Init(); }
	
	/// <summary>
	/// Adopts a table built elsewhere; _sdyalog stays null, which is what keeps Free from releasing
	/// it.
	/// </summary>
	public ToTelsalinDelegates(int ptrs) { Init(); thunks=ptrs; }
	
	public unsafe ToTelsalinDelegates(sTelsalinInterfaces *sdyalog) {
		Init();
		SetThunks(sdyalog);
	}

	public unsafe int CallBaseConstructor (sTelsalinInterfaces* sdyalog, void* handle, void* type, Pocket** args) {
		return(Module1._CallBaseConstructor(sdyalog, handle, type, args));
	}

	public unsafe void* GetConstructors (sTelsalinInterfaces* sdyalog, void* type, int *flags) {
		return(Module1._GetConstructors(type, flags));
	}

	public unsafe void* Load (sTelsalinInterfaces* sdyalog, void* ac, char *name, void* type, LOCALP *Args) {
		return(Module1._Load (sdyalog, ac, name, type, Args, null));
	}
	public unsafe int CallMethod (sTelsalinInterfaces* sdyalog, void* handle, void* methods, LOCALP *args, int baseref) {
		return(Module1._CallMethod(sdyalog, handle, methods, args, baseref, null));
	}

	public unsafe int GetProperty (sTelsalinInterfaces* sdyalog, void* handle, void* method, LOCALP* args) {
		return(Module1._GetProperty(sdyalog, handle, method, args, null));
	}

	public unsafe int SetProperty (sTelsalinInterfaces* sdyalog, void *handle, void* method, LOCALP* args, int indexable) {
		return(Module1._SetProperty(sdyalog, handle, method, args, null, indexable));
	}

	public unsafe int GetField (sTelsalinInterfaces* sdyalog, void *handle, void *method, LOCALP *args) {
		return(Module1._GetField(sdyalog, handle, method, args, null));
	}

	public unsafe int SetField (sTelsalinInterfaces* sdyalog, void *handle, void* method, LOCALP* args) {
		return(Module1._SetField(sdyalog, handle, method, args, null));
	}

	public unsafe int SetEventHandler (sTelsalinInterfaces *sdyalog, void *handle, int idx, void *events, int inst, int cls, char *name, char *fn) {
		Type objType;
		// Only a missing target object returns 0. A missing events handle, or one that does not
		// hold a Hashtable, is passed on as null.
		object obj=Module1.GetSavedObject(handle);
		Hashtable eHash=Module1.GetSavedObject(events) as Hashtable;
		
		if (obj != null) {
			objType=obj.GetType();
			return (Module1._SetEventHandler(sdyalog, objType, obj, idx, eHash, inst, cls, name, fn));
		} else {
			return(0);
		}
	}

	public unsafe int IsMember (sTelsalinInterfaces *sdyalog, void *handle, void* type, char *name, int *fnsyn, void** list, int flags) {
		Type objType;
		object obj=Module1.GetSavedObject(handle);
		// A null type returns 0 before Module1._IsMember is reached.
		objType=Module1.GetSavedType(obj,type);
	
		if (objType==null)
			return(0); //null = error(?)
			
		return(Module1._IsMember(objType,obj,name,fnsyn,list,flags));
	}

	/// <summary>
	/// Returns bit flags for the named public method: 1 means found, 2 means it takes parameters, 4
	/// means it returns a non-void value. For example, int Count() gives 1|4 = 5, void Add(object)
	/// gives 1|2 = 3, and an absent name gives 0. The type handle must resolve to a Type, and a
	/// name with several overloads makes GetMethod throw AmbiguousMatchException.
	/// </summary>
	public unsafe int IsInterfaceMethod(sTelsalinInterfaces* sdyalog, void* type, char* name) {
		Type typ=Module1.GetSavedObject(type) as Type;
		// IMethodProperties
		int rslt=0;

		String s=new String(name);
		MethodInfo m=typ.GetMethod(s);
		if (m!=null)
		{
			Type t=m.ReturnType;

			rslt =((m.GetParameters().Length==0)? 0:2) | 1; 
			
			rslt |= ((t==null)||Utils.IsVoid(t))?0:4;
		}
		return(rslt);
	}

	public unsafe int NameIsEvent(sTelsalinInterfaces *sdyalog, void *handle, void *type, char *name) {
		object obj=Module1.GetSavedObject(handle);

		if (obj!=null) {
			return(Module1._IsEvent(Module1.GetSavedType(obj, type), name));
		}
		return(0);
	}

	/// <summary>
	/// Bit 1 marks an interface and bit 2 a sealed type, so a sealed class gives 2 and a type that
	/// is neither gives 0. The cast throws if the handle holds something other than a Type, while a
	/// null lookup gives 0.
	/// </summary>
	public unsafe uint GetTypeFlags (sTelsalinInterfaces *sdyalog, void *handle) {
		uint rslt=0;
		Type type=(Type)Module1.GetSavedObject(handle);
		if (type!=null) {
			if (type.IsInterface) rslt|=1;
			if (type.IsSealed)    rslt|=2;
		}
		return(rslt);
	}

	public unsafe void * GetTypeBuilder (sTelsalinInterfaces *sdyalog, void *handle)
	{
		return(Module1.SaveObject(Module1._GetTypeBuilder(handle)));
	}

	public unsafe int Destroy (void *handle, int dispose) { return(Module1._Destroy(handle, dispose)); }

	public unsafe int GetDesc (sTelsalinInterfaces *sdyalog, void *handle, void *type, char *cp, int len, int full) { 
		return(Module1._GetDesc(handle, type, cp, len, full));
	}

	/// <summary>
	/// The new handle is written, as an int, only when the caller passed a slot and the type was
	/// found; otherwise *handle is left as it was and only the 1 or 0 result tells the outcome.
	/// </summary>
	public unsafe int IsType (sTelsalinInterfaces *sdyalog, void *ac, char *cp, void** handle) {
		Type t=Module1._IsType(ac,cp);
		
		if (handle!=null) {
			if (t!=null) *(int *)handle=(int)Module1.SaveObject(t);
		}
		return((t!=null)? 1: 0);
	}

	public unsafe int _ToString (sTelsalinInterfaces *sdyalog, void *handle, void *type, LOCALP* lp) {
		return(Module1.__ToString(sdyalog, handle, type, lp));
	}

	public unsafe void* CreateTelsalinException(sTelsalinInterfaces *sdyalog, int error, char* msg, char* stack, char* source) {
		return(Module1._CreateTelsalinException(error, msg, stack, source));
	}

	public unsafe void* CreateException(sTelsalinInterfaces *sdyalog, LOCALP* lp) {
		return(Module1._CreateException(lp));
	}

	/// <summary>
	/// Reports 1 once Module1._BridgeStop returns; an exception from it reaches the caller.
	/// </summary>
	public unsafe int BridgeStop(sTelsalinInterfaces* sdyalog) {
		Module1._BridgeStop();
		return(1);
	}

	public unsafe int LoadAssembly(sTelsalinInterfaces *sdyalog, char *file, int read, char *ebuf, uint elen) {
		return(Module1._LoadAssembly (sdyalog, file, read, ebuf, elen));
	}

	/// <summary>
	/// An exception yields null. It is shown only while failed is 0, and failed then stays 1 until
	/// Init runs, so later failures return null silently.
	/// </summary>
	public unsafe void* LoadAssemblies(sTelsalinInterfaces* sdyalog, void* domain, void* ac, char* names) {
		void *rslt=null;
		try {

			rslt=Module1._LoadAssemblies (sdyalog, domain, ac, names);

		} catch (Exception e) {
		
			if (failed==0) {
				Module1._DisplayException(sdyalog,e,0);
				failed=1;
			}
		}
		return(rslt);
	}

	public unsafe void* Cast (sTelsalinInterfaces *sdyalog, int code, void *type, void *handle, LOCALP *args) {
		return(Module1._Cast (sdyalog, code, type, handle, args));
	}

	/// <summary>
	/// A handle that does not hold an Exception is passed on as null.
	/// </summary>
	public unsafe int DisplayException (sTelsalinInterfaces *sdyalog, void *handle, int debug) {
		Module1._DisplayException(sdyalog, Module1.GetSavedObject(handle) as Exception, debug);
		return(1);
	}

	public unsafe bool IsNamespace (sTelsalinInterfaces *sdyalog, void *ac, char *name) {
		return (Module1._IsNamespace(sdyalog, ac, name));
	}

	public unsafe int IsTypeOrNamespace(sTelsalinInterfaces *sdyalog, char* list) {
		string s=new String(list);
		return (Module1._IsTypeOrNamespace(s));
	}

	public unsafe int Compact(sTelsalinInterfaces *sdyalog) {
		return (Module1._Compact());
	}

	public unsafe int ListAllMetaData(sTelsalinInterfaces *sdyalog) {
		return(Module1._ListAllMetaData(sdyalog));
	}

	public unsafe int InstallMetaDataForType(sTelsalinInterfaces *sdyalog, char* type) {
		string t=new String(type);
		return(Module1._InstallMetaDataForType(sdyalog, t));
	}

	public unsafe int Equality(sTelsalinInterfaces *sdyalog, void* id1, void* id2) {
		return(Module1._Equality(id1, id2));
	}

	public unsafe Pocket* ReadUnicodeFile(sTelsalinInterfaces *sdyalog, char* file, int bytes_to_read) {
		string f=new String(file);
		return (Module1._ReadUnicodeFile(sdyalog, f, bytes_to_read));
	}

	public unsafe void *DupHandle(sTelsalinInterfaces *sdyalog, void *handle) {
		return (Module1.DupSavedObject(handle));
	}

	public unsafe int InSysError(sTelsalinInterfaces *sdyalog, int code, int err) {
		Module1._InSysError();
		return(1);
	}

	public unsafe int Break(sTelsalinInterfaces *sdyalog, char *str) {
		System.Diagnostics.Debugger.Break();
		return(1);
	}

	public unsafe int SortRefArray(sTelsalinInterfaces *sdyalog, void **handles, uint len, int up) {
		return(Module1._SortRefArray(sdyalog, handles, len, up));
	}

	public unsafe int InUse(void *handle) {
		return (int)Module1.IsAllocated(handle);
	}

	public unsafe void* NewWorkspace (sTelsalinInterfaces *sdyalog, tagDYALOGWORKSPACEINFO *info, int ptrs) {
		return(Module1._NewWorkspace(sdyalog, info, ptrs));
	}

	public unsafe int EmitFunction (sTelsalinInterfaces *sdyalog, void *ws, void *ns, LOCALP *Fn) {
		return(Module1._EmitFunction(ws, ns, Fn));
	}

	public unsafe int EmitField (sTelsalinInterfaces *sdyalog, void *ws, void *ns, LOCALP *fld, uint flags) {
		return(Module1._EmitField(ws, ns, fld, flags));
	}

	public unsafe int EmitEvent (sTelsalinInterfaces* sdyalog, void *ws, void *ns, LOCALP *evt) {
		return(Module1._EmitEvent(ws, ns, evt));
	}

	public unsafe int RaiseEvent(sTelsalinInterfaces *sdyalog, void *handle, char *name, LOCALP *args) {
		return(Module1._RaiseEvent(sdyalog, handle, name, args));
	}

	public unsafe int GetEventArgs(sTelsalinInterfaces *sdyalog, void* handle, char *name, LOCALP *args, void** iargs, void** imethod) {
		return(Module1._GetEventArgs(sdyalog, handle, name, args, iargs, imethod));
	}

	public unsafe void *NewNamespace(sTelsalinInterfaces *sdyalog, void *hWS, void *hNS, LOCALP *Class, int id, 
		char *name, char *__base, char *ints, char *file, void *asms, int dbg) {
		return(Module1._NewNamespace(hWS, hNS, Class, id, name, __base, ints, file, asms, dbg));
	}

	public unsafe void *FinalizeWorkspace(sTelsalinInterfaces *sdyalog, void *hEmit, char *name, char *resource, char *wsid) {
		return(Module1._FinalizeWorkspace(hEmit, name, resource, wsid));
	}

	public unsafe int FinalizeNamespace(sTelsalinInterfaces *sdyalog, void *hEmit) {
		return(Module1._FinalizeNamespace(hEmit));
	}

	/// <summary>
	/// Deletes only the saved-object entry for the emit handle; no finalize step runs here.
	/// </summary>
	public unsafe void EmitDestroy(sTelsalinInterfaces *sdyalog, void *hEmit) {
		Module1.DeleteSavedObject(hEmit);
	}

	public unsafe void *EnumeratorCreate(sTelsalinInterfaces *sdyalog, void *handle) {
		return(Module1._EnumeratorCreate(handle));
	}

	public unsafe int EnumeratorGetNext(sTelsalinInterfaces *sdyalog, void *handle, LOCALP *lp) {
		return(Module1._EnumeratorGetNext(sdyalog, handle, lp));
	}

	public unsafe int EnumeratorGetAll(sTelsalinInterfaces *sdyalog, void *handle, LOCALP *lp) {
		return(Module1._EnumeratorGetAll(sdyalog, handle, lp));
	}

	/// <summary>
	/// Does no work and always returns 0.
	/// </summary>
	public unsafe int _Sync(sTelsalinInterfaces* sdyalog, void* s) {
		return(0);
	}

	public unsafe void *GetBaseImplementation(sTelsalinInterfaces *sdyalog, void *handle, void *type) {
		return(Module1._GetBaseImplementation(sdyalog, handle, type));
	}

	public unsafe int ClearAppDomain(sTelsalinInterfaces *sdyalog) {
		Module1._EmitClearAppDomain();
		return(1);
	}

	public unsafe Pocket* GetNthStackSection(sTelsalinInterfaces *sdyalog, int n) {
		return Module1._GetNthStackSection(sdyalog, n);
	}

	/// <summary>
	/// The conversion must come first, because the object is fetched through the very handle that a
	/// non-zero destroy then deletes.
	/// </summary>
	public unsafe Pocket *delObjectToPock(sTelsalinInterfaces *sdyalog, void *handle, int destroy)
	{
		Pocket *rslt=Module1.ObjectToPock(sdyalog, Module1.GetSavedObject(handle));
		if (destroy!=0) Module1.DeleteSavedObject(handle);
		return rslt;
	}

	public unsafe int FindMethodMatch(sTelsalinInterfaces *sdyalog, tagNET_FROM_APL *from_apl) {
		return Module1._FindMethodMatch(sdyalog, from_apl);
	}

	public unsafe int FindBaseConstructorMatch(sTelsalinInterfaces *sdyalog, tagNET_FROM_APL *from_apl) {
		return Module1._FindBaseConstructorMatch(sdyalog, from_apl);
	}

	public unsafe int FindPropMatch(sTelsalinInterfaces *sdyalog, tagNET_FROM_APL *from_apl) {
		return Module1._FindPropMatch(sdyalog, from_apl);
	}

	public unsafe int CreateNetThread(sTelsalinInterfaces *sdyalog, void *map) {
		return Module1._CreateNetThread(sdyalog, map);
	}

	public unsafe int AbortNetThread(void *map, int code) {
		return Module1._AbortNetThread(map, code);
	}

	/// <summary>
	/// Environment.Exit ends the process with n as its exit code, so the return is never reached.
	/// </summary>
	public unsafe int ExitApplication(sTelsalinInterfaces *sdyalog, int n) {
		Environment.Exit(n);
		return(0);
	}

	/// <summary>
	/// An events handle that does not hold a Hashtable is passed on as null; the result is always
	/// 1.
	/// </summary>
	public unsafe int RemoveAllEvents (sTelsalinInterfaces *sdyalog, void *handle, void *events) {
		object obj=Module1.GetSavedObject(handle);
		Hashtable eHash=Module1.GetSavedObject(events) as Hashtable;
		Module1._RemoveAllEvents(obj,eHash);
		return(1);
	}

	public unsafe void* GetControlHandle (sTelsalinInterfaces *sdyalog, void *handle) {
		return (void*)Module1.WinFormsGetControlHandle(Module1.GetSavedObject(handle));
	}

	public unsafe Pocket *SenseSearch (sTelsalinInterfaces *sdyalog, void *ac, char *quns, char *cp) {
		return Module1._SenseSearch(sdyalog, ac, quns, cp);
	}

	public unsafe Pocket *GetMembers(sTelsalinInterfaces *sdyalog, void *handle, void *type, int classes, int NonPublic, char *cp) {
		return Module1._GetMembers (sdyalog, handle, type, classes, NonPublic, cp);
	}

	/// <summary>
	/// The object handle is resolved first because GetSavedType takes the object together with the
	/// type handle.
	/// </summary>
	public unsafe int GetDefaultProperty(sTelsalinInterfaces *sdyalog, void *handle, void *type, LOCALP *lp) {
		Type t;
		Object o=Module1.GetSavedObject(handle);
		
		t=Module1.GetSavedType(o,type);
		return(Module1._GetDefaultProperty (sdyalog, o, t, lp));
	}

	public unsafe int SetDefaultProperty(sTelsalinInterfaces *sdyalog, void *handle, void *type, LOCALP *lp) {
		Type t;
		Object o=Module1.GetSavedObject(handle);
		
		t=Module1.GetSavedType(o,type);
		return(Module1._SetDefaultProperty (sdyalog, o, t, lp));
	}

	public unsafe void* FindNetDefaultProp(sTelsalinInterfaces *sdyalog, void *handle, void *type, uint *fnsyn) {
		Type t=Module1.GetSavedType(Module1.GetSavedObject(handle),type);

		return(Module1._FindNetDefaultProp(sdyalog, t, fnsyn));
	}

	public unsafe void *GetMyType(sTelsalinInterfaces *sdyalog, void *ptype, void *ac, char *name) {
		return(Module1._GetMyType(sdyalog, ptype, ac, name));
	}

	public unsafe int GetClassTree(sTelsalinInterfaces *sdyalog, void *handle, void *type, LOCALP *rslt) {
		return(Module1._GetClassTree(sdyalog, handle, type, rslt));
	}

	public unsafe uint GetMemberFlags(sTelsalinInterfaces *sdyalog, void *handle, char *name, uint len) {
		return(Module1._GetMemberFlags(handle, name, len));
	}

	public unsafe uint FindOverrideTargets(sTelsalinInterfaces *sdyalog, void *type, void *asms, LOCALP *Fn) {
		return(Module1._FindOverrideTargets(sdyalog, type, asms, Fn));
	}

	/// <summary>
	/// Does no work and always returns 0.
	/// </summary>
	public int CheckThreadAbort() {
		return(0);
	}

	/// <summary>
	/// Copies exactly 256 chars from u, so u must point to at least 256 characters; TelsalinNet.AV
	/// receives the managed copy.
	/// </summary>
	public unsafe int SetUnicodeTable(char *u) {
		char[] chars=new Char[256];
		int i;
		
		for (i=0;i<256;i++)
			chars[i]=u[i];
			
		TelsalinNet.AV.SetUnicodeTable (chars);
		return 0;
	}

	public unsafe bool ClassImplementsMember (sTelsalinInterfaces *sdyalog, void *cType, void *iType, char *name, uint n_len) {
		return(Module1._ClassImplementsMember(cType,iType,name,n_len)!=0);
	}

	public unsafe void *NetControlLoad (sTelsalinInterfaces *sdyalog, void *ac, char *name, LOCALP *args, void** Inner) {
		return(Module1._NetControlLoad(sdyalog, ac, name, args, Inner));
	}

	public unsafe int NetControlGetIUnknown (sTelsalinInterfaces *sdyalog, void *handle, IUnknown **ptr) {
		return Module1._NetControlGetIUnknown(sdyalog, handle, ptr);
	}

	////////////////////// END NEW STUFF COMMON TO 2012 and UNICODE BRIDGES

	// some v13 functions are now common

	public unsafe int GetDataTableContents(sTelsalinInterfaces *sdyalog, void *handle, LOCALP *data, LOCALP *flags) {
		return Module1._GetDataTableContents(sdyalog, handle, data, flags);
	}

	public unsafe int SetDataTableContents(sTelsalinInterfaces *sdyalog, void *handle, LOCALP *data, LOCALP *flags) {
		return Module1._SetDataTableContents(sdyalog, handle, data, flags);
	}

	// Binds every Fns slot to the method of its name (as del_<name>) and puts their
	// function pointers, in declaration order, into a table in the interpreter's memory
	public unsafe void SetThunks(sTelsalinInterfaces *sdyalog) {
		_sdyalog=sdyalog;
		// The struct is boxed so that FieldInfo.SetValue writes into this one boxed copy; setting
		// fields on an unboxed struct would change only a temporary copy. The box is unboxed back
		// into Fns after the loop.
		object fns=Fns;
		FieldInfo[] slots=typeof(delegates_DotNetFns).GetFields();
		// The block is sized in bytes for one pointer per slot and comes from the interpreter's
		// allocator, called as an unmanaged cdecl function. With the 86 slots of
		// delegates_DotNetFns and 8-byte pointers, that is 688 bytes; Free returns it through the
		// matching Free pointer.
		IntPtr* table=(IntPtr*)((delegate* unmanaged[Cdecl]<int,void*>)sdyalog->memory->Alloc)(slots.Length*sizeof(IntPtr));
		for (int i=0;i<slots.Length;i++) {
			// CreateDelegate picks the instance method whose signature matches the del_ type,
			// which is how overloads such as SetThunks are told apart. If the type or the method
			// is missing it throws, leaving the table partly filled while Fns and thunks keep
			// their earlier values.
			Delegate d=Delegate.CreateDelegate(GetType().Assembly.GetType("del_"+slots[i].Name),this,slots[i].Name);
			slots[i].SetValue(fns,d);
			// The pointer stays valid only while the delegate is alive, which is why each delegate
			// is also stored in its slot.
			table[i]=Marshal.GetFunctionPointerForDelegate(d);
		}
		Fns=(delegates_DotNetFns)fns;
		// The table address is kept as an int; this is the value GetThunks returns.
		thunks=(int)table;
	}

	/// <summary>
	/// Takes the interface pointer as an int and forwards it to the pointer overload.
	/// </summary>
	public unsafe void SetThunks(int idyalog) {
		SetThunks((sTelsalinInterfaces*)idyalog);
	}

	/// <summary>
	/// Whether or not anything was freed, thunks is cleared and Fns emptied, which drops the bound
	/// delegates. A second call frees nothing because thunks is then 0.
	/// </summary>
	public unsafe void Free() {
		if (thunks!=0 && _sdyalog!=null)	// a table handed in (ToTelsalinDelegates(int)) is not ours
			((delegate* unmanaged[Cdecl]<void*,void>)_sdyalog->memory->Free)((void*)thunks);
		thunks=0;
		Fns=new delegates_DotNetFns();
	}

	// The type of that name in the assembly cache, else in any assembly of the domain
	public unsafe void* GetTypeOf(sTelsalinInterfaces *sdyalog, void *ac, char *name) {
		Type t=Module1._IsType(ac,name);
		return(Module1.SaveObject((t!=null)? t : Module1.GetTypeFromCurrentDomain(new String(name))));
	}

	// Copies the message of the exception handle, cut to mlen-1 characters and ended by 0, to cp
	public unsafe int GetExceptionMessage(sTelsalinInterfaces *sdyalog, void *handle, char *cp, int mlen) {
		// Returns 0 and leaves cp untouched when the handle is not an Exception. mlen must be at
		// least 1 so there is room for the terminator; e.g. the message "Bad" with mlen 3 gives
		// n=2, copies "Ba", writes 0 at cp[2] and returns 2.
		Exception e=Module1.GetSavedObject(handle) as Exception;
		if (e==null) return(0);
		string s=e.Message;
		int n=Math.Min(s.Length,mlen-1);
		fixed (char *m=s) Module1.AVcpy(cp,m,(uint)n);
		cp[n]='\0';
		return(n);
	}

	public unsafe int RunOperator(sTelsalinInterfaces *sdyalog, LOCALP *args, void *hl, void *hr, LOCALP *res, int fn) {
		return(Module1._RunOperator(sdyalog, args, hl, hr, res, fn));
	}

	public unsafe int RunmOperator(sTelsalinInterfaces *sdyalog, LOCALP *args, void *hr, int fn) {
		return(Module1._RunmOperator(sdyalog, args, hr, fn));
	}

	// A delegate of the type t that calls APL, made from lp's 3 items (thunks, space, function
	// name) as ⎕NEW makes one; it replaces them in lp
	public unsafe int CreateTypedDelegate(sTelsalinInterfaces *sdyalog, void *t, LOCALP *lp) {
		try {
			// PockToObject must yield an object[]. On success, lp->var is replaced by the delegate
			// and 0 is returned. Any exception, a failed cast included, returns
			// Module1.ReturnException's result and leaves lp->var as it was, since the assignment
			// happens last.
			lp->var=Module1.ObjectToPock(sdyalog, Module1.CreateDelegate(sdyalog, Module1.GetSavedObject(t) as Type, (object[])Module1.PockToObject(sdyalog, lp->var)));
		} catch (Exception e) {
			return(Module1.ReturnException(sdyalog, e));
		}
		return(0);
	}

	public unsafe void* delPockToType(sTelsalinInterfaces *sdyalog, Pocket *p, void *type) {
		// The converted object is saved, so the caller receives a new handle rather than the
		// object.
		return Module1.SaveObject(Module1.PockToType(sdyalog, p, -1, (Type)Module1.GetSavedObject(type)));
	}

	////////////////////// START _ONLY_ IN 2012 BRIDGE
	
	public struct delegates_DotNetFns
	{
		/// <summary>
		/// Each field names a public method of this class and a del_ delegate type in this
		/// assembly. SetThunks fills the fields in order, and that order is the index layout of the
		/// native table, so adding, removing or moving a field shifts the pointers the interpreter
		/// reads.
		/// </summary>
		public Delegate Load;
		public Delegate CallMethod;
		public Delegate NameIsEvent;
		public Delegate GetTypeFlags;
		public Delegate GetTypeBuilder;
		public Delegate IsMember;
		public Delegate IsInterfaceMethod;
		public Delegate Destroy;
		public Delegate GetDesc;
		public Delegate GetProperty;
		public Delegate SetProperty;
		public Delegate SetEventHandler;
		public Delegate GetField;
		public Delegate SetField;
		public Delegate IsType;
		public Delegate IsNamespace;
		public Delegate IsTypeOrNamespace;
		public Delegate NewWorkspace;
		public Delegate NewNamespace;
		public Delegate EmitFunction;
		public Delegate EmitField;
		public Delegate EmitEvent;
		public Delegate RaiseEvent;
		public Delegate GetEventArgs;
		public Delegate FinalizeNamespace;
		public Delegate FinalizeWorkspace;
		public Delegate CreateTelsalinException;
		public Delegate CreateException;
		public Delegate CallBaseConstructor;
		public Delegate BridgeStop;
		public Delegate LoadAssembly;
		public Delegate LoadAssemblies;
		public Delegate Cast;
		public Delegate Compact;
		public Delegate ListAllMetaData;
		public Delegate InstallMetaDataForType;
		public Delegate InUse;
		public Delegate DisplayException;
		public Delegate GetExceptionMessage;
		public Delegate Equality;
		public Delegate GetTypeOf;
		public Delegate ReadUnicodeFile;
		public Delegate DupHandle;
		public Delegate _Sync;
		public Delegate _ToString;
		public Delegate InSysError;
		public Delegate Break;
		public Delegate GetConstructors;
		public Delegate SortRefArray;
		public Delegate EmitDestroy;
		public Delegate EnumeratorCreate;
		public Delegate EnumeratorGetNext;
		public Delegate EnumeratorGetAll;
		public Delegate RunOperator;
		public Delegate RunmOperator;
		public Delegate GetBaseImplementation;
		public Delegate ClearAppDomain;
		public Delegate GetNthStackSection;
		public Delegate delObjectToPock;
		public Delegate FindMethodMatch;
		public Delegate FindBaseConstructorMatch;
		public Delegate FindPropMatch;
		public Delegate delPockToType;
		public Delegate CreateNetThread;
		public Delegate AbortNetThread;
		public Delegate SetThunks;
		public Delegate ExitApplication;
		public Delegate RemoveAllEvents;
		public Delegate GetControlHandle;
		public Delegate GetMembers;
		public Delegate GetDefaultProperty;
		public Delegate SetDefaultProperty;
		public Delegate FindNetDefaultProp;
		public Delegate GetMyType;
		public Delegate GetClassTree;
		public Delegate GetMemberFlags;
		public Delegate FindOverrideTargets;
		public Delegate CheckThreadAbort;
		public Delegate SetUnicodeTable;
		public Delegate ClassImplementsMember;
		public Delegate NetControlLoad;
		public Delegate NetControlGetIUnknown;
		public Delegate SetDataTableContents;
		public Delegate GetDataTableContents;
		public Delegate SenseSearch;
		// net3.5
		public Delegate CreateTypedDelegate;
	}
}
