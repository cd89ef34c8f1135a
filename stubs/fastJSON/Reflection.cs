// Stand-in for the fastJSON library's Reflection class, which no package registry here serves:
// only the two delegate types that src/fastJSON names (Deserializer.cs, Getters.cs).
namespace fastJSON
{
    internal sealed class Reflection
    {
        public delegate object GenericSetter(object target, object value);
        public delegate object GenericGetter(object obj);
    }
}
