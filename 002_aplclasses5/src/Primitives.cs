/*
 * Each public method forwards to one shared static bridge by function name, passing this
 * instance's _ref_ value, its arguments and the expected result type, then casts the result to
 * that type.
 */
using System;
using System.Reflection;

namespace APLClasses
{
	public class Primitives
	{
		static ToTelsalin _Bridge_;
		int _ref_;

		static Primitives()
		{
			// Built once per type, before Initialize runs and before any method can use it.
			_Bridge_ = new ToTelsalin(Assembly.GetExecutingAssembly(), "aplclasses5", "APLClasses.Primitives", 1, typeof(Primitives), null, null);
			Initialize();
		}

		private int GetInstanceId()
		{
			return _ref_;
		}

		private void Cleanup()
		{
		}

		static void Initialize()
		{
		}

		public int[] GetIOML()
		{
			return (int[])_Bridge_.Call("GetIOML", null, _ref_, null, typeof(int[]));
		}

		public int[] IndexGen(int N)
		{
			return (int[])_Bridge_.Call("IndexGen1", null, _ref_, N, typeof(int[]));
		}

		public int[,][] IndexGen(int N1, int N2)
		{
			// Both arguments travel as one object array; the other overloads pass their single
			// argument directly.
			return (int[,][])_Bridge_.Call("IndexGen2", null, _ref_, new object[]{N1, N2}, typeof(int[,][]));
		}

		public Array IndexGen(int[] N)
		{
			return (Array)_Bridge_.Call("IndexGen3", null, _ref_, N, typeof(Array));
		}
	}
}
