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

    }
}
