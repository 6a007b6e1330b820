/*
 * Pairs Undo and Redo operations, each taking the affected element as an object.
 */
namespace Synevan.Utils
{
    public interface IUndoRedo
    {
        void Undo(object element);
        void Redo(object element);
    }
}
