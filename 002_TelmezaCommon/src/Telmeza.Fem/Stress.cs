using System;
using System.Runtime.InteropServices;
using Synevan.Data;
using Synevan.Localize;
using Synevan.Numeric;
namespace Telmeza.Fem
{
  /// <summary>
  /// Stress vectors in plane stress are (xx, yy, xy). In plane strain and axisymmetry they are (xx,
  /// yy, zz, xy). The 3D helpers work on six entries, with indices 3 to 5 as the shear terms.
  /// </summary>
  public static class Stress
  {
    /// <summary>
    /// Forms transform matrix (fc) for given dof manager and coordinate matrix.
    /// </summary>
    /// <param name="crdMtx">Coordinate matrix of nodes.</param>
    /// <param name="sys">Coordinate system.</param>
    /// <param name="m">Dimensions of the system</param>
    /// <param name="bndTyp">Boundary condition type (velocity or force).</param>
    /// <param name="dof">Dictionary of nodal dofs.</param>
    /// <param name="dfm">Degree of free form.</param>
    /// <param name="includePWP">Whether to include pore water.</param>
    /// <returns>Transform matrix.</returns>
    public static double[][] FormTransformMatrix(
        this double[][] crdMtx,
        ECoordinateSystem sys, 
        int m, 
        EFEDofType bndTyp, 
        System.Collections.Generic.Dictionary<EFEDof, int> dof = null,
        int[,] dfm = null,
        bool includePWP = true)
    {
      // Any bndTyp other than Real and DOFA returns null.
      double[][] fc = null;
      int m_ = m - 1;      
      switch (bndTyp)
      {
        case EFEDofType.Real:
          // Real returns the caller's coordinate matrix itself, so writes into the result also
          // change crdMtx.
          fc = crdMtx;
          break;
        case EFEDofType.DOFA:          
          // DOFA needs both dof and dfm, and neither is checked for null. When pore pressure is a
          // dof, the last dfm row is kept out of dfmLen and its column is filled separately below.
          bool hasPWP = dof.ContainsKey(EFEDof.PorePressureU);
          int dfmLen = hasPWP ? dfm.GetLength(0) - 1 : dfm.GetLength(0);
          // With pore pressure present but includePWP false, the pore-pressure column is dropped
          // (dfmLen columns). Otherwise every dfm row gets a column. A system other than Cartesian
          // or Axisymmetric returns this all-zero matrix.
          fc = Jag.NewDoubleJagged(m, includePWP ? dfm.GetLength(0) : dfmLen);
          if (sys == ECoordinateSystem.Cartesian)
          {
            fc = Jag.NewDoubleJagged(m, includePWP ? dfm.GetLength(0) : dfmLen);
            for (int i = 0; i < m; i++)
            {
              for (int j = 0; j < dfmLen; j++)
              {
                // A −1 in either dfm index marks a row without a coordinate pair, and its column
                // stays zero.
                if (dfm[j, 0] != -1 && dfm[j, 1] != -1)
                {
                  fc[i][j] = crdMtx[m_][dfm[j, 0]] * crdMtx[i][dfm[j, 1]];
                }
              }
              // Columns from m onward are rewritten with the sum over both index orders, replacing
              // what the loop above put there. Only the first m columns keep the single product,
              // so the two loops must run in this order.
              for (int j = m; j < dfmLen; j++)
              {
                if (dfm[j, 0] != -1 && dfm[j, 1] != -1)
                {
                  fc[i][j] = crdMtx[m_][dfm[j, 0]] * crdMtx[i][dfm[j, 1]] + crdMtx[m_][dfm[j, 1]] * crdMtx[i][dfm[j, 0]];
                }
              }
              // The pore-pressure column accumulates the first m columns of the same row. Its
              // index comes from the TriangularC DOFA layout whatever the element type.
              if (hasPWP && includePWP)
              {
                for (int j = 0; j < m; j++)
                {
                  fc[i][FENode.Dof[EFEType.TriangularC][EFEDofType.DOFA][EFEDof.PorePressureU]] += fc[i][j];
                }
              }
            }
          }
          else if (sys == ECoordinateSystem.Axisymmetric)
          {
            // Row j is filled only through dfm entries that reference j, so fc needs m rows and
            // dfm needs at least m rows.
            for (int j = 0; j < m; j++)
            {
              fc[j][j] += crdMtx[m_][dfm[j, 0]];
              for (int i = m; i < dfmLen; i++)
              {
                if (dfm[i, 0] != -1 && dfm[i, 1] != -1)
                {
                  if (dfm[i, 0] == j)
                  {
                    fc[j][i] += crdMtx[m_][dfm[i, 1]];
                  }
                  if (dfm[i, 1] == j)
                  {
                    fc[j][i] += crdMtx[m_][dfm[i, 0]];
                  }
                }
              }
              if (hasPWP && includePWP)
              {
                for (int k = 0; k < m; k++)
                {
                  fc[j][FENode.Dof[EFEType.TriangularC][EFEDofType.DOFA][EFEDof.PorePressureU]] += fc[j][k];
                }
              }
            }
          }
          break;
      }
      return fc;
    }

    /// <summary>
    /// Transfroms stress to traction stresses
    /// </summary>
    /// <param name="stress">General stress vector</param>
    /// <param name="dir">End points of the plane in 2D (used in out of plane stresses, vz, Txz and Tyz)</param>
    /// <param name="prbSts">Problem stess state</param>
    /// <returns>Traction stress vector</returns>
    public static double[] ToTractions2D(this double[] stress, double[] dir, EDimensionality prbSts)
    {
      // Only dir[0] and dir[1] are read. The stress is first reduced to (xx, yy, xy), so a zz
      // entry takes no part.
      double[][] M = MtxToTractions2D(dir);
      double[] Stsf = null;
      double[] sig = Full2D(stress, prbSts);

      return Dense.MatMul(M, sig, ref Stsf);
    }

    /// <summary>
    /// Transfroms stress to shear normal stresses
    /// </summary>
    /// <param name="stress">General stress vector</param>
    /// <param name="dir">End points of the plane in 2D (used in out of plane stresses, vz, Txz and Tyz)</param>
    /// <param name="prbSts">Problem stess state</param>
    /// <returns>Shear normal stress vector</returns>
    public static double[] ToShearNormal2D(this double[] stress, double[] dir, EDimensionality prbSts)
    {
      double[][] M = MtxToShearNormal2D(dir);
      double[] Stsf = null;
      double[] sig = Full2D(stress, prbSts);

      return Dense.MatMul(M, sig, ref Stsf);
    }

    /// <summary>
    /// Transfroms stress to local stresses
    /// </summary>
    /// <param name="stress">General stress vector</param>
    /// <param name="dir">End points of the plane in 2D (used in out of plane stresses, vz, Txz and Tyz)</param>
    /// <param name="prbSts">Problem stess state</param>
    /// <returns>Local stress vector</returns>
    public static double[] ToLocal2D(this double[] stress, double[] dir, EDimensionality prbSts)
    {
      double[][] M = MtxToLocal2D(dir);
      double[] Stsf = null;
      double[] sig = Full2D(stress, prbSts);

      return Dense.MatMul(M, sig, ref Stsf);
    }

    /// <summary>
    /// Gets the transform matrix to get tractions from general 2D stress vector (sigxx,sigyy,Txy)
    /// </summary>
    /// <param name="dir">End points of the plane in 2D (used in out of plane stresses, vz, Txz and Tyz)</param>
    /// <returns>Matrix that converts stress to tractions</returns>
    public static double[][] MtxToTractions2D(this double[] dir)
    {
      double[][] M = Jag.NewDoubleJagged(2, 3);
      double dir0 = dir[0];
      double dir1 = dir[1];
      
      // With dir = (n0, n1) the product is (xx·n0 + xy·n1, yy·n1 + xy·n0). For example, dir = (1,
      // 0) yields (xx, xy).
      M[0][0] = dir0;
      M[0][1] = 0.0;
      M[0][2] = dir1;
      M[1][0] = 0.0;
      M[1][1] = dir1;
      M[1][2] = dir0;

      return M;
    }

    /// <summary>
    /// Gets the transform matrix to get shear and normal stresses from general 2D stress vector (sigxx,sigyy,Txy)
    /// </summary>
    /// <param name="dir">End points of the plane in 2D (used in out of plane stresses, vz, Txz and Tyz)</param>
    /// <returns>Matrix that converts stress to shear and normal stresses</returns>
    public static double[][] MtxToShearNormal2D(this double[] dir)
    {
      double[][] M = Jag.NewDoubleJagged(2, 3);
      double dir0 = dir[0];
      double dir1 = dir[1];

      // Row 0 gives the shear and row 1 the normal stress on the plane running along dir. The rows
      // form a rotation only when dir is a unit vector (cos, sin). For example, dir = (1, 0) gives
      // shear = xy and normal = yy.
      M[0][0] = -dir1 * dir0;
      M[0][1] = dir1 * dir0;
      M[0][2] = dir0 * dir0 - dir1 * dir1;
      M[1][0] = dir1 * dir1;
      M[1][1] = dir0 * dir0;
      M[1][2] = -2.0 * dir0 * dir1;

      return M;
    }

    /// <summary>
    /// Gets the transform matrix to get local stresses from general 2D stress vector (sigxx,sigyy,Txy)
    /// </summary>
    /// <param name="dir">End points of the plane in 2D (used in out of plane stresses, vz, Txz and Tyz)</param>
    /// <returns>Matrix that converts stress to local stresses</returns>
    public static double[][] MtxToLocal2D(this double[] dir)
    {
      double[][] M = Jag.NewDoubleJagged(3, 3);
      double dir0 = dir[0];
      double dir1 = dir[1];

      // Rows 1 and 2 equal the normal and shear rows of MtxToShearNormal2D. dir = (1, 0) gives the
      // identity.
      M[0][0] = dir0 * dir0;
      M[0][1] = dir1 * dir1;
      M[0][2] = 2.0 * dir0 * dir1;
      M[1][0] = dir1 * dir1;
      M[1][1] = dir0 * dir0;
      M[1][2] = -2.0 * dir0 * dir1;
      M[2][0] = -dir1 * dir0;
      M[2][1] = dir1 * dir0;
      M[2][2] = dir0 * dir0 - dir1 * dir1;

      return M;
    }

    /// <summary>
    /// The first invariant of given plane stress vector.
    /// </summary>
    /// <param name="stsVec">Plane stress vector.</param>
    /// <returns>First invariant of plane stress vector.</returns>
    public static double I1_2D(this double[] stsVec)
    {
      // Returns half the in-plane sum, which is the Mohr circle centre, not the trace. For
      // example, (10, 4, 4) gives 7.
      return 0.5 * (stsVec[0] + stsVec[1]);
    }

    /// <summary>
    /// The stress second invariant of deviator (shear strain intensity) of given stress vector.
    /// </summary>
    /// <param name="stress">Stress vector.</param>
    /// <param name="prbSts">Problem stress state</param>
    /// <param name="stsOfs">Stress offset</param>
    /// <returns>Stress second invariant of deviator (shear strain intensity) of stress vector.</returns>
    public static double J2_2D(this double[] stress, EDimensionality prbSts, double[] stsOfs = null)
    {
      // The value returned is the in-plane Mohr circle radius, sqrt(((xx − yy)/2)² + xy²). For
      // example, xx = 10, yy = 4, xy = 4 gives sqrt(9 + 16) = 5. With centre 7 the in-plane
      // principal stresses are then 12 and 2. The array allocated here is replaced by the Full2D
      // result.
      double[] stsVec = new double[3];
      stsVec = Full2D(stress, prbSts);
      double I1 = I1_2D(stsVec);

      stsVec[0] = stsVec[0] - I1 - (stsOfs == null ? 0.0 : stsOfs[0]);
      stsVec[1] = stsVec[1] - I1 - (stsOfs == null ? 0.0 : stsOfs[1]);
      stsVec[2] = stsVec[2] - (stsOfs == null ? 0.0 : stsOfs[2]);

      return Math.Sqrt(0.5 * (stsVec[0] * stsVec[0] + stsVec[1] * stsVec[1]) + stsVec[2] * stsVec[2]);
    }

    /// <summary>
    /// The major principal stress of given stress vector
    /// </summary>
    /// <param name="stsInv1">First invariant of given stress vector.</param>
    /// <param name="stsInv2">Second invariant of given stress vector.</param>
    /// <returns>The major principal stress</returns>
    public static double Sig1_2D(double stsInv1, double stsInv2)
    {
      // Centre plus radius: the pair from I1_2D and J2_2D gives 7 + 5 = 12 for the example there.
      return stsInv1 + stsInv2;
    }

    /// <summary>
    /// The minor principal stress of given stress vector
    /// </summary>
    /// <param name="stsInv1">First invariant of given stress vector.</param>
    /// <param name="stsInv2">Second invariant of given stress vector.</param>
    /// <returns>The minor principal stress</returns>
    public static double Sig3_2D(double stsInv1, double stsInv2)
    {
      return stsInv1 - stsInv2;
    }

    /// <summary>
    /// Returns three-dimensional plane stress as general format (sigxx,sigyy,Txy)
    /// </summary>
    /// <param name="stress">Original stress</param>
    /// <param name="prbSts">Problem stress state</param>
    /// <returns>Full 2D stress vector</returns>
    public static double[] Full2D(this double[] stress, EDimensionality prbSts)
    {
      return new double[]
      {
                stress[0], 
                stress[1], 
                prbSts == EDimensionality.PlaneStress ? stress[2] : stress[3]
      };
    }

    /// <summary>
    /// Returns three-dimensional stress vector as general format (sigxx,sigyy,sigzz,Tzx,Txy,Tyz)
    /// </summary>
    /// <param name="stress">Original stress</param>
    /// <param name="prbSts">Problem stress state</param>
    /// <returns>Full 3D stress vector</returns>
    public static double[] Full3D(this double[] stress, EDimensionality prbSts, bool incompressible = false)
    {
      double[] stsVec = new double[6];

      // Dimensionalities not listed here return an all-zero vector of length 6.
      switch (prbSts)
      {
        // The in-plane shear goes to slot 3 and zz stays zero.
        case EDimensionality.PlaneStress:
          stsVec[0] = stress[0];
          stsVec[1] = stress[1];
          stsVec[3] = stress[2];
          break;

        case EDimensionality.Axisymmetric:
        case EDimensionality.PlaneStrain:
          stsVec[0] = stress[0];
          stsVec[1] = stress[1];
          // incompressible replaces zz with the mean of xx and yy. For example, (10, 4, ·, ·)
          // gives zz = 7.
          stsVec[2] = incompressible ? 0.5 * (stress[0] + stress[1]) : stress[2];
          stsVec[3] = stress[3];
          break;

        case EDimensionality.ThreeDimensional:
          stsVec = Vec.CopyTo(stress, stsVec, 0, stress.Length);
          break;
      }
      return stsVec;
    }

    /// <summary>
    /// Calculates the first invariant of given 3D stress vector.
    /// </summary>
    /// <param name="stress">Stress vector.</param>
    /// <param name="prbSts">Problem stress state</param>
    /// <param name="stsDev">The deviatoric stress vector</param>
    /// <param name="incompressible">True if third stress is constant</param>
    /// <param name="stsOfs">Stress Offset</param>
    /// <returns>The first invariant of given stress vector</returns>
    public static double I1(this double[] stress, ref double[] stsDev, EDimensionality prbSts, bool incompressible = false, double[] stsOfs = null)
    {
      // A 6-entry input is cloned, so the caller's array is never changed. Whatever array stsDev
      // referred to on entry is replaced, not filled.
      stsDev = stress.Length == 6 ? (double[])stress.Clone() : stress.Full3D(prbSts);
      // The returned value is the mean stress (trace / 3), not the trace. For example, (10, 4, 7,
      // …) gives 7.
      double stsInv1 = (stsDev[0] + stsDev[1] + stsDev[2]) / 3.0;

      for (int i = 0; i < 3; i++)
      {
        stsDev[i] -= stsInv1;
      }
      if (stsOfs != null)
      {
        // The offset is removed after the mean, from as many leading components as stsOfs has. It
        // therefore affects only the deviator, never the returned mean.
        for (int i = 0; i < stsOfs.Length; i++)
        {
          stsDev[i] -= stsOfs[i];
        }
      }
      return stsInv1;
    }

    /// <summary>
    /// Calculates the second invariant of given stress vector.
    /// </summary>
    /// <param name="stsVec">Stress vector in 3D.</param>
    /// <returns>The second invariant of given stress vector</returns>
    public static double I2(this double[] stsVec)
    {
      // Needs a full 6-entry vector, such as a Full3D result.
      return stsVec[0] * stsVec[1] + stsVec[1] * stsVec[2] + stsVec[0] * stsVec[2] - stsVec[3] * stsVec[3] - stsVec[4] * stsVec[4] - stsVec[5] * stsVec[5];
    }

    /// <summary>
    /// Calculates the third invariant of given stress vector.
    /// </summary>
    /// <param name="stsVec">Stress vector in 3D.</param>
    /// <returns>The third invariant of given stress vector</returns>
    public static double I3(this double[] stsVec)
    {
      return stsVec[0] * stsVec[1] * stsVec[2] + 2.0 * stsVec[3] * stsVec[4] * stsVec[5] - stsVec[0] * stsVec[4] * stsVec[4] - stsVec[1] * stsVec[5] * stsVec[5] - stsVec[2] * stsVec[3] * stsVec[3];
    }

    /// <summary>
    /// Calculates the stress second invariant of deviator (shear strain intensity) of given deviatoric stress vector.
    /// </summary>
    /// <param name="stsDev">Deviatoric stress vector in 3D.</param>
    /// <returns>The second invariant of deviator stress (shear strain intensity) of stress vector</returns>
    public static double J2(this double[] stsDev)
    {
      // Returns the square root of the second deviatoric invariant, not J2 itself. Every "J2"
      // passed between these helpers and Yield is this root, so q = √3·J2 is the von Mises stress
      // and Math.Pow(J2, 3) in Lode is J2 to the power 3/2.
      double stsinv2 = 0.5 * (stsDev[0] * stsDev[0] + stsDev[1] * stsDev[1] + stsDev[2] * stsDev[2]) + (stsDev[3] * stsDev[3] + stsDev[4] * stsDev[4] + stsDev[5] * stsDev[5]);
      return Math.Sqrt(stsinv2);
    }

    /// <summary>
    /// Calculates the stress third invariant of deviatoric stress vector.
    /// </summary>
    /// <param name="stsDev">Deviatoric stress vector in 3D.</param>
    /// <returns>The third invariant of deviator stress</returns>
    public static double J3(this double[] stsDev)
    {
      return (stsDev[0] * stsDev[1] * stsDev[2] + 2.0 * stsDev[3] * stsDev[4] * stsDev[5]
                       - stsDev[0] * stsDev[4] * stsDev[4] - stsDev[1] * stsDev[5] * stsDev[5] - stsDev[2] * stsDev[3] * stsDev[3]);
    }

    /// <summary>
    /// Calculates the stress third invariant of deviatoric stress vector.
    /// </summary>
    /// <param name="stsDev">Deviatoric stress vector in 3D.</param>
    /// <param name="I1">First invariant of stress vector.</param>
    /// <param name="I2">Second invariant of stress vector.</param>
    /// <param name="I3">Third invariant of stress vector.</param>
    /// <returns>The third invariant of deviator stress</returns>
    public static double J3(this double[] stsDev, double I1, double I2, double I3)
    {
      // The relation holds for I1 as the trace. stsDev is not read.
      return 2 * I1 * I1 * I1 / 27 - I1 * I2 / 3 + I3;
    }

    /// <summary>
    /// Calculates the lode angle of deviatoric stress vector.
    /// </summary>
    /// <param name="J2">J2 of stress vector in 3D.</param>
    /// <param name="J3">J3 of stress vector in 3D.</param>
    /// <returns>The lode angle of deviator stress</returns>
    public static double Lode(double J2, double J3)
    {
      // 2.598076211353316 equals 3√3/2, so the argument is sin 3θ = 3√3/2·J3/J2³ with J2 already
      // the root. The 1e-16 floor avoids dividing by zero for hydrostatic states, where J3 is also
      // near zero and lode comes out 0. The clamp keeps rounding from pushing Asin outside [−1,
      // 1], so the result lies in [−π/6, π/6].
      return Math.Asin(Math.Min(Math.Max(2.598076211353316 * J3 / Math.Max(1E-16, Math.Pow(J2, 3)), -1), 1)) / 3;
    }

    /// <summary>
    /// Calculates the lode angle of deviatoric stress vector.
    /// </summary>
    /// <param name="stress">Stress vector in 3D.</param>
    /// <param name="prbSts">Problem stess state</param>
    /// <param name="stsOfs">Stress offset</param>
    /// <returns>The lode angle of deviator stress</returns>
    public static double Lode(this double[] stress, EDimensionality prbSts, double[] stsOfs = null)
    {
      var stsVec = stress.Full3D(prbSts);
      var stsDev = new double[6];
      I1(stsVec, ref stsDev, prbSts, false, stsOfs);

      double J2 = stsDev.J2();
      double J3 = stsDev.J3();
      return Lode(J2, J3);
    }

    /// <summary>
    /// Largest principal stress of given stress vector with invariants given.
    /// </summary>
    /// <param name="stsInv1">First invariant of given stress vector.</param>
    /// <param name="stsInv2">Second invariant of deviatoric stress vector.</param>
    /// <param name="lode">Lode angle of deviatoric stress vector.</param>
    /// <returns>The largest principal stress</returns>
    public static double Sig1(double stsInv1, double stsInv2, double lode)
    {
      // stsInv2 must be the root J2 from J2(), not I2. With stsInv2 = 0 every principal stress
      // equals stsInv1.
      return 2.0 * Math.Sqrt(3.0) / 3.0 * stsInv2 * Math.Sin(lode + 2 * Math.PI / 3.0) + stsInv1;
    }

    /// <summary>
    /// Largest principal stress of given stress vector.
    /// </summary>
    /// <param name="stress">Stress vector in 3D.</param>
    /// <param name="prbSts">Problem stress state</param>
    /// <returns>The largest principal stress</returns>
    public static double Sig1(this double[] stress, EDimensionality prbSts)
    {
      double[] stsVec = stress.Full3D(prbSts);
      var stsDev = new double[6];

      double stsInv1 = I1(stsVec, ref stsDev, prbSts, false);
      double stsInv2 = stsVec.I2();
      double stsInv3 = stsVec.I3();

      double stsInv2Dev = stsDev.J2();
      double stsInv3Dev = stsDev.J3();
      double lode = Lode(stsInv2Dev, stsInv3Dev);

      return 2.0 * Math.Sqrt(3.0) / 3.0 * (stsInv2Dev) * Math.Sin(lode + 2 * Math.PI / 3.0) + stsInv1;
    }

    /// <summary>
    /// Intermediate principal stress of given stress vector with invariants given.
    /// </summary>
    /// <param name="I1">First invariant of given stress vector.</param>
    /// <param name="J2">Second invariant of deviatoric stress vector.</param>
    /// <param name="lode">Lode angle of deviatoric stress vector</param>
    /// <returns>The intermediate principal stress</returns>
    public static double Sig2(double I1, double J2, double lode)
    {
      return 2.0 * Math.Sqrt(3.0) / 3.0 * J2 * Math.Sin(lode) + I1;
    }

    /// <summary>
    /// Intermediate principal stress of given stress vector.
    /// </summary>
    /// <param name="stress">Stress vector in 3D.</param>
    /// <param name="prbSts">Problem stress state</param>
    /// <returns>The intermediate principal stress</returns>
    public static double Sig2(this double[] stress, EDimensionality prbSts)
    {
      double[] stsVec = stress.Full3D(prbSts);
      var stsDev = new double[6];

      double stsInv1 = I1(stsVec, ref stsDev, prbSts, false);
      double stsInv2 = stsVec.I2();
      double stsInv3 = stsVec.I3();

      double stsInv2Dev = stsDev.J2();
      double stsInv3Dev = stsDev.J3();
      double lode = Lode(stsInv2Dev, stsInv3Dev);

      return 2.0 * Math.Sqrt(3.0) / 3.0 * (stsInv2Dev) * Math.Sin(lode) + stsInv1;
    }

    /// <summary>
    /// Smallest principal stress of given stress vector with invariants given.
    /// </summary>
    /// <param name="I1">First invariant of given stress vector.</param>
    /// <param name="J2">Second invariant of deviatoric stress vector.</param>
    /// <param name="lode">Lode angle of deviatoric stress vector</param>
    /// <returns>The smallest principal stress</returns>
    public static double Sig3(double I1, double J2, double lode)
    {
      return 2.0 * Math.Sqrt(3.0) / 3.0 * J2 * Math.Sin(lode - 2 * Math.PI / 3.0) + I1;
    }

    /// <summary>
    /// Smallest principal stress of given stress vector.
    /// </summary>
    /// <param name="stress">Stress vector in 3D.</param>
    /// <param name="prbSts">Problem stress state</param>
    /// <returns>The smallest principal stress</returns>
    public static double Sig3(this double[] stress, EDimensionality prbSts)
    {
      double[] stsVec = stress.Full3D(prbSts);
      var stsDev = new double[6];

      double stsInv1 = I1(stsVec, ref stsDev, prbSts, false);
      double stsInv2 = stsVec.I2();
      double stsInv3 = stsVec.I3();

      double stsInv2Dev = stsDev.J2();
      double stsInv3Dev = stsDev.J3();
      double lode = Lode(stsInv2Dev, stsInv3Dev);

      return 2.0 * Math.Sqrt(3.0) / 3.0 * (stsInv2Dev) * Math.Sin(lode - 2 * Math.PI / 3.0) + stsInv1;
    }

    /// <summary>
    /// Principal stresses of given stress vector with invariants given.
    /// </summary>
    /// <param name="I1">First invariant of given stress vector.</param>
    /// <param name="J2">Second invariant of deviatoric stress vector.</param>
    /// <param name="lode">Lode angle of deviatoric stress vector.</param>
    /// <returns>The principal stresses</returns>
    public static double[] PrcSts(double I1, double J2, double lode)
    {
      double[] stress = new double[3];
      // 1.1547005383792515 equals 2√3/3 and 2.0943951023931953 equals 2π/3, the same factors the
      // other overloads write out. With lode in [−π/6, π/6], entry 0 ≥ entry 1 ≥ entry 2.
      double pc = 1.1547005383792515 * J2;

      stress[0] = pc * Math.Sin(lode + 2.0943951023931953) + I1;
      stress[1] = pc * Math.Sin(lode) + I1;
      stress[2] = pc * Math.Sin(lode - 2.0943951023931953) + I1;
      return stress;
    }

    /// <summary>
    /// Principal stresses of a stress state.
    /// </summary>
    /// <param name="stress">Stress vector in 3D.</param>
    /// <param name="prbSts">Problem stress state</param>
    /// <returns>The principal stresses</returns>
    public static double[] PrcSts(this double[] stress, EDimensionality prbSts, out double lode, out double I1, out double J2)
    {
      double[] stsVec = stress.Full3D(prbSts);
      var stsDev = new double[6];
      var stsPrc = new double[3];

      // Get invariants
      I1 = Stress.I1(stsVec, ref stsDev, prbSts);
      double I2 = stsVec.I2();
      double I3 = stsVec.I3();
      J2 = stsDev.J2();
      double J3 = stsDev.J3();
      lode = Lode(J2, J3);

      double pc = 2.0 * Math.Sqrt(3.0) / 3.0 * J2;
      
      stsPrc[0] = pc * Math.Sin(lode + 2.0943951023931953) + I1;
      stsPrc[1] = pc * Math.Sin(lode) + I1;
      stsPrc[2] = pc * Math.Sin(lode - 2.0943951023931953) + I1;
      return stsPrc;
    }

    /// <summary>
    /// Gets stress invariants and principal stresses irrespective of tension/compression
    /// </summary>
    /// <param name="stress">Stress vector</param>
    /// <param name="prbSts">Problem stress state</param>
    /// <param name="stsOfs">Stress offset</param>
    public static void GetStressInvariants(
        this double[] stress,
        EDimensionality prbSts,
        ref double I1, 
        ref double J2, 
        ref double p, 
        ref double q, 
        ref double lode, 
        ref double Sig1, 
        ref double Sig2, 
        ref double Sig3, 
        double[] stsOfs = null)
    {
      double[] stsVec = stress.Full3D(prbSts);
      double[] stsDev = new double[6];
      double[] stsPrc = new double[3];

      // p is the mean of the stress without offset. stsOfs shifts only the deviator, so it changes
      // J2, q, lode and the principal stresses but never p.
      p = Stress.I1(stsVec, ref stsDev, prbSts, false, stsOfs);
      double I2 = stsVec.I2();
      double I3 = stsVec.I3();
      double J3 = stsDev.J3();
      J2 = stsDev.J2();

      q = Const.SQRT3 * J2;

      lode = Lode(J2, J3);
      // 1.0471975511965976 equals π/3. With lode in [−π/6, π/6] this ordering gives Sig1 ≤ Sig2 ≤
      // Sig3, so here Sig1 is the algebraically smallest value. Stress.Sig1 and PrcSts put the
      // largest value first, the other way round.
      double pc = 1.1547005383792515 * J2;

      // Principal stresses irrespective of tension/compression
      Sig3 = pc * Math.Sin(lode + 1.0471975511965976) + p * 1.0;
      Sig2 = pc * Math.Sin(-lode) + p * 1.0;
      Sig1 = pc * Math.Sin(lode - 1.0471975511965976) + p * 1.0;

      // Before the plane override, I1 is the centre of the circle through Sig1 and Sig3. It is not
      // a trace or a mean.
      I1 = (Sig1 + Sig3) * 0.5;

      // For plane strain and plane stress, I1, J2, Sig1 and Sig3 are replaced by in-plane Mohr
      // circle values: centre, radius, centre − radius and centre + radius. p, q, lode and Sig2
      // keep their 3D values. Axisymmetric and 3D inputs keep the 3D values throughout.
      if (prbSts == EDimensionality.PlaneStrain || prbSts == EDimensionality.PlaneStress)
      {
        // Reads stress directly rather than a Full2D copy, so index 0 and 1 must be xx and yy.
        I1 = I1_2D(stress);
        J2 = J2_2D(stress, prbSts, stsOfs);
        Sig1 = I1 - J2;
        Sig3 = I1 + J2;
      }

    }

    /// <summary>
    /// Gets the initial in-plane and mean stress invariants
    /// </summary>
    /// <param name="stress">Stress vector</param>
    /// <param name="prbSts">Problem stress state</param>
    /// <param name="I1">In-plane mean stress</param>
    /// <param name="p">Mean stress</param>
    public static void GetStressIniInvariants(
        this double[] stress,
        EDimensionality prbSts,
        ref double I1,
        ref double p)
    {
      I1 = (stress[0] + stress[1]) * 0.5;
      // Dimensionalities other than the three listed leave p as it was passed in. Plane strain and
      // axisymmetry read zz from index 2. For example, (10, 4, 7) gives I1 = 7 and p = 7.
      switch (prbSts)
      {
        case EDimensionality.PlaneStress:
          p = I1;
          break;

        case EDimensionality.PlaneStrain:
        case EDimensionality.Axisymmetric:
          p = (stress[0] + stress[1] + stress[2]) / 3.0;
          break;
      }
    }
  }
}
