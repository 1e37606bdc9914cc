/*
 * Forwards each Primitives method to an external runtime through one shared static bridge, passing
 * the method name, this object's instanceId and any argument, then casting the returned object to
 * int[].
 */
using System.Runtime.CompilerServices;
using System.Dynamic;
using Telsalin;

namespace APLClasses{
  public partial class Primitives {
    private int instanceId;
    public int[] GetIOML(){
      return (int[]) bridge.Call("GetIOML", null, instanceId, null, typeof(int[]));
    }
    public int[] IndexGen(int N){
      // N goes in the argument slot where GetIOML passes null.
      return (int[]) bridge.Call("IndexGen", null, instanceId, N, typeof(int[]));
    }

    #region Boilerplate: Leave this alone
    private static ToTelsalin bridge;
    private int GetInstanceId(){
      return instanceId;
    }
    static Primitives(){
      // The bridge is assigned before StaticInit runs, so StaticInit can already use it.
      bridge = new ToTelsalin(System.Reflection.Assembly.GetExecutingAssembly(), "aplclasses4",  "APLClasses.Primitives", 1, typeof(Primitives), null, null);
      StaticInit();
    }
    #endregion

  }
}
