using Telsalin;

namespace APLClasses
{
    public partial class Primitives
    {
        private static ToTelsalin bridge;
        private int instanceId;

        private int GetInstanceId()
        {
            return instanceId;
        }

        private static void StaticInit()
        {
        }

        public int[] IndexGen(int number)
        {
            int[] res = new int[number];
            for (int i = 0; i < number; i++)
                res[i] = i + 1;
            return res;
        }

        static Primitives()
        {
            bridge = new ToTelsalin(System.Reflection.Assembly.GetExecutingAssembly(), "aplclasses7", "APLClasses.Primitives", 1, typeof(Primitives), null, null);
            StaticInit();
        }
    }
}
