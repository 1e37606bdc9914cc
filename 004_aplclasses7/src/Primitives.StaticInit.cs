/*
 * Adds to the partial Primitives class a private static StaticInit method whose body is empty, so
 * calling it has no effect.
 */
using Telsalin;

namespace APLClasses
{
    public partial class Primitives
    {
        private static void StaticInit()
        {
        }

    }
}
