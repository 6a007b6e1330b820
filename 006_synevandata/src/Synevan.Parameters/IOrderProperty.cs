/*
 * Contract for objects that have an integer Order value, which can be read and set.
 */
namespace Synevan.Parameters
{
    public interface IOrderProperty
    {
        int Order { get; set; }
    }
}
