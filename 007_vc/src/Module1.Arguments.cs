/*
 * Scores how well APL values held in native pockets fit .NET parameters, converts them to argument
 * arrays, and builds dynamic delegate types whose Invoke forwards to ToTelsalin.Call.
 * CallCanCoerce reads a pocket's element-type field and sends it to one of the CanCoerce* scorers,
 * falling back to CanCoerceObject when that scorer gives 0. CanCoerceArguments sums the
 * per-parameter scores, FindMatch picks the best-scoring method, and CoerceParameters and
 * PockToArguments then build the Object[] for the call. Generated delegates are reused by name and
 * wired to events through a Hashtable that records one handler per event. Objects cross the
 * boundary as handles from SaveObject and GetSavedObject, and the event and base-constructor paths
 * release the handles they pass along.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Reflection;
using System.Reflection.Emit;
using Telsalin;
using TelsalinNet;

unsafe partial class Module1
{

    /// <summary>
    /// Returns a type with a private Invoke matching the signature of method, with five private
    /// fields that DefineDelegateConstructor fills. Invoke pushes the function name, a null, the
    /// instance number, the arguments and the return Type, then calls ToTelsalin.Call on the stored
    /// bridge object. It returns null when no delegate assembly is available. A type already
    /// defined under name is returned unchanged, so fn is used only in name-independent IL and not
    /// in the lookup.
    /// </summary>
    internal static Type CreateDelegateType(String name, String fn, MethodInfo method)
    {
        /*
         * Define delegate class
         */
        AssemblyBuilder AssemblyBuilder;
        TypeBuilder _TypeBuilder = null;
        FieldBuilder[] FieldBuilders;
        Type[] ArgTypes;
        Type resultType = null;

        AssemblyBuilder = TelsalinDelegateAssembly.GetAssembly();
        if (AssemblyBuilder != null)
        {
            // Reuse matters because callers build name from the delegate type and its handle, so
            // each delegate type is emitted at most once per assembly.
            resultType = FindType(AssemblyBuilder, name);
            if (null == resultType)
            {
                // Each generated type gets its own dynamic module, named after the type, in the
                // shared assembly.
                _TypeBuilder = AssemblyBuilder.DefineDynamicModule(name + "_Module")
                    .DefineType(name, TypeAttributes.Public, null);

                // The field order is fixed: the IL below reads fields 0, 1 and 2 by index, so
                // reordering these breaks the emitted Invoke.
                FieldBuilders = new FieldBuilder[5];
                FieldBuilders[0] = _TypeBuilder.DefineField("$ToTelsalin", typeof(ToTelsalin), FieldAttributes.Private);
                FieldBuilders[1] = _TypeBuilder.DefineField("$inst", typeof(Int32), FieldAttributes.Private);
                FieldBuilders[2] = _TypeBuilder.DefineField("$FnName", typeof(String), FieldAttributes.Private);
                FieldBuilders[3] = _TypeBuilder.DefineField("$cls", typeof(Int32), FieldAttributes.Private);
                FieldBuilders[4] = _TypeBuilder.DefineField("$owner", typeof(Object), FieldAttributes.Private);
                DefineDelegateConstructor(_TypeBuilder, FieldBuilders);

                int n;

                ParameterInfo[] i_params = method.GetParameters();

                n = i_params.Length;
                ArgTypes = new Type[n];
                for (int i = 0; i < i_params.Length; i++)
                {
                    ArgTypes[i] = i_params[i].ParameterType;
                }
                // Invoke takes exactly the delegate's parameter types and return type, so
                // Delegate.CreateDelegate can later bind it to that delegate type.
                MethodBuilder mb = TypeBuilder_DefineMethod(_TypeBuilder, "Invoke", method.ReturnType, ArgTypes);
                ILGenerator gen = mb.GetILGenerator();

                for (int i = 0; i < i_params.Length; i++)
                {
                    // DefineParameter positions start at 1 because position 0 denotes the return
                    // value; this copies each parameter's name and attributes.
                    mb.DefineParameter(i + 1, i_params[i].Attributes, i_params[i].Name);
                }

                //
                // ToTelsalin.Call (fnname,inst,class
                gen.Emit(OpCodes.Ldarg_0);
                // Stack after these six instructions: bridge object, function name, null, then the
                // instance number from the $inst field.
                gen.Emit(OpCodes.Ldfld, FieldBuilders[0]);
                gen.Emit(OpCodes.Ldarg_0);
                gen.Emit(OpCodes.Ldfld, FieldBuilders[2]);
                gen.Emit(OpCodes.Ldnull);
                gen.Emit(OpCodes.Ldarg_0);
                gen.Emit(OpCodes.Ldfld, FieldBuilders[1]);

                // The argument slot holds null for no parameters, the lone argument itself for
                // one, or an object[] of all of them for two or more.
                switch (ArgTypes.Length)
                {
                    case 0:
                        gen.Emit(OpCodes.Ldnull);
                        break;
                    case 1:
                        if (ArgTypes[0].IsValueType)
                        {
                            // Ldarg index 1 because argument 0 of an instance method is this;
                            // value types are boxed so Call receives an object.
                            gen.Emit(OpCodes.Ldarg, (short)1);
                            gen.Emit(OpCodes.Box, ArgTypes[0]);
                        }
                        else
                        {
                            gen.Emit(OpCodes.Ldarg_1);
                        }
                        break;
                    default:
                        // For Invoke(int a, string b) this emits new object[2], then arr[0] =
                        // box(a) and arr[1] = b, each through Dup, index, load and Stelem_Ref.
                        gen.Emit(OpCodes.Ldc_I4, n);
                        gen.Emit(OpCodes.Newarr, typeof(Object));
                        for (int i = 0; i < ArgTypes.Length; i++)
                        {
                            gen.Emit(OpCodes.Dup);
                            gen.Emit(OpCodes.Ldc_I4, i);
                            if (ArgTypes[i].IsValueType)
                            {
                                gen.Emit(OpCodes.Ldarg, (short)(i + 1));
                                gen.Emit(OpCodes.Box, ArgTypes[i]);
                            }
                            else
                            {
                                gen.Emit(OpCodes.Ldarg, (short)(i + 1));
                            }
                            // Stelem_Ref consumes the array copy left by Dup, the index and the
                            // value, leaving the original array on the stack for the next item.
                            gen.Emit(OpCodes.Stelem_Ref);
                        }
                        break;
                }

                // (Type t,object val)
                if (!Utils.IsVoid(method.ReturnType))
                {
                    // Ldtoken followed by Type.GetTypeFromHandle is the IL form of
                    // typeof(ReturnType), so Call is told what type to produce.
                    MethodInfo gettypefromhandle = typeof(Type).GetMethod("GetTypeFromHandle");
                    gen.Emit(OpCodes.Ldtoken, method.ReturnType);
                    gen.Emit(OpCodes.Call, gettypefromhandle);
                }
                else
                    gen.Emit(OpCodes.Ldnull);

                // GetMethod by name alone throws if ToTelsalin has more than one public method
                // called Call.
                MethodInfo f1 = typeof(ToTelsalin).GetMethod("Call");
                gen.Emit(OpCodes.Callvirt, f1);


                // A value-type result comes back boxed and is unboxed to the declared type; for a
                // void Invoke the value Call leaves on the stack is dropped so the stack is empty
                // at Ret.
                if ((null != method.ReturnType)
                        && !method.ReturnType.Equals(typeof(void)))
                {
                    if (method.ReturnType.IsValueType)
                        gen.Emit(OpCodes.Unbox_Any, method.ReturnType);
                }
                else
                {
                    gen.Emit(OpCodes.Pop);
                }

                gen.Emit(OpCodes.Ret);
                // CreateType completes the type; no members can be added to it afterwards.
                resultType = _TypeBuilder.CreateType();
            }
        }
        return resultType;
    }

    internal static Delegate CreateDelegate(sTelsalinInterfaces* sdyalog, Type t, Object[] Args)
    {
        // Args must hold the thunk pointer, the class number and the function name in positions 0,
        // 1 and 2; the name is cast directly, so a non-string there throws.
        int ptrs = Convert.ToInt32(Args[0]);
        int cls = Convert.ToInt32(Args[1]);
        return CreateNamedDelegate(sdyalog, ptrs, cls, t, (String)Args[2]);
    }

    internal static void _EmitClearAppDomain()
    {
    }

    /// <summary>
    /// Counts how many of the namespace's function definitions match an overridable instance method
    /// of the saved type. A definition matches when a method has its name and exact argument types,
    /// is virtual, and has an equal return type.
    /// </summary>
    internal static UInt32 _FindOverrideTargets(sTelsalinInterfaces* sdyalog, void* type, void* hac, LOCALP* Fn)
    {
        TelsalinNamespace ns = new TelsalinNamespace(sdyalog, hac);
        FunctionDefinition[] Defs = ns.GetFunctionDefinitions(Fn);
        UInt32 cnt = 0;

        Type type1 = GetSavedType(null, type);
        for (int i = 0; i < Defs.Length; i++)
        {
            FunctionDefinition d = Defs[i];
            // Binder and modifiers are null, so only methods whose parameter types equal
            // d.ArgTypes exactly are found; no widening is considered.
            MethodInfo method = type1.GetMethod(d.Name,
                               BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                               null,
                               CallingConventions.Any,
                               d.ArgTypes,
                               null);
            if (method != null)
            {
                bool eqty;
                Type resty = method.ReturnType;
                // eqty is true when both return types are null or both are set; the next test
                // additionally requires a non-null, equal return type, so a null return type never
                // counts.
                eqty = (resty == null) == (Defs[i].ReturnType == null);
                if (eqty && (method.Attributes & MethodAttributes.Virtual) == MethodAttributes.Virtual
                               && (resty != null && resty.Equals(Defs[i].ReturnType)))
                {
                    cnt++;
                }


            }
        }
        return cnt;
    }

    /*
     * Implement virtual functions and constructors
     */

    internal static MethodBuilder TypeBuilder_DefineVirtualMethod(TypeBuilder _TypeBuilder, String name, Type Result, Type[] ArgTypes)
    {
        // FamANDAssem (2) combined with Family (4) gives access bits 6, the value of
        // MethodAttributes.Public, so the method is public and virtual.
        return (_TypeBuilder.DefineMethod(name, MethodAttributes.Virtual | MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.HideBySig, Result, ArgTypes));
    }

    internal static MethodBuilder TypeBuilder_DefineMethod(TypeBuilder _TypeBuilder, String name, Type Result, Type[] ArgTypes)
    {
        // Non-virtual and protected; CreateDelegateType uses this for the generated Invoke.
        return (_TypeBuilder.DefineMethod(name, MethodAttributes.Family | MethodAttributes.HideBySig, Result, ArgTypes));
    }

    internal static MethodBuilder TypeBuilder_DefineFamilyMethod(TypeBuilder _TypeBuilder, String name, Type Result, Type[] ArgTypes)
    {
        return (_TypeBuilder.DefineMethod(name, MethodAttributes.Virtual | MethodAttributes.Family | MethodAttributes.HideBySig, Result, ArgTypes));
    }

    internal static MethodBuilder TypeBuilder_DefinePrivateMethod(TypeBuilder _TypeBuilder, String name, Type Result, Type[] ArgTypes)
    {
        return (_TypeBuilder.DefineMethod(name, MethodAttributes.Virtual | MethodAttributes.Private | MethodAttributes.HideBySig, Result, ArgTypes));
    }

    internal static MethodBuilder TypeBuilder_DefineStaticMethod(TypeBuilder _TypeBuilder, String name, Type Result, Type[] ArgTypes)
    {
        return (_TypeBuilder.DefineMethod(name, MethodAttributes.Static, Result, ArgTypes));
    }

    internal static ConstructorBuilder TypeBuilder_DefineConstructor(TypeBuilder _TypeBuilder, Type[] ArgTypes)
    {
        return _TypeBuilder.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, ArgTypes);
    }

    // Array conversions ...
    internal static int CanCoerceFunction(Pocket* P, Type t, TypeCode tcode) // *x arg to Node
    {
        // A function pocket can go to a parameter only when the parameter is a delegate type; the
        // score is whatever IsDelegate returns.
        return IsDelegate(t);
    }

    /// <summary>
    /// Scores are on one scale for all scorers: 0 means no conversion, 200 an exact match, lower
    /// values weaker conversions. A Boolean target beats an enum (75), which beats the six listed
    /// numeric types (50); anything else gives 0.
    /// </summary>
    internal static int CanCoerceBool(Pocket* p, Type t, TypeCode tcode) // Bool => Boolean
    {

        int rslt = 0;
        if (tcode == TypeCode.Boolean)
            return 200;
        if (t.IsEnum)
            return 75;
        switch (tcode)
        {
            case TypeCode.Int16:
            case TypeCode.UInt16:
            case TypeCode.Int32:
            case TypeCode.UInt32:
            case TypeCode.Single:
            case TypeCode.Double:
                rslt = 50;
                break;
        }

        return rslt;
    }

    internal static int CanCoerceChar(Pocket* p, Type t, TypeCode tcode) // Char / [X.] X_Vector
    {

        int rslt = 0;
        // For an array target CallCanCoerce has already replaced tcode with the element's type
        // code, so only char[] scores here.
        if (t.IsArray)
        {
            rslt = tcode == TypeCode.Char ? 200 : 0;
        }
        else
        {
            // Switches on the rank field: a scalar fits a Char exactly; a vector fits a Char at
            // 200 or a String at 150; a rank of 2 or more scores 0 here and is left to
            // CanCoerceObject.
            switch (((int)p->typ >> 4) & 15)
            {
                case 0:
                    rslt = tcode == TypeCode.Char ? 200 : 0;
                    break;
                case 1:
                    if (tcode == TypeCode.String)
                        rslt = 150;
                    else if (tcode == TypeCode.Char)
                        rslt = 200;
                    break;
            }
        }
        return rslt;
    }

    /// <summary>
    /// Tests run in order, so SByte (200) outranks Byte (150), enum (75), the wider integers and
    /// Object (100), and the floating and Boolean types (50).
    /// </summary>
    internal static int CanCoerceInt8(Pocket* p, Type t, TypeCode tcode) // 8-bit => SByte
    {
        if (tcode == TypeCode.SByte)
            return 200;
        if (tcode == TypeCode.Byte)
            return 150;
        if (t.IsEnum)
            return 75;

        switch (tcode)
        {
            case TypeCode.Single:
            case TypeCode.Double:
            case TypeCode.Boolean:
                return 50;
            case TypeCode.Int32:
            case TypeCode.UInt32:
            case TypeCode.Int16:
            case TypeCode.UInt16:
                return 100;
            default:
                if (t.Equals(typeof(System.Object)))
                    return 100;
                else
                    return 0;
        }
    }
    /// <summary>
    /// Returns 1 when every 16-bit item lies in 0 through 255, 0 at the first that does not; an
    /// empty vector gives 1.
    /// </summary>
    internal static int FitsInBytes(Pocket* p)  // 16-bit vector whose items all fit in a byte
    {
        uint n;
        short* idata;
        short t;

        n = Bound(p);
        // Item data follows an 8-byte header and one 4-byte length per dimension; for a rank-2
        // pocket it starts at byte 16.
        idata = (short*)((byte*)p + 8 + (((int)p->typ >> 4) & 15) * 4);
        while (n > 0)
        {
            n--;
            t = *idata;
            if (t < 0 || t > 255)
                return 0;
            idata++;
        }
        return 1;
    }
    /// <summary>
    /// A Byte target scores 150 only when the data passes FitsInBytes, so 16-bit values like 300 or
    /// -1 cannot be chosen for a Byte parameter.
    /// </summary>
    internal static int CanCoerceInt16(Pocket* p, Type t, TypeCode tcode)  // Char / 16-bit / Byte(*FitsInBytes) => Int16
    {
        if (tcode == TypeCode.Int16)
            return 200;

        if (t.IsEnum)
            return 75;

        switch (tcode)
        {
            case TypeCode.Single:
            case TypeCode.Double:
            case TypeCode.Boolean:
                return 50;
        }
        if (tcode == TypeCode.Byte)
            return FitsInBytes(p) == 0 ? 0 : 150;

        switch (tcode)
        {
            case TypeCode.Int32:
            case TypeCode.UInt32:
            case TypeCode.UInt16:
                return 100;
            default:
                if (t.Equals(typeof(System.Object)))
                    return 100;
                else
                    return 0;
        }
    }
    internal static int CanCoerceInt32(Pocket* p, Type t, TypeCode tcode) // Char/ 16bit/ 8bit / 32bit => Int32
    {
        // The enum test comes first, so even an enum whose underlying type is Int32 scores 75
        // rather than 200.
        if (t.IsEnum)
            return 75;              // enum support

        if (tcode == TypeCode.Int32)
            return 200;

        switch (tcode)
        {
            case TypeCode.Single:
            case TypeCode.Double:
            case TypeCode.Boolean:
                return 50;
            case TypeCode.UInt32:
                return 100;
            default:
                if (t.Equals(typeof(System.Object)))
                    return 100;
                else
                    return 0;
        }
    }
    /// <summary>
    /// Double scores 210, above the usual exact 200, so a double-precision pocket prefers Double
    /// over any other candidate; Decimal gets 185 and Single 60.
    /// </summary>
    internal static int CanCoerceDouble(Pocket* p, Type t, TypeCode tcode)    // Char / Complex,C8 => Double
    {
        if (tcode == TypeCode.Double)  // CANT TURN INTO DECIMAL
            return 210;

        if (tcode == TypeCode.Decimal)
            return 185;

        return tcode == TypeCode.Single ? 60 : 0;
    }
    internal static int CanCoerceDecimal(Pocket* p, Type t, TypeCode tcode) // C8,Complex,Numeric => Decimal
    {

        if (tcode == TypeCode.Decimal)
            return 210;

        if (tcode == TypeCode.Double || tcode == TypeCode.Single)
            return 60;

        // Dec128 is treated as an exact match for decimal128 data, like Decimal.
        return t == typeof(Dec128) ? 210 : 0;
    }
    /// <summary>
    /// A nested scalar is scored by its single enclosed item against t. For an array target only
    /// the first item is scored, against the element type. A nested pocket of rank 1 or more with a
    /// non-array target scores 0.
    /// </summary>
    internal static int CanCoerceNested(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, TypeCode tcode) // []Foo => Foo[]
    {
        int isScalar = 0;

        if (((int)p->typ & 240) == 0)
        {
            // The word right after the header is read as a pointer to the enclosed pocket.
            isScalar = CallCanCoerce(sdyalog, (Pocket*)*(int*)((byte*)p + 8), t, tcode);
        }
        else if (t.IsArray)
        {
            Type et = t.GetElementType();
            Pocket* data;
            TypeCode etcode = Type.GetTypeCode(et);

            data = (Pocket*)*(int*)((byte*)p + 8 + (((int)p->typ >> 4) & 15) * 4);
            isScalar = CallCanCoerce(sdyalog, data, et, etcode);
        }
        return isScalar;
    }

    internal static int CanCoerceObject(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, TypeCode tcode) // Object covariance
    {
        // Converts the pocket to a .NET object first; every test below works on that object rather
        // than on the raw pocket.
        object value = NSRtoObject(sdyalog, p);
        if (t.IsByRef || Utils.Type_IsArray(t))
        {
            var bref = ByRef.Convert(value);
            if (bref != null)
            { // assume bref.Value will become value .. can get really confusing otherwise
                _ = bref.Value;
                return 200;
            }
        }
        if ((null == value) && (tcode == TypeCode.Object))
            return 200;
        if (t.IsInstanceOfType(value))
            return Utils.typeof_Object().Equals(t) ? 4 : 200;
        // A numeric pocket going to a numeric CLR type scores only 2 here, as a last resort after
        // the typed scorers returned 0.
        if (0 != CanCoerceNumber(sdyalog, p, t, tcode))                  // Yes, you can coerce APL nos <=> CLR nos
            return 2;
        // An enum object going to a non-enum Int32 parameter scores 75, the same as an integer
        // going to an enum.
        if (!t.IsEnum && tcode == TypeCode.Int32 && value != null && value.GetType().IsEnum)
            return 75;

        return 0;
    }

    internal static int CanCoerceIndexed(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, TypeCode tcode) // Pocket -> Pocket
    {
        return CallCanCoerce(sdyalog, p, t, tcode);
    }

    /// <summary>
    /// Returns the sum of the per-parameter scores, or 0 as soon as any parameter scores 0. For a
    /// nested vector of two items against (int, string), item 0 is scored against int and item 1
    /// against string; two exact matches give 400.
    /// </summary>
    internal static int CanCoerceArguments(sTelsalinInterfaces* sdyalog, Pocket* p, ParameterInfo[] Params) // supports function overloads
    {
        int Score = 0;
        uint typ = (uint)p->typ;

        // Low type nibble 15 or 7 marks an array pocket; (typ & 240) > 16 means rank 2 or more,
        // which can fill only a single array or Object parameter.
        if ((typ & 15) == 15 || (typ & 15) == 7)
        {
            if ((typ & 240) > 16 && (Params.Length != 1 || !(Params[0].ParameterType.IsArray || Params[0].ParameterType == typeof(Object))))
                return 0; // FAIL.. too many arguments, unless one array or object takes them whole
        }

        for (int i = 0; i < Params.Length; i++)
        {
            int Try;
            Type tryType = Params[i].ParameterType;
            TypeCode tcode = Type.GetTypeCode(tryType);

            typ = (uint)p->typ;
            if ((typ & 15) == 15 || (typ & 15) == 7)
            {
                uint rank = (typ >> 4) & 15;
                if (rank <= 1)
                {
                    // A nested scalar or vector supplies argument i from its item i, the pointer i
                    // words past the dimension words.
                    if ((typ & 3840) == 1536)
                    {
                        Try = CallCanCoerce(sdyalog, (Pocket*)*(int*)((byte*)p + 8 + (rank + (uint)i) * 4), tryType, tcode);
                        if (Try == 0)
                            return 0;   // FAIL
                    }
                    else
                    {
                        // Any other pocket is scored whole against every parameter.
                        Try = CallCanCoerce(sdyalog, p, tryType, tcode);
                        if (Try == 0)
                            return 0; // FAIL
                    }
                }
                else
                {
                    Try = CallCanCoerce(sdyalog, p, tryType, tcode);
                    if (Try == 0)
                        return 0;       // FAIL
                }
            }
            else
            {
                Try = CallCanCoerce(sdyalog, p, tryType, tcode);
                if (Try == 0)
                    return 0; // FAIL
            }

            Score += Try;
        }

        return Score;
    }

    /// <summary>
    /// Builds one object per parameter, using the same split as CanCoerceArguments: items of a
    /// nested scalar or vector are converted one each, with -1 as PockToType's index; otherwise the
    /// whole pocket is passed along with the position i.
    /// </summary>
    internal static Object[] PockToArguments(sTelsalinInterfaces* sdyalog, Pocket* p, ParameterInfo[] Params)
    {
        int i;
        int sz = Params.Length;
        Object[] Args = new Object[sz];
        for (i = 0; i < Params.Length; i++)
        {
            uint typ = (uint)p->typ;
            uint rank = (typ >> 4) & 15;
            if ((typ & 3840) == 1536 && rank <= 1)
                Args[i] = PockToType(sdyalog, (Pocket*)*(int*)((byte*)p + 8 + (rank + (uint)i) * 4), -1, Params[i].ParameterType);
            else
                Args[i] = PockToType(sdyalog, p, i, Params[i].ParameterType);
        }
        return Args;
    }

    /// <summary>
    /// Writes Args[i] into each non-null ByRef at the same position; byrefs sets the count, so Args
    /// must be at least as long.
    /// </summary>
    internal static void FillByRefs(ByRef[] byrefs, Object[] Args)
    {
        for (int i = 0; i < byrefs.Length; i++)
        {
            if (byrefs[i] != null)
                byrefs[i].Value = Args[i];
        }
    }

    /// <summary>
    /// Keeps public and protected instance constructors in the order GetConstructors returns them.
    /// The array is counted and then filled in two passes. _CallBaseConstructor indexes a second
    /// call's result by position, so the selection depends on that order.
    /// </summary>
    internal static ConstructorInfo[] GetAccessibleConstructors(System.Type t)
    {
        ConstructorInfo[] all_ctors;

        /* Filter out the non public or family.. */

        ConstructorInfo[] bases;

        all_ctors = t.GetConstructors(
                       BindingFlags.Instance
                       | BindingFlags.Public
                       | BindingFlags.NonPublic
                       );
        int S, s;
        S = 0;
        for (s = 0; s < all_ctors.Length; s++)
        {
            if (all_ctors[s].IsFamily || all_ctors[s].IsPublic)
            {
                S++;
            }
        }
        bases = new ConstructorInfo[S];
        S = 0;
        for (s = 0; s < all_ctors.Length; s++)
        {
            if (all_ctors[s].IsFamily || all_ctors[s].IsPublic)
            {
                bases[S++] = all_ctors[s];
            }
        }
        return bases;
    }

    internal static int _FindBaseConstructorMatch(sTelsalinInterfaces* sdyalog, tagNET_FROM_APL* from_apl)
    {
        // -11 is returned when anything in the lookup or matching throws; otherwise
        // _FindMethodMatch's result is returned.
        Int32 rslt = -11;
        try
        {
            ConstructorInfo[] bases = GetAccessibleConstructors(
                GetSavedType(null, from_apl->TypeId).BaseType);

            rslt = _FindMethodMatch(sdyalog, from_apl, bases);
        }
        catch (Exception)
        {
        }
        return rslt;
    }

    internal static int _CallBaseConstructor(sTelsalinInterfaces* sdyalog, tagNET_FROM_APL* from_apl)
    {
        Object[] Args;
        Object inst;

        int selected_index = 0;
        try
        {
            // The constructor comes from the saved type's base class and runs on the already
            // existing instance, as a chained base-constructor call.
            Type caller = GetSavedType(null, from_apl->TypeId).BaseType;
            inst = GetSavedObject(from_apl->ObjectId);
            Args = (Object[])GetSavedObject(from_apl->ArgsId);

            // ConstructorInfo.Invoke(obj, args) runs the constructor on obj instead of allocating
            // a new object.
            GetAccessibleConstructors(caller)[from_apl->selected_method_index].Invoke(inst, Args);
        }
        catch (Exception anything)
        {
            // The exception is saved as a handle and flagged with ECNET so the caller reports it
            // to APL instead of it propagating.
            from_apl->ErrorId = SaveObject(anything);
            from_apl->ErrorNumber = (int)ERRORS.ECNET;
        }
        return selected_index;
    }

    /// <summary>
    /// For each entry of d, the key names a public instance event of o's type and the value is the
    /// delegate removed from it. An empty table does nothing.
    /// </summary>
    internal static void _RemoveAllEvents(Object o, Hashtable d)
    {
        IDictionaryEnumerator custEnumerator;

        custEnumerator = d.GetEnumerator();

        if (custEnumerator.MoveNext())
        {
            do
            {
                String s;
                Delegate dg;
                EventInfo ei;
                MemberInfo[] meminfo;

                s = custEnumerator.Key as String;
                dg = custEnumerator.Value as Delegate;

                meminfo =
                o.GetType().FindMembers(MemberTypes.Event, BindingFlags.Instance | BindingFlags.Public,
                                         System.Type.FilterName, s);
                ei = meminfo[0] as EventInfo;
                ei.RemoveEventHandler(o, dg);

            } while (custEnumerator.MoveNext());
        }
    }

    /// <summary>
    /// Invokes the saved method on the saved instance with the saved argument array and stores a
    /// handle to the result in *irslt. The method and argument handles are deleted before the call,
    /// so the caller must not free them again; the handle and the result handle stay with the
    /// caller.
    /// </summary>
    internal static int CallEvent(sTelsalinInterfaces* sdyalog, void* handle, void* iargs, void* imethod, void** irslt)
    {
        try
        {
            Object[] Args;
            Object rslt, inst;

            MethodInfo md = (MethodInfo)GetSavedObject(imethod);
            inst = GetSavedObject(handle);
            Args = (Object[])GetSavedObject(iargs);
            DeleteSavedObject(imethod);
            DeleteSavedObject(iargs);

            rslt = md.Invoke(inst, Args);

            *(Int32*)irslt = (int)SaveObject(rslt);


        }
        catch (Exception anything)
        {
            Exception inner = GetInnerException(anything);

            if (Utils.IsThreadAbortException(inner))
            {
                _ = inner.Message;
            }
            // Any exception, including ones raised by the invoked handlers, is turned into an
            // error code through ReturnException rather than thrown.
            return ReturnException(sdyalog, anything);
        }
        return 0;
    }



    /// <summary>
    /// Returns item n of a simple array pocket as an Int32, or def when p is null, is not a simple
    /// array, has no item n, or has an element code not handled below.
    /// </summary>
    internal static int nthint(Pocket* p, uint n, Int32 def)
    {
        if (p != null)
        {
            void* data;
            uint bound, pk_len;
            uint pk_type = (uint)(p->typ);

            if ((pk_type & 15) == 15)
            {
                switch ((pk_type >> 4) & 15)
                {
                    case 0:
                        bound = 1; break;
                    case 1:
                        bound = *(uint*)((byte*)p + 8); break;
                    default:
                        bound = Bound(p);
                        break;
                }

                // A single item answers for every n, so a one-item argument stretches to any
                // position.
                if (bound == 1) n = 0;   //  RANK0
                else if (n >= bound)
                    return def;

                pk_len = (uint)(p->typ);
                data = (byte*)p + 8 + ((pk_len >> 4) & 15) * 4;

                // Element code minus 1 selects the layout. Case 0 holds bits packed high bit
                // first: for n = 10 it reads byte 1 with mask 128 >> 2 = 32. Cases 1 to 3 hold
                // signed 8-, 16- and 32-bit integers. In case 4, doubles are truncated toward zero
                // by the cast.
                switch ((int)((pk_len >> 8) & 15) - 1)
                {
                    case 0:
                        return ((*((byte*)data + (n >> 3)) & (128 >> ((int)n & 7))) == 0) ? 0 : 1;
                    case 1:
                        return (*((sbyte*)data + n));
                    case 2:
                        return (*((Int16*)(data) + n));
                    case 3:
                        return (*((Int32*)(data) + n));
                    case 4:
                        return (Int32)(*((double*)(data) + n));
                }
            }
        }
        return def;
    }

    /// <summary>
    /// For the general System.Array type the element type comes from the pocket's element code; any
    /// other array type gives its own element type. Codes not listed give null.
    /// </summary>
    internal static Type ArrayElementType(Type t, Pocket* p)
    {
        Type et = null;

        if (t.Equals(typeof(System.Array)))
        {
            switch ((int)p->typ >> 8 & 15)
            {
                case 0:
                    et = System.Type.GetType("System.Char");
                    break;
                case 1:
                    et = System.Type.GetType("System.Boolean");
                    break;
                // 8-bit data is given Int16 elements here, as is 16-bit data.
                case 2:                     // 8-bit
                    et = System.Type.GetType("System.Int16");
                    break;
                case 3:                     // 16-bit
                    et = System.Type.GetType("System.Int16");
                    break;
                case 4:
                    et = System.Type.GetType("System.Int32");
                    break;
                case 5:
                    et = System.Type.GetType("System.Double");
                    break;
                case 7:                     // Char8
                case 8:                     // Char16
                case 9:                     // Char32
                    et = System.Type.GetType("System.Char");
                    break;
                case 6:                     // Nested  APL_Array[]
                    et = typeof(System.Object);
                    break;
                case 12:                    // decimal128
                    et = typeof(Dec128);
                    break;
            }
        }
        else
            et = t.GetElementType();
        return et;
    }
    /// <summary>
    /// Returns 1 when Object is on t's base-class chain; interfaces have a null BaseType and give
    /// 0, as does a null t.
    /// </summary>
    internal static int IsObjectType(System.Type t)
    {
        System.Type o = typeof(System.Object);
        while (t != null)
        {
            if (t.Equals(o))
                return 1;
            t = t.BaseType;
        }
        return 0;
    }

    /// <summary>
    /// Returns an empty array with old's rank, lengths and lower bounds but element type et;
    /// nothing is copied.
    /// </summary>
    internal static Array CreateArrayCopy(Array old, Type et)
    {
        int[] newDims;
        int[] LoBounds;
        int rank = old.Rank;

        Array rslt;
        int i;

        newDims = new int[rank];
        LoBounds = new int[rank];
        for (i = 0; i < rank; i++)
        {
            LoBounds[i] = old.GetLowerBound(i);
        }
        for (i = 0; i < rank; i++)
        {
            // Length of each dimension: with bounds 1 through 3 this gives 3 - 1 + 1 = 3.
            newDims[i] = old.GetUpperBound(i) - LoBounds[i] + 1;
        }
        rslt = Array.CreateInstance(et, newDims, LoBounds);
        return rslt;
    }

    /// <summary>
    /// Copies old into a new array of element type et, converting each item with
    /// Convert.ChangeType, which throws when an item cannot be converted. Items are visited in
    /// row-major order: for a 2 by 3 array, (0,0), (0,1), (0,2), (1,0) and so on.
    /// </summary>
    internal static Array CopyArray(Array old, Type et)
    {
        Array rslt;
        int[] index, dims;
        int total;
        int rank;
        int i;
        object x;
        int iend, j;

        total = old.Length;
        rslt = CreateArrayCopy(old, et);
        rank = old.Rank;
        dims = new int[rank];
        index = new int[rank];
        for (i = 0; i < rank; i++)
        {
            // dims holds one past each upper bound, so the carry below compares indices with the
            // end index rather than with the length.
            dims[i] = old.GetUpperBound(i) + 1;
        }
        for (i = 0; i < rank; i++)
        {
            index[i] = old.GetLowerBound(i);
        }
        i = 0;
        while (i < total)
        {
            x = old.GetValue(index);
            x = Convert.ChangeType(x, et);
            rslt.SetValue(x, index);
            // The index advances after every item except the last: the last dimension is
            // incremented, and any dimension that reaches its end resets to its lower bound and
            // carries into the one before it.
            if (i < total - 1)
            {
                iend = rank - 1;
                index[iend] = index[iend] + 1;
                for (j = iend; j >= 0; j--)
                {
                    if (index[j] >= dims[j])
                    {
                        index[j - 1] = index[j - 1] + 1;
                        index[j] = old.GetLowerBound(j);
                    }
                }
            }
            i++;
        }
        return rslt;
    }

    /// <summary>
    /// Returns a zero-based array shaped like the pocket, with lengths read from the words after
    /// the header; its contents are left at defaults.
    /// </summary>
    internal static Array CreateSimpleArray(Pocket* p, System.Type t)
    {
        int rank;
        int[] dims;

        rank = ((int)p->typ >> 4) & 15;
        dims = new int[rank];

        for (int i = 0; i < rank; i++)
            dims[i] = (int)(((int*)p + 2)[i]);

        return Array.CreateInstance(ArrayElementType(t, p), dims);
    }

    /// <summary>
    /// Fills arrayPtr from the pocket in row-major order, so a 2 by 2 pocket holding ab and cd sets
    /// [0,0]=a, [0,1]=b, [1,0]=c and [1,1]=d. Nested items are converted through PockToType,
    /// boolean items through nthint, and any other item is taken as one byte widened to Char.
    /// </summary>
    internal static void APLNCHARFillArrayChar(
            sTelsalinInterfaces* sdyalog,
            Pocket* p,
            Type t,
            Array arrayPtr
    )
    {
        int[] loop;
        int i, j;

        int inc;
        byte* arg;
        int[] dims;
        Pocket* p1;
        uint n = Bound(p);

        // arg walks the one-byte items and advances only in the byte branch; the element code
        // cannot change between iterations, so each call follows one branch throughout.
        arg = (byte*)p + 8 + (((int)p->typ >> 4) & 15) * 4;
        inc = ((int)p->typ >> 4) & 15;
        loop = new int[inc];
        dims = new int[inc];
        for (i = 0; i < inc; i++)
        {
            dims[i] = *((int*)p + (i + 2));
            loop[i] = 0;
        }

        uint t2;
        uint PType;
        for (i = 0; i < n; i++)
        {
            PType = (uint)(p->typ);
            t2 = (PType >> 8) & 15;

            if (t2 == 6)                                            // Nested
            {
                // Item i of a nested pocket is the pointer i words after the dimension words.
                p1 = (Pocket*)*(int*)((byte*)p + 8 + (((PType >> 4) & 15) + (uint)i) * 4);

                arrayPtr.SetValue(PockToType(sdyalog, p1, -1, ArrayElementType(t, p)), loop);
            }
            else if (t2 == 1)
            {                                   // Bool in NChar
                ushort j2 = (ushort)((nthint(p, (uint)i, 0) == 0) ? 0 : 1);
                arrayPtr.SetValue((Char)j2, loop);
            }
            else
            {
                ushort j2 = (ushort)*arg++;
                arrayPtr.SetValue((Char)j2, loop);
            }

            // Same carry as CopyArray, but with zero-based positions running up to the lengths
            // read from the pocket.
            if (i < n - 1)                                          // Next
            {
                j = inc - 1;
                loop[j] = loop[j] + 1;
                int j2 = j;
                for (j = j2; j >= 0; j--)
                {
                    if (loop[j] >= dims[j])
                    {
                        loop[j - 1] = loop[j - 1] + 1;
                        loop[j] = 0;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Follows exactly the same steps as APLNCHARFillArrayChar, each character item taken as one
    /// byte.
    /// </summary>
    internal static void APLWCHAR8FillArrayChar(
            sTelsalinInterfaces* sdyalog,
            Pocket* p,
            Type t,
            Array arrayPtr
    )
    {
        int[] loop;
        int i, j;

        int inc;
        byte* arg;
        int[] dims;
        Pocket* p1;

        uint PType;
        uint n = Bound(p);

        arg = (byte*)p + 8 + (((int)p->typ >> 4) & 15) * 4;
        inc = ((int)p->typ >> 4) & 15;
        loop = new int[inc];
        dims = new int[inc];
        for (i = 0; i < inc; i++)
        {
            dims[i] = *((int*)p + (i + 2));
            loop[i] = 0;
        }
        for (i = 0; i < n; i++)
        {
            PType = (uint)(p->typ);
            uint t2 = (PType >> 8) & 15;
            if (t2 == 6)
            {
                p1 = (Pocket*)*(int*)((byte*)p + 8 + (((PType >> 4) & 15) + (uint)i) * 4);

                arrayPtr.SetValue(PockToType(sdyalog, p1, -1, ArrayElementType(t, p)), loop);
            }
            else if (t2 == 1)
            {
                ushort j2 = (ushort)((nthint(p, (uint)i, 0) == 0) ? 0 : 1);
                arrayPtr.SetValue((Char)j2, loop);
            }
            else
            {
                ushort j2 = (ushort)*arg++;
                arrayPtr.SetValue((Char)j2, loop);
            }
            if (i < n - 1)
            {
                j = inc - 1;
                loop[j] = loop[j] + 1;
                int j2 = j;
                for (j = j2; j >= 0; j--)
                {
                    if (loop[j] >= dims[j])
                    {
                        loop[j - 1] = loop[j - 1] + 1;
                        loop[j] = 0;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Central dispatcher for all scoring. An indexed pocket is scored through the array it points
    /// to, and a function through CanCoerceFunction. Other non-object pockets go to the scorer for
    /// their element code. When that gives 0, or the pocket is an object reference, CanCoerceObject
    /// decides.
    /// </summary>
    internal static int CallCanCoerce(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, TypeCode tcode)
    {
        int typ = p->typ;
        int score = 0;

        if ((typ & 15) == 9)
            return CanCoerceIndexed(sdyalog, p->arrptr, t, tcode);    // index pointer: its array
        if (_IsFunction(p) != null)
            return CanCoerceFunction(p, t, tcode);
        if ((short)typ != 22741)                        // not an object reference
        {
            if (t.IsArray)
            {
                // A rank-0 pocket can go to an array parameter only when it is nested (element
                // code 6); afterwards tcode describes the element, so the scorers compare element
                // types.
                if ((typ & 240) == 0 && (typ & 3840) != 1536)
                    return 0;                           // a simple scalar is no array
                tcode = Type.GetTypeCode(t.GetElementType());
            }
            switch ((typ >> 8) & 15)
            {
                case 0: case 7: case 8: case 9: score = CanCoerceChar(p, t, tcode); break;
                case 1: score = CanCoerceBool(p, t, tcode); break;
                case 2: score = CanCoerceInt8(p, t, tcode); break;
                case 3: score = CanCoerceInt16(p, t, tcode); break;
                case 4: score = CanCoerceInt32(p, t, tcode); break;
                case 5: score = CanCoerceDouble(p, t, tcode); break;
                case 6:
                    // Nested data is scored item-wise only for array targets or scalars; a nested
                    // vector aimed at a non-array target keeps score 0 and reaches
                    // CanCoerceObject.
                    if (t.IsArray || (typ & 240) == 0)
                        score = CanCoerceNested(sdyalog, p, t, tcode);
                    break;
                case 12: score = CanCoerceDecimal(p, t, tcode); break;
            }
        }
        return score != 0 ? score : CanCoerceObject(sdyalog, p, t, tcode);
    }

    internal static int CanCoerceNumber(sTelsalinInterfaces* sdyalog, Pocket* p, Type t, TypeCode tcode)
    {
        int et = (p->typ >> 8) & 15;

        // Element codes 1 to 5 and 12 are the numeric ones; TypeCode values from SByte (5) to
        // Decimal (15) cover every integer, floating and decimal type.
        return ((et >= 1 && et <= 5) || et == 12) && tcode >= TypeCode.SByte && tcode <= TypeCode.Decimal ? 1 : 0;
    }

    /// <summary>
    /// Returns the index of the best-scoring method, or -1 when none scores above 0. On a tie the
    /// earlier method wins because only a strictly higher score replaces the best. A parameterless
    /// method that fits scores 1, so any real match beats it.
    /// </summary>
    internal static int FindMatch(sTelsalinInterfaces* sdyalog, MethodBase[] methods, LOCALP* args, int flags)
    {
        Pocket* p = (args == null) ? null : args->var;
        uint typ = (p == null) ? 0 : (uint)p->typ;
        uint rank = (typ >> 4) & 15;
        bool array = (typ & 15) == 15 || (typ & 15) == 7;
        bool nested = array && (typ & 3840) == 1536 && rank <= 1;
        // n is the argument count: 0 with no arguments, the item count for a vector, 1 otherwise.
        int n = (p == null) ? 0 : (array && rank == 1) ? (int)Bound(p) : 1;
        int best = -1, top = 0;

        // A vector gives as many arguments as it has items, anything else one; a simple vector
        // of another length may go whole to the one parameter that can take it
        for (int i = 0; i < methods.Length; i++)
        {
            ParameterInfo[] Params = methods[i].GetParameters();
            // Example: a 3-item integer vector fits M(int,int,int) by count and M(int[]) through
            // Whole, but not M(int), because Whole rejects a value-type non-array for a vector of
            // 3.
            bool fits = Params.Length == n || (p != null && Params.Length == 1 && !nested && Whole(p, Params[0].ParameterType));
            int score;

            // Runs only for nested vectors, where fits is already false unless Params.Length
            // equals n, so Params[j] stays in range; each item must itself be Whole for its
            // parameter.
            for (int j = 0; fits && nested && j < n; j++)
                fits = Whole((Pocket*)*(int*)((byte*)p + 8 + (rank + (uint)j) * 4), Params[j].ParameterType);
            score = !fits ? 0 : (Params.Length == 0) ? 1 : CanCoerceArguments(sdyalog, p, Params);
            if (score > top)
            {
                top = score;
                best = i;
            }
        }
        return best;
    }

    // Whether the array p can be the one argument of type t: a simple vector of other than
    // one item is only an array, a string or an object
    static bool Whole(Pocket* p, Type t)
    {
        uint typ = (uint)p->typ;

        // Anything that is not a simple vector, or is a vector of exactly one item, passes.
        if (((typ & 15) != 15 && (typ & 15) != 7) || ((typ >> 4) & 15) != 1 || Bound(p) == 1)
            return true;
        return t.IsArray || !t.IsValueType;
    }

    internal static Object[] CoerceParameters(sTelsalinInterfaces* sdyalog, MethodBase method, LOCALP* args)
    {
        ParameterInfo[] Params = method.GetParameters();

        // With no parameters args is not read, so it may be null in that case.
        return (Params.Length == 0) ? new Object[0] : PockToArguments(sdyalog, args->var, Params);
    }

    /// <summary>
    /// Matches and runs a base-class constructor for the object handle and returns MatchError's
    /// code. The argument handles in ArgsId and byrefs are released whether or not a constructor
    /// was found or ran. A saved exception becomes the result and error code passed to MatchError.
    /// </summary>
    internal static int _CallBaseConstructor(sTelsalinInterfaces* sdyalog, void* handle, void* type, Pocket** args)
    {
        tagNET_FROM_APL from_apl = new tagNET_FROM_APL();

        from_apl.TypeId = type;
        from_apl.ObjectId = handle;
        from_apl.args = args;
        from_apl.selected_method_index = _FindBaseConstructorMatch(sdyalog, &from_apl);
        // A negative index, including the -11 for a failed lookup, skips the call.
        if (from_apl.selected_method_index >= 0)
            _CallBaseConstructor(sdyalog, &from_apl);
        DeleteSavedObject(from_apl.ArgsId);
        DeleteSavedObject(from_apl.byrefs);
        if (from_apl.ErrorId != null)
        {
            from_apl.result = from_apl.ErrorId;
            from_apl.el_code = from_apl.ErrorNumber;
        }
        return MatchError(sdyalog, &from_apl, null);
    }

    // A delegate of type t whose Invoke calls the APL function name in the space cls, through
    // the bridge's thunks ptrs
    internal static Delegate CreateNamedDelegate(sTelsalinInterfaces* sdyalog, int ptrs, int cls, Type t, String name)
    {
        return CreateNamedDelegate(sdyalog, ptrs, cls, 0, t, name, null);
    }

    // The same for the APL function fn of the instance inst of the class cls, its owner o
    internal static Delegate CreateNamedDelegate(sTelsalinInterfaces* sdyalog, int ptrs, int cls, int inst, Type t, String fn, Object o)
    {
        // The generated type is named after the delegate type plus its type-handle value, so two
        // delegate types with the same short name get separate types and a repeat request reuses
        // one. The six values go to the generated constructor in this order.
        Type dt = CreateDelegateType(t.Name + "$" + t.TypeHandle.Value, fn, t.GetMethod("Invoke"));
        Object target = Activator.CreateInstance(dt, (IntPtr)sdyalog, (IntPtr)ptrs, cls, inst, fn, o);
        // The returned delegate is of type t and bound to the generated object's Invoke.
        return Delegate.CreateDelegate(t, target, "Invoke");
    }

    // Sets the APL function fn (none: no function) as the handler of the event name of o,
    // replacing the one recorded in d; idx is the bridge's thunks
    internal static int AddEventHandler(sTelsalinInterfaces* sdyalog, Type t, Object o, int idx, Hashtable d, int inst, int cls, String name, String fn)
    {
        EventInfo ei = t.GetEvent(name);
        // Returns 0 when t has no event called name, 1 otherwise.
        if (ei == null) return 0;
        Delegate dg = d[name] as Delegate;
        // Any handler recorded earlier for this event is removed first, so d holds at most one
        // handler per event name.
        if (dg != null)
        {
            ei.RemoveEventHandler(o, dg);
            d.Remove(name);
        }
        // A null or empty fn only removes the old handler, leaving the event with no handler from
        // this table.
        if (fn != null && fn.Length != 0)
        {
            dg = CreateNamedDelegate(sdyalog, idx, cls, inst, ei.EventHandlerType, fn, o);
            ei.AddEventHandler(o, dg);
            d[name] = dg;
        }
        return 1;
    }

    // Raises the event name of the object handle with the arguments args
    internal static int _RaiseEvent(sTelsalinInterfaces* sdyalog, void* handle, char* name, LOCALP* args)
    {
        void* iargs, imethod, irslt = null;
        try
        {
            void* h = (void*)_GetEventArgs(sdyalog, handle, name, args, &iargs, &imethod);
            // A return of 0 means the event has no handlers, and nothing is raised.
            if (h == null) return 0;
            int ec = CallEvent(sdyalog, h, iargs, imethod, &irslt);
            // The handlers and result handles are freed here; CallEvent has already freed the
            // method and argument handles.
            DeleteSavedObject(h);
            DeleteSavedObject(irslt);
            return ec;
        }
        catch (Exception e)
        {
            return ReturnException(sdyalog, e);
        }
    }

    // Readies the event name of the object handle to be raised with the arguments args:
    // handles to them, converted, and to the Invoke of its handlers go to *iargs and *imethod,
    // and it returns a handle to its handlers (CallEvent's), or 0 when it has none
    internal static int _GetEventArgs(sTelsalinInterfaces* sdyalog, void* handle, char* name, LOCALP* args, void** iargs, void** imethod)
    {
        Object o = GetSavedObject(handle);
        String s = new String(name);
        FieldInfo f = null;
        // Searches the object's class and then each base class for a field named like the event,
        // of any visibility, static or instance, stopping at the first found.
        for (Type t = o.GetType(); f == null && t != null; t = t.BaseType)
            f = t.GetField(s, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        Delegate dg = (f == null) ? null : f.GetValue(o) as Delegate;
        if (dg == null) return 0;
        // Calling Invoke on the delegate runs its whole invocation list, so every handler receives
        // the converted arguments.
        MethodInfo mi = dg.GetType().GetMethod("Invoke");
        *iargs = SaveObject(PockToArguments(sdyalog, args->var, mi.GetParameters()));
        *imethod = SaveObject(mi);
        return (int)SaveObject(dg);
    }

    // The lines of the .NET stack from the n+1th call into APL (counted from the innermost)
    // to the next one, as a vector of strings
    internal static Pocket* _GetNthStackSection(sTelsalinInterfaces* sdyalog, int n)
    {
        ArrayList section = new ArrayList();
        foreach (String line in GenerateStack())
        {
            // Each line starting with ToTelsalin.Call( counts n down by one; lines are kept only
            // while n is -1. For n = 1, lines between the second and third such lines are
            // returned.
            if (line.StartsWith("ToTelsalin.Call(")) n--;
            else if (n == -1) section.Add(line);
        }
        return ObjectToPock(sdyalog, section.ToArray(typeof(String)));
    }
}
