/*
 * Pairs a neighbor front with the angle between it and the owning front.
 */
using Synevan.Mesh;

namespace Telmeza.Mesh.D2
{
    public struct FrontAngle
    {
        public double Ang;
        public Front Frt;

        public FrontAngle(double ang, Front frt)
        {
            Ang = ang;
            Frt = frt;
        }
    }
}
