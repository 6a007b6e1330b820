/*
 * Contract for a condition that has a readable and settable coordinate system and can locate an
 * associated Edge.
 */
using Synevan.Shapes;

namespace Synevan.Data
{
    public interface IPointCondition
    {

        ECoordinateSystem GetCS();
        void SetCS(ECoordinateSystem cs);

        Edge FindRelatedEdge();

    }
}
