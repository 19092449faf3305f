/*
 * Generic contract for objects that return a deep copy of themselves.
 */
namespace solbeto.Interface
{
    public interface IPrototype<T>
    {
        T CreateDeepCopy();
    }
}
