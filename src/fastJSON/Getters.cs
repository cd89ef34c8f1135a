/*
 * Pairs a member name and its lcName form with a getter delegate.
 */
namespace fastJSON
{
    internal struct Getters
    {
        public string Name;
        public string lcName;
        public Reflection.GenericGetter Getter;
    }
}
