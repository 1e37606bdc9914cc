/*
 * Holds a value passed by reference across the bridge, together with a target type and, for
 * arrays, an original array. Every write to Value goes through its setter. With flag bit 4 set,
 * the setter first copies the new array's items into the original array in place. When the target
 * type is a value type, it converts the value to that type. Any failure comes out as
 * ByRefException.
 */
using System;
using System.Data;
using TelsalinNet;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using System.Net.Sockets;

namespace Telsalin
{
	public class ByRef
	{
		private object _original;
		private object _value;
		private uint _flags;
		private Type _type;

		public object Value
		{
			set
			{
				// Items are copied by index from 0. A null on either side throws. A new array
				// longer than the original also throws. A shorter new array leaves the original's
				// tail unchanged.
				if ((_flags & 4) != 0)		/* update the in-place array without destroying bounds */
				{
					int i;
					Array working, assign;
					Type t1 = (_original != null) ? _original.GetType() : null;
					Type t2 = (value != null) ? value.GetType() : null;
					
					if ((t1 != null) && (t2 != null))
					{
						try
						{
							working=(Array)_original;
							assign=(Array)value;
							for (i=0;i<assign.Length;i++)
								working.SetValue(assign.GetValue(i),i);
						}
						catch (Exception)
						{
							throw new ByRefException();
						}
					} 
					else
					{
						throw new ByRefException();
					}
				}

				// _type is object unless ByRef(object, Type) was given a value type, so only then
				// is ChangeType reached; e.g. a double 3.0 with _type int becomes 3.
				if (_type.IsValueType)
				{
					try
					{
						_value = System.Convert.ChangeType(value, _type);
					}
					catch (Exception)
					{
						throw new ByRefException();
					}
				} 
				else
					_value = value;
			}
			get
			{
				return _value;
			}
		}

		public virtual void _ByRef(object v, object o, int flags)
		{
			_value = v;
			_original = o;
			_flags = (uint)flags;

			if (_type == null)
				_type = typeof(object);
		}

		public ByRef(object v, Type t)
		{
			_type = t;
			_value = v;
			_original = v;
			_flags = 0;

			if (t == null)
				_type = typeof(object);
		}


		public ByRef(object v)
		{
			_value = v;
			_original = null;
			_flags = 0;

			if (_type == null)
				_type = typeof(object);
		}

		public ByRef(object v, int flags)
		{
			_value = v;
			_original = v;
			_flags = (uint)flags;

			if (_type == null)
				_type = typeof(object);
		}

		public ByRef()
		{
			_value = null;
			_original = null;
			_flags = 0;

			if (_type == null)
				_type = typeof(object);
		}

		public ByRef(object v, object o, int flags)
		{
			_value = v;
			_original = o;
			_flags = (uint)flags;

			if (_type == null)
				_type = typeof(object);
		}

		public static ByRef Convert(object obj)
		{
			return obj as ByRef;
		}

		public unsafe void SetValue(sTelsalinInterfaces* sdyalog, LOCALP* lp)
		{
			Value = Module1.PockToType(sdyalog,(Pocket*)*(int*)lp,-1,_type);
		}

		/// <summary>
		/// Items that are not strings become null instead of failing. Input that is not an array
		/// gives a one-item vector.
		/// </summary>
		public static string[] ToStringVector(object obj)
		{
			int i;
			string[] rslt= null;
			
			try
			{
				if (Utils.ObjectIsArray(obj))
				{
					Array a=(Array)obj;
					rslt=new string[a.Length];
					for (i=0;i<a.Length;i++)
						rslt[i]=a.GetValue(i) as string;
				}
				else
				{
					rslt=new string[1];
					rslt[0]=obj as string;
				}
			}
			catch (Exception)
			{
				throw new ByRefException();			
			}
			return(rslt);
		}
	}
}
