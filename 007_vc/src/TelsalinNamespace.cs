/*
 * Builds one .NET type for each interpreter class with System.Reflection.Emit, and the generated
 * members hand their work to a ToTelsalin object at run time. DefineType must run first: it
 * creates the TypeBuilder and registers it by name in the shared _NamespaceDictionary, and for a
 * non-interface it adds a static $ToTelsalin field, an instance $idx field and empty
 * field-initializer methods. EmitFunctionOverloads, EmitField and EmitEvent then add members.
 * FinalizeNamespace must run last, because it emits the constructors and the initializer bodies
 * and then calls CreateType. Bit 16 of _nsr_flags marks an interface; in that case methods are
 * declared abstract and the bodies, the constructors and the runtime fields are skipped. Type
 * names resolve first against the classes being built and then through the assembly cache _ac.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;



unsafe partial class TelsalinNamespace
{
	/// <summary>
	/// The type under construction. It is set in DefineType and completed by CreateType in
	/// FinalizeNamespace, so no members can be added to it after that.
	/// </summary>
	public TypeBuilder _TypeBuilder;
	public Hashtable   _PropDictionary;
	/// <summary>
	/// The full class name as given to DefineType. A nested type uses only the text after the last
	/// dot as its own name, but the dictionary key is the full string.
	/// </summary>
	public string      _Name;
	/// <summary>
	/// A static ToTelsalin field, defined only for non-interface types. Every generated method,
	/// accessor and initializer loads it as the receiver of its runtime call.
	/// </summary>
	public FieldBuilder _ToTelsalinBuilder;
	/// <summary>
	/// An instance int field that the constructor fills with the result of
	/// ToTelsalin.InstanceCreate. Instance calls and triggered accessors pass it so the runtime can
	/// tell instances apart.
	/// </summary>
	public FieldBuilder _idxBuilder;
	public MethodBuilder _get_idx;
	public MethodBuilder _InitializeInstanceFields;
	public MethodBuilder _InitializeSharedFields;
	public AssemblyBuilder _AssemblyBuilder;
	/// <summary>
	/// Chooses the constructor path. When it is 0, a class constructor builds the shared ToTelsalin
	/// from the assembly and type. Otherwise the instance constructor builds one from sdyalog,
	/// _ptrs, _idxTemplate and _debug.
	/// </summary>
	public int _ptrs;
	public int _idxTemplate;
	public int _debug;
	public int _dynamic;
	public AssemblyCache _ac;
	/// <summary>
	/// One Hashtable shared by every namespace object that AddNamespace derives from this one.
	/// Nested and later classes can therefore resolve each other by full name before any of them is
	/// created.
	/// </summary>
	public Hashtable   _NamespaceDictionary;
	public sTelsalinInterfaces* sdyalog;
	public ArrayList  _EventTypes;
	/// <summary>
	/// FieldBuilders that have a serialized initial value, in the order EmitField added them.
	/// DefineInstanceFieldInitializers emits one call per entry.
	/// </summary>
	public ArrayList   _InitializedInstanceFields;
	public ArrayList  _InitializedSharedFields;
	public int _HasConstructor;
	public int _HasClassConstructor;
	/// <summary>
	/// Guards AddDefaultMember so the type receives at most one DefaultMemberAttribute.
	/// </summary>
	public int _HasDefaultMember;

	/// <summary>
	/// Copied from the class pocket's flags in DefineType. Only bit 16 (NRS_STRUCTURE) is tested
	/// here, and a set bit means the class is an interface.
	/// </summary>
	public uint _nsr_flags;

	const uint NRS_STRUCTURE = 1 << 16;
	/// <summary>
	/// Flag bits read by GetPropertyAccessorName to decide whether an accessor name needs a set_ or
	/// get_ prefix.
	/// </summary>
	const uint DYNATYPE_PROP_OBJECT_SETTER = 8;
	const uint DYNATYPE_PROP_OBJECT_GETTER = 16;
	const uint DYNATYPE_SHARED = 1;      // a shared function or field
	const uint DYNATYPE_TRIGGERED = 2;   // a triggered field
	
	/// <summary>
	/// Get the interface flag
	/// </summary>
	public uint IsInterface()
	{ 
		// Masks bit 16 and shifts it down, so the result is exactly 0 or 1. For example, flags
		// 0x10003 give 1 and flags 0x0003 give 0.
		return (this._nsr_flags & NRS_STRUCTURE) >> 16;
	}

	/// <summary>
	/// Defines a private virtual $get_idx whose body loads this.$idx and returns it. The builder is
	/// kept in _get_idx so other code can reference the method.
	/// </summary>
	public void DefineIDXGetter()
	{
		MethodBuilder bldr = _TypeBuilder.DefineMethod(
			"$get_idx",
			MethodAttributes.Private | MethodAttributes.Virtual,
			typeof(int),
			null);

		_get_idx = bldr;

		ILGenerator IL = bldr.GetILGenerator();

		IL.Emit(OpCodes.Ldarg_0);
		IL.Emit(OpCodes.Ldfld, _idxBuilder);
		IL.Emit(OpCodes.Ret);
	}
	
	/// <summary>
	/// Declares both initializer methods without bodies. Constructors can then emit calls to them
	/// before their IL exists; the bodies are written later by DefineInstanceFieldInitializers and
	/// DefineSharedFieldInitializers.
	/// </summary>
	public void DefineFieldInitializers() {
		_InitializeInstanceFields = _TypeBuilder.DefineMethod(
			"$InitializeInstanceFields",
			MethodAttributes.Private,
			null,
			null
		);
		_InitializeSharedFields = _TypeBuilder.DefineMethod(
			"$InitializeSharedFields",
			MethodAttributes.Private | MethodAttributes.Static,
			null,
			null
		);
	}
	
	/// <summary>
	/// Sets up only the shared dictionary, the sdyalog pointer and the assembly cache. DefineType
	/// must still be called before any member can be emitted.
	/// </summary>
	public TelsalinNamespace(sTelsalinInterfaces* _telsalin, void* hac)
	{
		this._NamespaceDictionary = new Hashtable();
		this.sdyalog = _telsalin;
		this._ac = Module1.AssemblyCacheLoad(hac, null, 1);
	}

	
	/// <summary>
	/// The warning form: passes warn = 1, so a type name that cannot be resolved is reported before
	/// tDefault is returned.
	/// </summary>
	public System.Type GetActiveType(Hashtable _NamespaceDictionary, Pocket *p, uint flags, System.Type tDefault, char * desc)
	{
		return GetActiveType(_NamespaceDictionary, p, flags, tDefault, desc, 1);
	}

	/// <summary>
	/// For an interface this returns Abstract, otherwise no attributes.
	/// </summary>
	public MethodAttributes InterfaceAttributes() {
		MethodAttributes result = 0;
		if (0 != (_nsr_flags & NRS_STRUCTURE) ) result = MethodAttributes.Abstract;
		return result;
	}
	
	
	/// <summary>
	/// FamANDAssem (2) OR Family (4) sets the access bits to 6, which is MethodAttributes.Public.
	/// PrivateScope is 0, so for a class the method is a public virtual, and for an interface
	/// Abstract is added as well.
	/// </summary>
	public MethodBuilder TypeBuilder_DefineVirtualMethod(TypeBuilder _TypeBuilder, string name, System.Type Result, System.Type[] ArgTypes)
	{
		MethodAttributes attr = MethodAttributes.PrivateScope;
		if (0 != (_nsr_flags & NRS_STRUCTURE) ) attr = MethodAttributes.Abstract;
		
		return _TypeBuilder.DefineMethod(name, 
				attr  | MethodAttributes.FamANDAssem|MethodAttributes.Family|MethodAttributes.Virtual|MethodAttributes.HideBySig,Result,ArgTypes);
	}

	/// <summary>
	/// Declares a public method with the same access arithmetic as TypeBuilder_DefineVirtualMethod,
	/// but without Virtual.
	/// </summary>
	public MethodBuilder TypeBuilder_DefineMethod(TypeBuilder _TypeBuilder, string name, System.Type Result, System.Type[] ArgTypes)
	{
		MethodAttributes attr = MethodAttributes.PrivateScope;
		if (0 != (_nsr_flags & NRS_STRUCTURE) ) attr = MethodAttributes.Abstract;

		return _TypeBuilder.DefineMethod(name, attr | MethodAttributes.FamANDAssem|MethodAttributes.Family|MethodAttributes.HideBySig,Result,ArgTypes);
	}

	/// <summary>
	/// Declares a protected (Family) virtual method. EmitFunctionOverloads uses it when overriding
	/// a protected base method, so the override keeps the base method's access.
	/// </summary>
	public MethodBuilder TypeBuilder_DefineFamilyMethod(TypeBuilder _TypeBuilder, string name, System.Type Result, System.Type[] ArgTypes)
	{
		MethodAttributes attr = MethodAttributes.PrivateScope;
		if (0 != (_nsr_flags & NRS_STRUCTURE) ) attr = MethodAttributes.Abstract;
		return _TypeBuilder.DefineMethod(name, attr | MethodAttributes.Family|MethodAttributes.Virtual|MethodAttributes.HideBySig,Result,ArgTypes);
	}
	public MethodBuilder TypeBuilder_DefinePrivateMethod(TypeBuilder _TypeBuilder, string name, System.Type Result, System.Type[] ArgTypes)
	{
		MethodAttributes attr = MethodAttributes.PrivateScope;
		if (0 != (_nsr_flags & NRS_STRUCTURE) ) attr = MethodAttributes.Abstract;
		return _TypeBuilder.DefineMethod(name, attr | MethodAttributes.Private|MethodAttributes.Virtual|MethodAttributes.HideBySig,Result,ArgTypes);
	}


	
	/// <summary>
	/// Declares a public static method. The interface flag is not consulted, so the result is never
	/// abstract.
	/// </summary>
	public MethodBuilder TypeBuilder_DefineStaticMethod(TypeBuilder _TypeBuilder, string name, System.Type Result, System.Type[] ArgTypes)
	{
		return _TypeBuilder.DefineMethod(name, MethodAttributes.FamANDAssem|MethodAttributes.Family|MethodAttributes.Static,Result,ArgTypes);
	}
	
	public ConstructorBuilder TypeBuilder_DefineConstructor(TypeBuilder _TypeBuilder, System.Type[] ArgTypes) {
		return _TypeBuilder.DefineConstructor(
			MethodAttributes.Public,
			CallingConventions.Standard,
			ArgTypes);
	}

	public void AddSynchronization() { 
	}

	/// <summary>
	/// Adds DefaultMemberAttribute(name) only on the first call; later calls are ignored even when
	/// they pass a different name.
	/// </summary>
	public void AddDefaultMember(string name) {
		if (0 == _HasDefaultMember) {
			object[] objArray1 = new object[] { name };
			Type[] typeArray1 = new Type[] { typeof(string) };
			CustomAttributeBuilder builder1 = new CustomAttributeBuilder(typeof(DefaultMemberAttribute).GetConstructor(typeArray1), objArray1);

			_TypeBuilder.SetCustomAttribute(builder1);

			_HasDefaultMember = 1;
		}
	}
	
	/// <summary>
	/// Defines a private virtual method named BaseConstructor whose body passes this and every one
	/// of its own arguments to con. Argument 0 is this, so the arguments are loaded as 1 to n. For
	/// example, con(int, string) produces ldarg.0, ldarg 1, ldarg 2, call con, ret.
	/// </summary>
	public void AddBaseConstructor(TypeBuilder tBuilder, ConstructorInfo con) {
		int i;
		ParameterInfo [] pil = con.GetParameters();
		int l = pil.Length;

		System.Type[] ArgTypes = new Type[l];

		for (i=0; i <pil.Length; i++ ) {
			ArgTypes[i] = pil[i].ParameterType;
		}
		
		string BaseConstructorName = "BaseConstructor";
		MethodAttributes attr = MethodAttributes.PrivateScope;
		if (0 != (_nsr_flags & NRS_STRUCTURE) ) attr = MethodAttributes.Abstract;

		MethodBuilder cBuilder = tBuilder.DefineMethod(BaseConstructorName, attr | MethodAttributes.Private|MethodAttributes.Virtual|MethodAttributes.HideBySig,null,ArgTypes);

		ILGenerator IL = cBuilder.GetILGenerator();

		IL.Emit(OpCodes.Ldarg_0);

		for (i=1; i <= pil.Length; i++ ) {
			IL.Emit(OpCodes.Ldarg, (short)i);
		}
		
		IL.Emit(OpCodes.Call, con);

		IL.Emit(OpCodes.Ret);
	}

	
	/// <summary>
	/// Looks for a parameterless constructor on the base type, whatever its visibility. If one
	/// exists, it emits this plus a call to it and returns 1; otherwise it emits nothing and
	/// returns 0.
	/// </summary>
	public int EmitBaseConstructor(TypeBuilder tb, ILGenerator IL) { 
		System.Type bt = tb.BaseType;

		ParameterModifier[] pm = new ParameterModifier[0];

		Type[] ArgTypes = new Type[0];

		ConstructorInfo con = bt.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,null,ArgTypes,pm);

		if (null != con) {
			IL.Emit(OpCodes.Ldarg_0);

			IL.Emit(OpCodes.Call, con);
			
			return 1;
		} else {
			return 0;
		}	
	}
	

	/// <summary>
	/// Runs only when _ptrs is 0. It pushes the seven arguments of the ToTelsalin constructor in
	/// the order of ArgTypes, stores the new object in $ToTelsalin, and then calls
	/// $InitializeSharedFields, so the shared initializers always find the field already set.
	/// </summary>
	public void EmitClassConstructorBody(ILGenerator IL, string FnName) { 
		if (0 == _ptrs ) {
			System.Type TelsalinType = typeof(ToTelsalin);

			Type[] ArgTypes = new Type[7];
			
			ArgTypes[0] = typeof(System.Reflection.Assembly);
			ArgTypes[1] = typeof(string);
			ArgTypes[2] = typeof(string);
			ArgTypes[3] = typeof(int);
			ArgTypes[4] = typeof(System.Type);
			ArgTypes[5] = typeof(string);
			ArgTypes[6] = typeof(string);

			ConstructorInfo TelsalinConstructor = TelsalinType.GetConstructor(ArgTypes);

			Type cs  = typeof(System.Type);

			MethodInfo getTypeMth=cs.GetMethod("GetTypeFromHandle");
			
			MethodInfo GetExecutingAssembly = ArgTypes[0].GetMethod("GetExecutingAssembly");

			// Inside the class constructor this returns the generated assembly itself, which is
			// the first constructor argument.
			IL.Emit(OpCodes.Call, GetExecutingAssembly);

			
			IL.Emit(OpCodes.Ldstr, this._AssemblyBuilder.GetName().Name);
			IL.Emit(OpCodes.Ldstr, this._Name);
			IL.Emit(OpCodes.Ldc_I4, this._debug);
			// ldtoken on the TypeBuilder followed by GetTypeFromHandle gives the runtime Type of
			// the class being built.
			IL.Emit(OpCodes.Ldtoken, this._TypeBuilder);
			IL.Emit(OpCodes.Call, getTypeMth);
			if (null != FnName ) { 
				IL.Emit(OpCodes.Ldstr, FnName);
			} else {
				IL.Emit(OpCodes.Ldnull);
			}
			// The seventh constructor argument is always null here.
			IL.Emit(OpCodes.Ldnull);
			
			IL.Emit(OpCodes.Newobj, TelsalinConstructor);
			IL.Emit(OpCodes.Stsfld,_ToTelsalinBuilder);

			IL.Emit(OpCodes.Call, this._InitializeSharedFields);
		}
	}

	public void EmitConstructorBody(ILGenerator IL) {
		System.Type TelsalinType = typeof(ToTelsalin);

		if (0 != _ptrs ) { 
			Type[] ArgTypes = new Type[4];
			ArgTypes[0] = typeof(IntPtr);
			ArgTypes[1] = typeof(IntPtr);
			ArgTypes[2] = typeof(int);
			ArgTypes[3] = typeof(int);

			ConstructorInfo TelsalinConstructor = TelsalinType.GetConstructor(ArgTypes);

			IL.Emit(OpCodes.Ldarg_0);
			// The sdyalog pointer is cast to int and baked into the IL as a constant. The emitted
			// constructor therefore carries the address as it was at build time.
			IL.Emit(OpCodes.Ldc_I4, (int)this.sdyalog);
			IL.Emit(OpCodes.Ldc_I4, _ptrs);
			IL.Emit(OpCodes.Ldc_I4, _idxTemplate);
			IL.Emit(OpCodes.Ldc_I4, _debug);
			IL.Emit(OpCodes.Newobj, TelsalinConstructor);
			IL.Emit(OpCodes.Stfld,_ToTelsalinBuilder);
		}

		// Instance field initializers run before InstanceCreate, so fields already hold their
		// initial values when the runtime first sees the instance.
		IL.Emit(OpCodes.Ldarg_0);
		IL.Emit(OpCodes.Call, this._InitializeInstanceFields);

		// Emits this.$idx = $ToTelsalin.InstanceCreate(this, null), which gives the instance the
		// index that later Call and triggered-field calls pass.
		IL.Emit(OpCodes.Ldarg_0);
		IL.Emit(OpCodes.Ldsfld, _ToTelsalinBuilder);
		IL.Emit(OpCodes.Ldarg_0);
		IL.Emit(OpCodes.Ldnull);
		IL.Emit(OpCodes.Call, TelsalinType.GetMethod("InstanceCreate"));
		IL.Emit(OpCodes.Stfld,_idxBuilder);
	}

	public void AddSerializationAttribute() { 
		object[] objArray1 = new object[0];
		Type[] typeArray1 = new Type[0];
		CustomAttributeBuilder builder1 = new CustomAttributeBuilder(typeof(SerializableAttribute).GetConstructor(typeArray1), objArray1);
		this._TypeBuilder.SetCustomAttribute(builder1);
	}
	
	/// <summary>
	/// Emits $ToTelsalin.InitializeInstanceField(this, typeof(class), fieldName). The runtime finds
	/// the field by name, not by FieldBuilder.
	/// </summary>
	public void EmitInstanceFieldInitializerIL(ILGenerator IL, FieldBuilder et) {
		System.Type dtType = typeof(System.Type);

		System.Type TelsalinType = typeof(ToTelsalin);

		MethodInfo getTypeMth;

		getTypeMth=dtType.GetMethod("GetTypeFromHandle");

		IL.Emit(OpCodes.Ldsfld, this._ToTelsalinBuilder);

		IL.Emit(OpCodes.Ldarg_0);
		IL.Emit(OpCodes.Ldtoken, this._TypeBuilder);
		IL.Emit(OpCodes.Call, getTypeMth);
		IL.Emit(OpCodes.Ldstr, et.Name);
		IL.Emit(OpCodes.Call, TelsalinType.GetMethod("InitializeInstanceField"));
	}

	/// <summary>
	/// Writes one initializer call per field in list order and ends with ret. With an empty list
	/// the body is only ret. This must run after the last EmitField and before CreateType.
	/// </summary>
	public void DefineInstanceFieldInitializers() {
		IEnumerator it = _InitializedInstanceFields.GetEnumerator();
		ILGenerator IL = _InitializeInstanceFields.GetILGenerator();

		if (it.MoveNext()) {
			do
			{
				FieldBuilder fbuilder = it.Current as FieldBuilder;
				EmitInstanceFieldInitializerIL(IL, fbuilder);
			} while (it.MoveNext());
		}

		IL.Emit(OpCodes.Ret);
	}
	
	/// <summary>
	/// Same as the instance form but without this, and it calls InitializeSharedField.
	/// </summary>
	public void EmitSharedFieldInitializerIL(ILGenerator IL, FieldBuilder et) {
		System.Type dtType = typeof(System.Type);

		System.Type TelsalinType = typeof(ToTelsalin);
		
		MethodInfo getTypeMth;

		getTypeMth=dtType.GetMethod("GetTypeFromHandle");

		IL.Emit(OpCodes.Ldsfld, this._ToTelsalinBuilder);

		IL.Emit(OpCodes.Ldtoken, this._TypeBuilder);
		IL.Emit(OpCodes.Call, getTypeMth);
		IL.Emit(OpCodes.Ldstr, et.Name);
		IL.Emit(OpCodes.Call, TelsalinType.GetMethod("InitializeSharedField"));
	}

	public void DefineSharedFieldInitializers() {
		IEnumerator it = _InitializedSharedFields.GetEnumerator();
		ILGenerator IL = _InitializeSharedFields.GetILGenerator();

		if (it.MoveNext()) {
			do
			{
				FieldBuilder fbuilder = it.Current as FieldBuilder;
				EmitSharedFieldInitializerIL(IL, fbuilder);
			} while (it.MoveNext());
		}

		IL.Emit(OpCodes.Ret);
	}


	/// <summary>
	/// Marks the given type with sequential layout, so fields are laid out in declaration order.
	/// </summary>
	public void AddStructureLayoutAttribute(TypeBuilder type) { 
		object[] objArray1 = new object[] {LayoutKind.Sequential };
		Type[] typeArray1 = new Type[] { typeof(LayoutKind) };
		CustomAttributeBuilder builder1 = new CustomAttributeBuilder(typeof(StructLayoutAttribute).GetConstructor(typeArray1), objArray1);
		type.SetCustomAttribute(builder1);
	}

	/// <summary>
	/// Loads System.Web.Services by partial name and attaches its WebMethodAttribute to Fn. This
	/// requires that assembly to be resolvable at build time.
	/// </summary>
	public void AddWebMethodAttribute(MethodBuilder Fn) {
		object[] objArray1 = new object[0];
		Type[] typeArray1 = new Type[0];
		CustomAttributeBuilder builder1 = new CustomAttributeBuilder(Assembly.LoadWithPartialName("System.Web.Services").GetType("System.Web.Services.WebMethodAttribute").GetConstructor(typeArray1), objArray1);
		Fn.SetCustomAttribute(builder1);
	}
	
	// adds "set_" or "get_" prefixes as needed in addition to qualified name
	public string GetPropertyAccessorName(string name, uint flags, bool full) {
		// For example, name "NS.IFoo.Bar" with flags 16 gives "get_Bar", or "NS.IFoo.get_Bar" when
		// full is true. With no dot, i is -1, so the whole name is used and the prefix part is
		// empty.
		string result;
		
		int i = name.LastIndexOf('.');
		
		result = name.Substring(i+1);

		if ( 0 != ( flags & DYNATYPE_PROP_OBJECT_SETTER) && !result.StartsWith("set_")) { result = "set_" + result; }
		if ( 0 != ( flags & DYNATYPE_PROP_OBJECT_GETTER) && !result.StartsWith("get_")) { result = "get_" + result; }
		
		if ( full ) result = name.Substring(0,i+1) + result;
		
		return result;
	}
	
	/// <summary>
	/// The text before the last dot names the interface and the rest names its member. For example,
	/// "IFoo.Bar" with flags 8 maps fnBuilder onto IFoo.set_Bar. If the interface cannot be
	/// resolved, no override is recorded.
	/// </summary>
	public void OverrideInterfaceMethod(MethodInfo fnBuilder, string name, uint flags) {
		int i=name.LastIndexOf('.');
		string Ifn = name.Substring(0,i);

		string mn = GetPropertyAccessorName(name, flags, false);

		System.Type Ifc = Module1._IsType(_ac, Ifn);
		
		MethodInfo Ifm;

		if (null != Ifc) {
			
			Ifm = Ifc.GetMethod(mn);
			_TypeBuilder.DefineMethodOverride(fnBuilder, Ifm);
		}
	}

	/// <summary>
	/// Applies only to virtual methods that have a base method with the same name and argument
	/// types. It defines $BASE plus the method's name, with the same attributes, whose body calls
	/// the base method non-virtually, so the base implementation stays reachable after the
	/// override.
	/// </summary>
	public void EmitBaseDefinitionCall(MethodBuilder fnBuilder, System.Type[] ArgTypes) {
		
		if ( 0 != (fnBuilder.Attributes & MethodAttributes.Virtual)) { 
			MethodInfo mi = _TypeBuilder.BaseType.GetMethod(
				fnBuilder.Name, 
				BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic, 
				null, 
				ArgTypes, 
				null);
			
			if (null != mi) {
				int i;
				string n = "$BASE" + fnBuilder.Name;
				ILGenerator IL = _TypeBuilder.DefineMethod(
					n,
					fnBuilder.Attributes,
					fnBuilder.ReturnType,
					ArgTypes).GetILGenerator();

				// The bound is <= ArgTypes.Length because argument 0 is this. With two arguments
				// it loads indices 0, 1 and 2.
				for (i=0; i <= ArgTypes.Length; i += 1 ) {
					IL.Emit(OpCodes.Ldarg, (short)i);
				}
				
				IL.Emit(OpCodes.Call, mi);
				IL.Emit(OpCodes.Ret);
			}
		}
	}
	
	/// <summary>
	/// Reads the token word at 4*line+8 in p. Bits 4 to 7 of its low byte move up to bits 8 to 11,
	/// and the byte at +9 fills bits 0 to 7. For example, bytes 0x30 and 0x05 give 0x305 = 773, and
	/// the result is 661. A raw value of 100 becomes 4107 and returns 3995.
	/// </summary>
	public unsafe uint TokenSymbolIndex(Pocket *p  , uint line) { 
		uint lab = (uint)( 
		   ( *(int*)(4*line+(int)p+8) & 0xf0) << 4 |
		   ( *(   byte *)(4*line+(int)p+9) )
		);
		if (lab < 112) lab = 4207 - lab;
		return lab - 112;
	}
	
	/// <summary>
	/// Applies the same token arithmetic to the first token of fn's token block at +12. It then
	/// reads the symbol at 4*lab-440 in the symbol block at +8, which equals 8 + 4*(lab-112): the
	/// same slot GetFunctionDefinitions reaches through TokenSymbolIndex.
	/// </summary>
	public unsafe string FunctionName(Pocket* fn) { 
		Pocket *p;
		uint lab;
		p = (Pocket*)(*(int*)((int)fn + 12));
		Pocket* source = (Pocket*)(*(int*)((int)fn + 8));
		lab = (uint)( 
		    ( *(int*)((int)(p)+8) & 0xf0) << 4 |
		    ( *(byte *)((int)(p)+9) )
		);
		if (lab < 112) lab = 4207 - lab;
		return Module1.SymToString((Pocket*)*(int*)(int)(4*lab + (int)source - 440));
	}

	/// <summary>
	/// Defines a public special-name get_ plus field name. Its body returns
	/// $ToTelsalin.GetTriggeredField(this.$idx, name, typeof(T)), unboxed when T is a value type so
	/// the declared return type matches.
	/// </summary>
	public unsafe MethodBuilder DefineTriggeredGetter(LOCALP *fld, System.Type FieldType) {
		ILGenerator il;
		MethodBuilder fnBuilder;
		string fname = Module1.SymToString((Pocket*)*(int*)fld);

		fnBuilder
		    = this._TypeBuilder.DefineMethod(
			 "get_" + fname, 
			MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.HideBySig | MethodAttributes.SpecialName,
			FieldType, 
			null);
		
		il = fnBuilder.GetILGenerator();
		
		
		il.Emit(OpCodes.Ldsfld, this._ToTelsalinBuilder);
		il.Emit(OpCodes.Ldarg_0);
		il.Emit(OpCodes.Ldfld, _idxBuilder);

		il.Emit(OpCodes.Ldstr, fname);

		System.Type cs = typeof(System.Type);
		MethodInfo getTypeMth = cs.GetMethod("GetTypeFromHandle");

		il.Emit(OpCodes.Ldtoken, FieldType);
		il.Emit(OpCodes.Call, getTypeMth);

		System.Type TelsalinType = typeof(ToTelsalin); 
		MethodInfo fn1 = TelsalinType.GetMethod("GetTriggeredField");

		il.Emit(OpCodes.Call, fn1);
		if (FieldType.IsValueType) { 
			il.Emit(OpCodes.Unbox_Any, FieldType);
		}
		il.Emit(OpCodes.Ret);

		return fnBuilder;
	}
	
	/// <summary>
	/// Defines a public special-name set_ plus field name that passes this.$idx, the name, the
	/// boxed value and typeof(T) to SetTriggeredField. Value types are boxed because the value goes
	/// onto the stack as an object.
	/// </summary>
	public unsafe MethodBuilder DefineTriggeredSetter(LOCALP *fld, System.Type FieldType)  {
		ILGenerator il;
		MethodBuilder fnBuilder;
		string fname = Module1.SymToString((Pocket*)*(int*)fld);

		fnBuilder
		    = _TypeBuilder.DefineMethod("set_" + fname, 
					       MethodAttributes.FamANDAssem|MethodAttributes.Family|MethodAttributes.HideBySig|MethodAttributes.SpecialName, 
					       null, new System.Type[] { FieldType }
			);
		
		il = fnBuilder.GetILGenerator();
		
		il.Emit(OpCodes.Ldsfld, _ToTelsalinBuilder);
		il.Emit(OpCodes.Ldarg_0);
		il.Emit(OpCodes.Ldfld, _idxBuilder);

		il.Emit(OpCodes.Ldstr, fname);

		il.Emit(OpCodes.Ldarg_1);

		if (FieldType.IsValueType) { 
			il.Emit(OpCodes.Box, FieldType);
		}

		Type ct = typeof(System.Type);
		
		MethodInfo getTypeMth = ct.GetMethod("GetTypeFromHandle");

		il.Emit(OpCodes.Ldtoken, FieldType);

		il.Emit(OpCodes.Call, getTypeMth);
		Type TelsalinType = typeof(ToTelsalin); 

		MethodInfo fn1 = TelsalinType.GetMethod("SetTriggeredField");

		il.Emit(OpCodes.Call, fn1);
		il.Emit(OpCodes.Ret);

		return fnBuilder;
	}

	/// <summary>
	/// Builds a type nested in this one, using the same assembly, _ptrs and shared dictionary. The
	/// module builder passed is null, which works because a non-null outer takes the nested-type
	/// path.
	/// </summary>
	public TelsalinNamespace AddNamespace(LOCALP *Class, int id, char *name, char *__base, char *ints, char *file, void *hac, int dbg)
	{
		TelsalinNamespace ns = new TelsalinNamespace(sdyalog, hac);
		ns._NamespaceDictionary = _NamespaceDictionary;
		return ns.DefineType(_AssemblyBuilder, null, _TypeBuilder, _ptrs, Class, id, name, __base, ints, dbg);
	}

	// The class: a type in the module, or nested in outer, with its base class and interfaces
	// (names, separated by commas); the interpreter's type word of the class tells an interface.
	public TelsalinNamespace DefineType(AssemblyBuilder ab, ModuleBuilder mb, TypeBuilder outer, int ptrs, LOCALP *Class, int id, char *name, char *__base, char *ints, int dbg)
	{
		_AssemblyBuilder = ab;
		_ptrs = ptrs;
		_idxTemplate = id;
		_debug = dbg;
		_Name = new string(name);
		_nsr_flags = (uint)Class->pock->flags;
		// An interface is declared Interface|Abstract, and every other class is a plain class.
		TypeAttributes ta = 0 != IsInterface() ? TypeAttributes.Interface | TypeAttributes.Abstract : TypeAttributes.Class;
		// The base name is ignored for interfaces, and for a null or empty string. Otherwise it is
		// resolved without a warning, and an unknown name leaves bt null.
		System.Type bt = null == __base || 0 == *__base || 0 != IsInterface() ? null : FindType(_NamespaceDictionary, new string(__base));
		_TypeBuilder = null == outer ? mb.DefineType(_Name, ta | TypeAttributes.Public, bt)
			: outer.DefineNestedType(_Name.Substring(_Name.LastIndexOf('.') + 1), ta | TypeAttributes.NestedPublic, bt);
		// Splits the interface list on commas, dropping empty entries and trimming spaces. For
		// example, " IA, ,IB" adds IA and IB.
		if (null != ints) foreach (string s in new string(ints).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) _TypeBuilder.AddInterfaceImplementation(FindType(_NamespaceDictionary, s.Trim()));
		// The type is registered before any member is emitted, so members can name the class
		// itself.
		_NamespaceDictionary[_Name] = _TypeBuilder;
		_PropDictionary = new Hashtable();
		_EventTypes = new ArrayList();
		_InitializedInstanceFields = new ArrayList();
		_InitializedSharedFields = new ArrayList();
		// Interfaces get no runtime fields, no index getter and no initializer methods, which
		// matches FinalizeNamespace skipping constructors for them.
		if (0 == IsInterface()) {
			_ToTelsalinBuilder = _TypeBuilder.DefineField("$ToTelsalin", typeof(ToTelsalin), FieldAttributes.Private | FieldAttributes.Static);
			_idxBuilder = _TypeBuilder.DefineField("$idx", typeof(int), FieldAttributes.Private);
			DefineIDXGetter();
			DefineFieldInitializers();
		}
		return this;
	}

	// A type of the classes being made, else of the assemblies in use.
	System.Type FindType(Hashtable d, string name)
	{
		// A name found in the dictionary wins over an assembly type with the same name.
		System.Type t = d[name] as System.Type;
		return null != t ? t : Module1._IsType(_ac, name);
	}

	// Each overload: a method calling ToTelsalin.Call with the function's name, the instance
	// (0 when shared), its arguments (none, one, or an object[]) and the declared result type.
	public void EmitFunctionOverloads(Hashtable _NamespaceDictionary, LOCALP *fn)
	{
		// Produces one method per signature of fn; each signature becomes a separate overload with
		// the same name.
		foreach (FunctionDefinition d in GetFunctionDefinitions(fn)) {
			// Only instance base methods with exactly these argument types count. A virtual,
			// non-final match means the new method overrides it.
			MethodInfo bm = _TypeBuilder.BaseType == null ? null : _TypeBuilder.BaseType.GetMethod(d.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, d.ArgTypes, null);
			bool over = bm != null && bm.IsVirtual && !bm.IsFinal;
			// A method with the same name and arguments on any implemented interface also makes
			// the new method virtual.
			foreach (System.Type i in _TypeBuilder.GetInterfaces()) over |= null != i.GetMethod(d.Name, d.ArgTypes);
			// The checks run in order: shared functions become static, overrides of protected base
			// methods become protected virtual, other overrides and interface members become
			// public virtual, and everything else becomes public non-virtual.
			MethodBuilder mb = 0 != (d.atts & MethodAttributes.Static) ? TypeBuilder_DefineStaticMethod(_TypeBuilder, d.Name, d.ReturnType, d.ArgTypes)
				: over && bm != null && bm.IsFamily ? TypeBuilder_DefineFamilyMethod(_TypeBuilder, d.Name, d.ReturnType, d.ArgTypes)
				: over || 0 != IsInterface() ? TypeBuilder_DefineVirtualMethod(_TypeBuilder, d.Name, d.ReturnType, d.ArgTypes)
				: TypeBuilder_DefineMethod(_TypeBuilder, d.Name, d.ReturnType, d.ArgTypes);
			// Parameter positions start at 1 because position 0 describes the return value.
			for (int i = 0; i < d.ArgTypes.Length; i++) mb.DefineParameter(i + 1, ParameterAttributes.None, d.ArgNames[i]);
			// Interface methods keep no body.
			if (0 != IsInterface()) continue;
			if (over) EmitBaseDefinitionCall(mb, d.ArgTypes);
			ILGenerator IL = mb.GetILGenerator();
			IL.Emit(OpCodes.Ldsfld, _ToTelsalinBuilder);
			IL.Emit(OpCodes.Ldstr, d.Name);
			IL.Emit(OpCodes.Ldnull);
			// Shared functions pass 0 where instance methods pass this.$idx.
			if (mb.IsStatic) IL.Emit(OpCodes.Ldc_I4_0);
			else { IL.Emit(OpCodes.Ldarg_0); IL.Emit(OpCodes.Ldfld, _idxBuilder); }
			// a0 skips this for instance methods, so the first argument is ldarg 1 for them and
			// ldarg 0 for static methods.
			int a0 = mb.IsStatic ? 0 : 1, n = d.ArgTypes.Length;
			// No arguments pass null, one argument passes itself boxed, and several pass an
			// object[]. For example, (int a, string b) gives newarr 2, then dup, 0, ldarg 1, box
			// int, stelem, then dup, 1, ldarg 2, stelem.
			if (n == 0) IL.Emit(OpCodes.Ldnull);
			if (n > 1) { IL.Emit(OpCodes.Ldc_I4, n); IL.Emit(OpCodes.Newarr, typeof(object)); }
			for (int i = 0; i < n; i++) {
				if (n > 1) { IL.Emit(OpCodes.Dup); IL.Emit(OpCodes.Ldc_I4, i); }
				IL.Emit(OpCodes.Ldarg, (short)(a0 + i));
				if (d.ArgTypes[i].IsValueType) IL.Emit(OpCodes.Box, d.ArgTypes[i]);
				if (n > 1) IL.Emit(OpCodes.Stelem_Ref);
			}
			// A void method passes a null type and discards Call's result; any other method passes
			// its return type and unboxes or casts the returned object with Unbox_Any.
			bool v = d.ReturnType == typeof(void);
			if (v) IL.Emit(OpCodes.Ldnull);
			else { IL.Emit(OpCodes.Ldtoken, d.ReturnType); IL.Emit(OpCodes.Call, typeof(System.Type).GetMethod("GetTypeFromHandle")); }
			IL.Emit(OpCodes.Call, typeof(ToTelsalin).GetMethod("Call"));
			if (v) IL.Emit(OpCodes.Pop);
			else IL.Emit(OpCodes.Unbox_Any, d.ReturnType);
			IL.Emit(OpCodes.Ret);
		}
	}
	// A field (fld: its symbol, its type's name, its initial value or 0), or a property whose
	// accessors run the APL when the field is triggered.
	public void EmitField(Hashtable _NamespaceDictionary, LOCALP *fld, uint flags)
	{
		string name = Module1.SymToString(fld->pock);
		System.Type ft;
		// The fixed statement pins the description string so its char* stays valid during the
		// call. A missing type falls back to object.
		fixed (char *c = "the field " + name) ft = GetActiveType(_NamespaceDictionary, fld[1].pock, flags, typeof(object), c);
		// A triggered field has no storage in the type; its get and set go through the runtime by
		// name.
		if (0 != (flags & DYNATYPE_TRIGGERED)) {
			PropertyBuilder pb = _TypeBuilder.DefineProperty(name, PropertyAttributes.None, ft, null);
			pb.SetGetMethod(DefineTriggeredGetter(fld, ft));
			pb.SetSetMethod(DefineTriggeredSetter(fld, ft));
			return;
		}
		FieldBuilder fb = _TypeBuilder.DefineField(name, ft, FieldAttributes.Public | (0 != (flags & DYNATYPE_SHARED) ? FieldAttributes.Static : 0));
		// Without an initial value the field keeps the CLR default and gets no initializer call.
		if (null == fld[2].pock) return;
		// The value is converted to the field type, binary-serialized, and stored as bytes in an
		// InitialFieldValue attribute on the field. The initializer call is queued on the shared
		// or instance list according to whether the field is static.
		MemoryStream m = new MemoryStream();
		new BinaryFormatter().Serialize(m, Module1.PockToType(sdyalog, fld[2].pock, -1, ft));
		fb.SetCustomAttribute(new CustomAttributeBuilder(typeof(InitialFieldValue).GetConstructor(new System.Type[] { typeof(byte[]) }), new object[] { m.ToArray() }));
		(fb.IsStatic ? _InitializedSharedFields : _InitializedInstanceFields).Add(fb);
	}

	// An event (evt: its symbol, its delegate type's name) kept, as C# does, in a private field of its name.
	public void EmitEvent(Hashtable _NamespaceDictionary, LOCALP *evt)
	{
		string name = Module1.SymToString(evt->pock);
		System.Type et;
		// An event with no delegate type name uses EventHandler.
		fixed (char *c = "the event " + name) et = GetActiveType(_NamespaceDictionary, evt[1].pock, 0, typeof(EventHandler), c);
		FieldBuilder fb = _TypeBuilder.DefineField(name, et, FieldAttributes.Private);
		EventBuilder eb = _TypeBuilder.DefineEvent(name, EventAttributes.None, et);
		// The add and remove accessors differ only in calling Delegate.Combine or Delegate.Remove
		// on the backing field.
		eb.SetAddOnMethod(DefineEventAccessor("add_", fb, "Combine"));
		eb.SetRemoveOnMethod(DefineEventAccessor("remove_", fb, "Remove"));
		_EventTypes.Add(et);
	}

	MethodBuilder DefineEventAccessor(string prefix, FieldBuilder fb, string op)
	{
		// Both accessors are public instance methods taking the delegate. They are not
		// synchronized, so concurrent adds can lose a handler.
		MethodBuilder mb = _TypeBuilder.DefineMethod(prefix + fb.Name, MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName, null, new System.Type[] { fb.FieldType });
		ILGenerator IL = mb.GetILGenerator();
		IL.Emit(OpCodes.Ldarg_0);
		IL.Emit(OpCodes.Ldarg_0);
		IL.Emit(OpCodes.Ldfld, fb);
		IL.Emit(OpCodes.Ldarg_1);
		// Computes this.field = (T)op(this.field, value). The cast is needed because Combine and
		// Remove return Delegate.
		IL.Emit(OpCodes.Call, typeof(Delegate).GetMethod(op, new System.Type[] { typeof(Delegate), typeof(Delegate) }));
		IL.Emit(OpCodes.Castclass, fb.FieldType);
		IL.Emit(OpCodes.Stfld, fb);
		IL.Emit(OpCodes.Ret);
		return mb;
	}

	// The class constructor (exports only), the instance constructor, the field initialisers; then the type.
	public int FinalizeNamespace()
	{
		if (0 == IsInterface()) {
			ILGenerator IL;
			// Only the _ptrs == 0 path has a class constructor; with pointers the ToTelsalin
			// object is created per instance instead.
			if (0 == _ptrs) {
				IL = _TypeBuilder.DefineTypeInitializer().GetILGenerator();
				EmitClassConstructorBody(IL, null);
				IL.Emit(OpCodes.Ret);
			}
			IL = TypeBuilder_DefineConstructor(_TypeBuilder, System.Type.EmptyTypes).GetILGenerator();
			// The base constructor call is emitted before the runtime setup, and nothing is called
			// when the base type has no parameterless constructor.
			EmitBaseConstructor(_TypeBuilder, IL);
			EmitConstructorBody(IL);
			IL.Emit(OpCodes.Ret);
			// The initializer bodies are written here, after every field has been queued and
			// before CreateType seals the type.
			DefineInstanceFieldInitializers();
			DefineSharedFieldInitializers();
		}
		_TypeBuilder.CreateType();
		return 1;
	}

	static Pocket *Item(Pocket *p, uint i)
	{
		// Skips an 8-byte header plus 4 bytes for each unit of bits 4 to 7 of typ, then reads the
		// i-th 32-bit pointer. For example, typ 0x21 puts item 0 at offset 16.
		return (Pocket*)((int*)((byte*)p + 8 + 4 * ((p->typ >> 4) & 15)))[i];
	}

	// fn: the function at +8 its symbols, at +12 its tokens (token 0 its name, token k the name of
	// argument k), at +16 its signatures (each the names of its result type and argument types),
	// at +20 its flags.
	internal FunctionDefinition[] GetFunctionDefinitions(LOCALP *fn)
	{
		Pocket *f = fn->pock;
		Pocket *code = (Pocket*)*(int*)((int)f + 12);
		Pocket *sigs = (Pocket*)*(int*)((int)f + 16);
		string name = FunctionName(f);
		FunctionDefinition[] all = new FunctionDefinition[0];
		// Each signature yields one definition, so a function with three signatures becomes three
		// overloads.
		for (uint i = 0; i < Module1.Bound(sigs); i++) {
			Pocket *sig = Item(sigs, i);
			FunctionDefinition d = new FunctionDefinition();
			// Item 0 of a signature is the result type, so the argument count is the bound minus
			// one.
			int n = (int)Module1.Bound(sig) - 1;
			d.Name = name;
			// Whether the method is static comes from the function's flags at +20, so every
			// overload of a function is either static or instance.
			d.atts = 0 != (*(uint*)((int)f + 20) & DYNATYPE_SHARED) ? MethodAttributes.Static : 0;
			d.ArgTypes = new System.Type[n];
			d.ArgNames = new string[n];
			// A missing or empty result type makes the overload void.
			fixed (char *c = "the result of " + name) d.ReturnType = GetActiveType(_NamespaceDictionary, Item(sig, 0), 0, typeof(void), c);
			for (int k = 0; k < n; k++) {
				// Argument k is named by token k+1, because token 0 holds the function's own name.
				d.ArgNames[k] = Module1.SymToString((Pocket*)*(int*)(*(int*)((int)f + 8) + 8 + 4 * TokenSymbolIndex(code, (uint)k + 1)));
				fixed (char *c = d.ArgNames[k] + " of " + name) d.ArgTypes[k] = GetActiveType(_NamespaceDictionary, Item(sig, (uint)k + 1), 0, typeof(object), c);
			}
			all = d.Append(all);
		}
		return all;
	}

	// The type named by the text p, or tDefault when p is empty or (with a warning) names none.
	public System.Type GetActiveType(Hashtable _NamespaceDictionary, Pocket *p, uint flags, System.Type tDefault, char * desc, int warn)
	{
		// A null pocket and empty text both count as not given, and then tDefault is returned
		// without a warning.
		string s = null == p ? null : Module1.PockToString(p);
		if (null == s || 0 == s.Length) return tDefault;
		System.Type t = FindType(_NamespaceDictionary, s);
		if (null == t && 0 != warn) Module1.OutputStringAsWarning(sdyalog, 0, "The type \"" + s + "\" of " + new string(desc) + " could not be found; " + tDefault + " is used.");
		return null == t ? tDefault : t;
	}
}
