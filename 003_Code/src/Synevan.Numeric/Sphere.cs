using System;
using System.Collections.Generic;
using Synevan.Numeric;

namespace Synevan.Numeric {
    /// <summary>
    ///     A class to store sphere information, e.g. for a bounding sphere.
    /// </summary>
    public class Sphere {
        /// <summary>
        ///     global coordinates of sphere center
        /// </summary>
        private double[] cnt;

        /// <summary>
        ///     radius of the sphere
        /// </summary>
        private double rad;

        /// <summary>
        ///     Creat a new sphere
        /// </summary>
        /// <param name="cnt">vectors of global coordinates of sphere center</param>
        /// <param name="rad">radius of the sphere</param>
        /// <returns></returns>
        public Sphere(double[] cnt, double rad) {
            Cnt = cnt;
            Rad = rad;
        }

        /// <summary>
        ///     Test if the sphere crosses over another sphere
        /// </summary>
        /// <param name="other">The other sphere to test collision against.</param>
        /// <returns>
        ///     <c>true</c> if the spheres overlap; otherwise, <c>false</c>.
        /// </returns>
        public bool IntersectsWith(Sphere other) {
            // Strict less-than means spheres that only touch do not count as intersecting. With
            // radii 1 and 2 and centers 3 apart, this returns false.
            return Cnt.DistanceTo(other.Cnt) < Rad + other.Rad;
        }

        /// <summary>
        ///     The center of the sphere in global space.
        /// </summary>
        /// <value>The sphere center.</value>
        public double[] Cnt {
            // This returns the stored array itself, so changes made by a caller alter this
            // sphere's center.
            get { return cnt; }
            set {
                // The array is created only on the first assignment, sized to that value. Later
                // assignments write into the same array instead of replacing it.
                if(cnt == null) cnt = new double[value.Length];
                value.CopyTo(cnt);
            }
        }

        /// <summary>
        ///     The radius of the sphere.
        /// </summary>
        /// <value>The sphere radius.</value>
        public double Rad {
            get { return rad; }
            set { rad = value; }
        }
    }
}
