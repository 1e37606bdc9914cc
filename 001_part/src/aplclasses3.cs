 
/*
 * Primitives forwards its IndexGen call to one static ToTelsalin object shared by every instance,
 * tagging each call with a per-instance ID.
 */
namespace APLClasses
{
	public class Primitives
	{
		private static ToTelsalin __ns = new ToTelsalin(System.Reflection.Assembly.GetExecutingAssembly(), "aplclasses3", "APLClasses.Primitives", 1, typeof(Primitives), null, null);
		/// <summary>
		/// Each new instance takes the negated value of the shared counter, which is then
		/// incremented.
		/// </summary>
		private int instanceId = -(__ns.count++);
		private int ID { get { return instanceId; } }
		static Primitives()
		{
			__cctor();
		}
		private void __init()
		{
		}
		private static void __cctor()
		{
		}
		public int[] IndexGen (int N)
		{
			// Passes the method name, ID, N and expected type, then casts the result.
			return (int[])__ns.Call("IndexGen",null,ID,N,typeof(int[]));
		}
	}
}
