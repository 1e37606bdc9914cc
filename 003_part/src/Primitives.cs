using System.Runtime.CompilerServices;
using System.Dynamic;
using Telsalin;

namespace APLClasses{
  public partial class Primitives {
    private int _mlo;
    public int[] GetIOML(){
      return (int[]) ToD.Call("GetIOML", null, _mlo, null, typeof(int[]));
    }
    public int[] IndexGen(int N){
      return (int[]) ToD.Call("IndexGen", null, _mlo, N, typeof(int[]));
    }

    #region Boilerplate: Leave this alone
    private static ToTelsalin ToD;
    private int GetMyIO(){
      return _mlo;
    }
    static Primitives(){
      ToD = new ToTelsalin(System.Reflection.Assembly.GetExecutingAssembly(), "aplclasses4",  "APLClasses.Primitives", 1, typeof(Primitives), null, null);
      StaticInit();
    }
    #endregion

  }
}
