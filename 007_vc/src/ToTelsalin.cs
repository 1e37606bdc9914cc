using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

/// <summary>
/// Raised by InitializeInstanceField, with the failure from the field lookup, the deserialization
/// or the assignment kept as the inner exception.
/// </summary>
public class TelsalinInitFieldException:Exception
{
	public TelsalinInitFieldException(string msg, Exception e)
		:base(msg,e)
	{
	}
}

/// <summary>
/// The base call copies the message into a managed string, reading up to its first 0 character, so
/// the buffer may live on the caller's stack.
/// </summary>
public class TelsalinLoadException:Exception
{	unsafe public TelsalinLoadException(char* msg)
		:base(new string(msg))
	{
	}
}

public class TelsalinCreateInstanceException:Exception
{
	public TelsalinCreateInstanceException(string msg)
		:base(msg)
	{
	}
}

public class BinaryAttribute:Attribute
{	public byte[] _ws;
	public BinaryAttribute(byte[] ws)
	{	this._ws=ws;
	}
}

public class InitialFieldValue:Attribute
{	public byte[] _bytes;
	public InitialFieldValue(byte[] bytes)
	{	this._bytes=bytes;
	}
}

public class TelsalinSourceFileAttribute:Attribute
{	public string file;
	public TelsalinSourceFileAttribute(string _file)
	{	this.file=_file;
	}
}

public class TelsalinDebugAttribute:Attribute
{	public int debug;
	public TelsalinDebugAttribute(int _debug)
	{	this.debug=_debug;
	}
}

public class TelsalinIsolationAttribute:Attribute
{	public tagISOLATION isolation;
	/// <summary>
	/// The int is cast to tagISOLATION with no range check; GetIsolationSetting compares it with
	/// the config setting by numeric value.
	/// </summary>
	public TelsalinIsolationAttribute(int _isolation)
	{	this.isolation=(tagISOLATION)_isolation;
	}
}

public partial class ToTelsalin:IDisposable
{	protected unsafe sTelsalinInterfaces* sdyalog;
	protected unsafe sTelsalinInterfaces* my_sdyalog;
	int idx_class;
	int debug;
	ToTelsalinDelegates delegates;
	string _AssemblyName;
	tagISOLATION _isolation;
	IntPtr _ptrs;
	public int count;
	
	/// <summary>
	/// Frees only my_sdyalog and never sdyalog, which belongs to the shared interpreter entry.
	/// Nulling it makes a second call do nothing.
	/// </summary>
	private unsafe void FreeInterfaces()
	{	if(my_sdyalog!=(void*)0)
		{	Module1.HeapFree(Module1.GetProcessHeap(),
			                 0,
			                 my_sdyalog);
			my_sdyalog=null;
		}
	}

	/// <summary>
	/// Every instance built by _ToTelsalin adds this handler to DomainUnload, so an unloading
	/// domain calls SyncUnloadDomain once per such instance. Both strings are freed only after that
	/// call returns, because the call reads them.
	/// </summary>
	public unsafe void unload_domain(object sender, EventArgs e)
	{	char*AssemblyName=Module1.StringToHGlobal(this._AssemblyName);
		char*AppDomanName=Module1.StringToHGlobal(AppDomain.CurrentDomain.FriendlyName);
		
		Module1.SyncUnloadDomain(sdyalog,this.delegates.GetThunks(),AppDomanName,AssemblyName);
		Module1.FreeHGlobal(AssemblyName);
		Module1.FreeHGlobal(AppDomanName);
	}
	
	public void unload_process(object sender, EventArgs e)
	{
	}

	/// <summary>
	/// Copies s_src to s_dst and loads the copy. The last CopyFileW argument is 0, so an existing
	/// s_dst is overwritten. The file handle is opened before LoadLibraryW and closed only after
	/// it, so its open flags apply across the load. Returns null when the load fails.
	/// </summary>
	public unsafe static HINSTANCE__*MakeTempCopy(string s_src,string s_dst)
	{	char*lpDst=Module1.StringToHGlobal(s_dst);
		char*lpSrc=Module1.StringToHGlobal(s_src);
		
		Module1.CopyFileW(lpSrc,lpDst,0);
		void*hFile=Module1.CreateFileW(lpDst,256,
		                           1,
		                           (void*)0,
		                           3,
		                           (1<<26),
		                           (void*)0);
		HINSTANCE__* ret=Module1.LoadLibraryW(lpDst);
		Module1.CloseHandle(hFile);
		Module1.FreeHGlobal(lpDst);
		Module1.FreeHGlobal(lpSrc);
		return ret;
	}
	
	/// <summary>
	/// Null unless the assembly carries exactly one TelsalinSourceFileAttribute.
	/// </summary>
	public static string GetSourceFileAttribute(Assembly ass)
	{	
		Type t=typeof(TelsalinSourceFileAttribute);
		object[] atts=ass.GetCustomAttributes(t,false);
		if(atts.Length==1)
		{	TelsalinSourceFileAttribute x=atts[0] as TelsalinSourceFileAttribute;
			return(x.file);
		}
		return null;
	}

	/// <summary>
	/// ISOLATION_NONE unless the assembly carries exactly one TelsalinIsolationAttribute.
	/// </summary>
	public static tagISOLATION GetIsolationAttribute(Assembly ass)
	{	Type t=typeof(TelsalinIsolationAttribute);
		object[] atts=ass.GetCustomAttributes(t,false);
		if(atts.Length==1)
		{	TelsalinIsolationAttribute x=atts[0] as TelsalinIsolationAttribute;
			return(x.isolation);
		}
		return(tagISOLATION.ISOLATION_NONE);
	}

	/// <summary>
	/// Deletes every file in path whose name matches *_ad_* followed by name. A failed delete is
	/// not reported, and the loop goes on to the next file.
	/// </summary>
	public static unsafe void DeleteOld(string path, string name)
	{	string[] files=Directory.GetFiles(path,"*_ad_*"+name);
		for(int i=0;i<files.Length;i++)
		{	char*filename=Module1.StringToHGlobal(files[i]);
			Module1.DeleteFileW(filename);	
			Module1.FreeHGlobal(filename);
		}
	}

	/// <summary>
	/// The appSettings entry is matched case-insensitively. A missing entry, an unknown value and
	/// TelsalinIsolationProcess all give ISOLATION_NONE.
	/// </summary>
	public static tagISOLATION GetIsolationSetting(Assembly ass)
	{	string IsolationModeSetting=
			System.Configuration.ConfigurationSettings.AppSettings["TelsalinIsolationMode"];
			
		tagISOLATION Setting=tagISOLATION.ISOLATION_NONE;
		if(0 == string.Compare(IsolationModeSetting,"TelsalinIsolationAssembly",true))
			Setting=tagISOLATION.ISOLATION_ASSEMBLY;
		else if(0 == string.Compare(IsolationModeSetting,"TelsalinIsolationApplication",true))
			Setting=tagISOLATION.ISOLATION_APPLICATION;
		else if(0 == string.Compare(IsolationModeSetting,"TelsalinIsolationProcess",true))
			Setting=tagISOLATION.ISOLATION_NONE;

		tagISOLATION IsolationAttribute=GetIsolationAttribute(ass);
		// The greater of the two by tagISOLATION's numeric value wins, so neither the attribute
		// nor the setting can lower what the other asks for.
		return (IsolationAttribute>Setting)
		                      ?IsolationAttribute
		                      :Setting;
	}

	/// <summary>
	/// Wraps an interpreter that already exists. The delegates adopt the thunk table handed in and
	/// get no interface pointer, so ToTelsalinDelegates.Free does not release that table.
	/// </summary>
	public unsafe ToTelsalin(IntPtr sd,
		                   IntPtr ptrs,
	                       int _idx_class,
	                       int dbg)
	{	idx_class=_idx_class;
		_ptrs=ptrs;
		this.debug=dbg;
		this.sdyalog=(sTelsalinInterfaces*)sd;
		
		this.delegates=new ToTelsalinDelegates((int)_ptrs);
	}

	/// <summary>
	/// init runs before cctor, and both run against the class itself (target 0).
	/// </summary>
	public ToTelsalin(System.Reflection.Assembly ass,
	                 string assName,
	                 string wsName,
	                 int dbg,
	                 Type t,
	                 string cctor,
	                 string init)
	{	if(_ToTelsalin(ass,assName,wsName,dbg,t)!=0)
		{	if(init!=null)
				this.Call(init,null,idx_class,null,null);
			if(cctor!=null)
				this.Call(cctor,null,idx_class,null,null);
		}
	}
	
	public unsafe object Call(string Name,
		                      string PropName,
		                      int target,
	                          object args,
	                          Type RsltType)
	{	int idx;
		// 0 stands for the class itself; any other value is an instance index such as
		// InstanceCreate returns.
		if(target!=0)
			idx=target;
		else
			idx=this.idx_class;
		return Module1.SyncCall(sdyalog,idx,
		                        idx_class,
		                        delegates.GetThunks(),
		                        Name,
		                        PropName,
		                        args,
		                        RsltType);
	}

	/// <summary>
	/// Loads the workspace only when the assembly carries exactly one BinaryAttribute; otherwise
	/// idx_class is left as it was.
	/// </summary>
	public void GetWorkspace(Assembly ass,
	                          Type type,
	                          string name,
	                          string WS)
	{	Type t=typeof(BinaryAttribute);
		object[] atts=ass.GetCustomAttributes(t,false);
		if(atts.Length==1)
		{	Load((atts[0] as BinaryAttribute)._ws,
			      ass,type,name,WS);
		}
	}
	
	/// <summary>
	/// DeclaredOnly means an inherited field is not found. A missing field then fails inside the
	/// try with a null reference and surfaces as TelsalinInitFieldException. A field without
	/// InitialFieldValue is left untouched.
	/// </summary>
	public void InitializeInstanceField(object obj, Type t, string fname)
	{	Type initial=typeof(InitialFieldValue);
		FieldInfo fi=t.GetField(fname,
		                        BindingFlags.Public
		                        |BindingFlags.NonPublic
                                |BindingFlags.Instance
                                |BindingFlags.DeclaredOnly);
		try
		{	object[] atts=fi.GetCustomAttributes(initial,false);
			if(atts.Length==1)
			{	byte[] bytes=(atts[0] as InitialFieldValue)._bytes;
				BinaryFormatter f=new BinaryFormatter();
				MemoryStream m=new MemoryStream(bytes);
				// The bytes must be a BinaryFormatter stream holding an object assignable to the
				// field, or SetValue throws.
				object val=f.Deserialize(m);
				fi.SetValue(obj,val);
			}
		}
		catch(Exception e)
		{	throw new TelsalinInitFieldException("The field "+fname+" could not be initialized",e);
		}
	}
	
	/// <summary>
	/// Reads and writes share SyncAccessField, and a read passes null as the value.
	/// </summary>
	public unsafe object GetTriggeredField(int idx, string FieldName,Type FieldType)
	{
		return Module1.SyncAccessField(this.sdyalog,idx,
		                             idx_class,
		                             delegates.GetThunks(),
		                             FieldName,
		                             null,
		                             FieldType);
	}
	
	public unsafe void SetTriggeredField(int idx, string FieldName, object Value,Type FieldType)
	{
		Module1.SyncAccessField(this.sdyalog,idx,
		                        idx_class,
		                        delegates.GetThunks(),
		                        FieldName,
		                        Value,
		                        FieldType);
	}
	
	/// <summary>
	/// This method has no try, unlike InitializeInstanceField. A missing field or bad bytes raise
	/// the original exception, not TelsalinInitFieldException.
	/// </summary>
	public void InitializeSharedField(Type t, string fname)
	{	Type initial=typeof(InitialFieldValue);
		FieldInfo fi=t.GetField(fname,
		                        BindingFlags.Public
		                        |BindingFlags.NonPublic
                                |BindingFlags.Static
                                |BindingFlags.DeclaredOnly);
		
		object[] atts=fi.GetCustomAttributes(initial,false);
		if(atts.Length==1)
		{	byte[] bytes=(atts[0] as InitialFieldValue)._bytes;
			BinaryFormatter f=new BinaryFormatter();
			MemoryStream m=new MemoryStream(bytes);
			object val=f.Deserialize(m);
			fi.SetValue(null,val);
		}
	}

	public void InstanceDestroy(int idx)
	{
	}
	
	/// <summary>
	/// Releases the same block as FreeInterfaces and nulls it too, so calling both, or calling
	/// Dispose twice, frees it once. Dispose(false) frees nothing.
	/// </summary>
	protected unsafe virtual void Dispose(bool a)
	{	if(a)
		{	if(my_sdyalog!=(void*)0)
			{	Module1.HeapFree(Module1.GetProcessHeap(),
				                 0,
				                 my_sdyalog);
				my_sdyalog=null;
			}
		}
	}
	
	public void Dispose()
	{	Dispose(true);
		GC.SuppressFinalize(this);
	}


	// The interpreters this AppDomain reached, by isolation: the shared one, one per isolated
	// assembly, one for the application; each with the delegates it calls back
	static System.Collections.Hashtable interpreters=new System.Collections.Hashtable();

	// Reaches the interpreter (the one the appSettings entry TelsalinInterpreter names starts it or
	// gives the running one), loads the class's workspace and finds the class t in it
	private unsafe int _ToTelsalin(Assembly ass, string assName, string wsName, int dbg, Type t)
	{	_AssemblyName=assName;
		debug=dbg;
		_isolation=GetIsolationSetting(ass);
		// ISOLATION_ASSEMBLY keys by the assembly's full name, so each such assembly gets its own
		// interpreter. Every other mode keys by the enum name, so all assemblies in that mode
		// share one interpreter.
		string key=(_isolation==tagISOLATION.ISOLATION_ASSEMBLY)?ass.FullName:_isolation.ToString();
		// The lock makes Embed run once per key, even when several classes are built at the same
		// time.
		lock(interpreters)
		{	delegates=interpreters[key] as ToTelsalinDelegates;
			if(delegates==null)
			{	string host=System.Configuration.ConfigurationSettings.AppSettings["TelsalinInterpreter"];
				// Embed must be a public static method of that type that returns a boxed int. A
				// missing appSettings entry or an unknown type throws here.
				int sd=(int)Type.GetType(host,true).GetMethod("Embed").Invoke(null,new object[]{(int)_isolation});
				delegates=new ToTelsalinDelegates((sTelsalinInterfaces*)sd);
				interpreters[key]=delegates;
			}
		}
		sdyalog=delegates._sdyalog;
		AppDomain.CurrentDomain.DomainUnload+=new EventHandler(unload_domain);
		GetWorkspace(ass,t,assName,wsName);
		// With no BinaryAttribute workspace, the workspace is looked up by assName instead. Load
		// throws if the class is still not found, so the value returned is never 0.
		if(idx_class==0)
			Load(null,ass,t,assName,wsName);
		return idx_class;
	}

	// Loads the workspace from its file's bytes, or when there are none the workspace called
	// name, and finds the class WS in it
	public unsafe void Load(byte[] ws, Assembly ass, Type type, string name, string WS)
	{	char*msg=stackalloc char[256];
		char*wsname=Module1.StringToHGlobal(name);
		char*cls=Module1.StringToHGlobal(WS);
		// The native Load is called only while semap is held.
		Module1.EnterCriticalSection(sdyalog->semap);
		// fixed over a null array yields a null pointer, and 0 is passed as the length beside it.
		fixed(byte*bytes=ws)
			idx_class=((delegate* unmanaged[Cdecl]<char*,byte*,int,char*,char*,int,int>)sdyalog->objects->Load)(wsname,bytes,(ws==null)?0:ws.Length,cls,msg,256);
		Module1.LeaveCriticalSection(sdyalog->semap);
		// Both strings are freed whether or not the load succeeded, before any throw.
		Module1.FreeHGlobal(wsname);
		Module1.FreeHGlobal(cls);
		if(idx_class==0)
			throw new TelsalinLoadException(msg);
	}

	// Makes the APL instance of the .NET object obj (its constructor run on args) and returns its index
	public unsafe int InstanceCreate(object obj, object args)
	{	char*msg=stackalloc char[256];
		// args is converted before the critical section is entered; a null args passes a null
		// Pocket.
		Pocket*arg=(args==null)?null:Module1.ObjectToPock(sdyalog,args);
		Module1.EnterCriticalSection(sdyalog->semap);
		// SaveObject gives the interpreter a handle to obj, so the APL instance can refer back to
		// it.
		int idx=((delegate* unmanaged[Cdecl]<int,int,void*,Pocket*,char*,int,int>)sdyalog->objects->New)(delegates.GetThunks(),idx_class,Module1.SaveObject(obj),arg,msg,256);
		Module1.LeaveCriticalSection(sdyalog->semap);
		if(idx==0)
			throw new TelsalinCreateInstanceException(new string(msg));
		return idx;
	}
}
