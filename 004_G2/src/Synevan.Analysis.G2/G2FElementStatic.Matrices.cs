using System.Collections.Generic;

using Synevan.Data;
using Telmeza.Fem;

namespace Synevan.Analysis.G2
{
  public static partial class G2FElementStatic
  {
    #region PUBLIC_METHODS

    /// <summary>
    /// Forms the coefficient matrices of the two-node structural elements on the reference element (ξ from 0 to 1),
    /// used by FormBStrucAnl (Bcof), FormAStrucAnl (Acof, predictor), FormRStrucGravity and FormRStrucKinAnl (Rcof, corrector)
    /// and GetStructForces (Fcof). Beams, springs and membranes carry a moment and an axial force per stress node and
    /// two translations and a rotation per node (cubic transverse, linear axial interpolation); plates and 1D elements
    /// carry an axial force per stress node and the translations per node (linear interpolation).
    /// Other element types have no coefficient tables: their operators are formed directly.
    /// </summary>
    /// <param name="femTyp">element type</param>
    /// <param name="eltKod">element code of the equilibrium (B) and force (F) coefficients</param>
    public static void FormMatrices(EFEType femTyp, EFECode eltKod)
    {
      bool beam;
      switch ( femTyp )
      {
        case EFEType.ElementBeam:
        case EFEType.Spring:
        case EFEType.Membrane:
          beam = true;
          break;
        case EFEType.Plate:
        case EFEType.Element1DAD:
          beam = false;
          break;
        default:
          return;
      }

      // Tables are cached per element type and code, so a second call for the same pair returns
      // before anything is rebuilt.
      if ( Bcof.ContainsKey(femTyp) && Bcof[femTyp].ContainsKey(eltKod) )
        return;

      // Translations per node follow the nodal dofs of the element (rotation last for beams)
      int numVel = ( FENode.Dof != null && FENode.Dof.ContainsKey(femTyp) && FENode.Dof[femTyp].ContainsKey(EFEDofType.Nodal) )
        ? FENode.Dof[femTyp][EFEDofType.Nodal].Count : beam ? 3 : 2;
      // Beams carry the rotation as the last nodal dof, so n counts translations only. With 3
      // nodal dofs, n = 2 and numSts = 2, which makes B 4×6, A 4×4, and R and F 6×4 each.
      int n = beam ? numVel - 1 : numVel;
      int numSts = beam ? 2 : 1;
      int numRow = beam ? n + 1 : n;

      // Shape function integrals on the reference element: linear N0 = 1-ξ, N1 = ξ; cubic (Hermite) translations H0, H1
      // and rotations L·G0, -L·G1
      double[,] intNN = { { 1.0 / 3.0, 1.0 / 6.0 }, { 1.0 / 6.0, 1.0 / 3.0 } };     // ∫ Nj Ni dξ
      double[,] intHN = { { 7.0 / 20.0, 3.0 / 20.0 }, { 3.0 / 20.0, 7.0 / 20.0 } };  // ∫ Hj Ni dξ
      double[,] intGN = { { 1.0 / 20.0, 1.0 / 30.0 }, { 1.0 / 30.0, 1.0 / 20.0 } };  // ∫ Gj Ni dξ

      // Equilibrium: stress node k (rows k·numSts + component) against node j (columns j·numVel + dof)
      double[,] B = new double[2 * numSts, 2 * numVel];
      for ( int k = 0; k < 2; k++ )
      {
        for ( int j = 0; j < 2; j++ )
        {
          double sgn = j == 0 ? -1.0 : 1.0;
          for ( int d = 0; d < n; d++ )
          {
            if ( beam )
            {
              // ∫ M δw'' ds: translation coefficient (times normal / L), rotation coefficient
              B[k * numSts, j * numVel + d] = k == j ? -1.0 : 1.0;
              // ∫ N δu' ds (times tangent)
              B[k * numSts + 1, j * numVel + d] = 0.5 * sgn;
            }
            else
            {
              B[k * numSts, j * numVel + d] = 0.5 * sgn;
            }
          }
          // The rotation column gets -1 at node 0 and +1 at node 1, but only on the row of its own
          // stress node.
          if ( beam )
            B[k * numSts, j * numVel + n] = k == j ? sgn : 0.0;
        }
      }

      // Axisymmetric constraint: stress node s (columns s·numSts + component) against node j (rows j·n + component)
      double[,] A = new double[2 * n, 2 * numSts];
      // Only the first min(n, numSts) components are constrained. A beam with n = 2 constrains
      // both; a plate with n = 2 and one stress component constrains component 0 only.
      for ( int j = 0; j < 2; j++ )
        for ( int s = 0; s < 2; s++ )
          for ( int c = 0; c < System.Math.Min(n, numSts); c++ )
            A[j * n + c, s * numSts + c] = intNN[j, s];

      // Loads: node j (rows j·(n+1) + dof) against load node i (columns i·n + component); the rotation row takes
      // the local normal component and is signed and scaled by the length by the caller
      double[,] R = new double[2 * ( n + 1 ), 2 * n];
      for ( int j = 0; j < 2; j++ )
      {
        for ( int i = 0; i < 2; i++ )
        {
          for ( int c = 0; c < n; c++ )
            R[j * ( n + 1 ) + c, i * n + c] = beam ? intHN[j, i] : intNN[j, i];
          // The rotation row takes the last load component (index n-1), weighted with ∫ Gj Ni dξ.
          if ( beam )
            R[j * ( n + 1 ) + n, i * n + n - 1] = intGN[j, i];
        }
      }

      // Forces: node k (rows k·(n+1) + [N, V, M]) from the stresses of both stress nodes (V to be divided by the length)
      double[,] F = new double[2 * ( n + 1 ), 2 * numSts];
      for ( int k = 0; k < 2; k++ )
      {
        if ( beam )
        {
          F[k * ( n + 1 ), k * numSts + 1] = 1.0;
          // V is the moment of stress node 1 minus that of stress node 0, so it is the same at
          // both nodes.
          F[k * ( n + 1 ) + 1, 0] = -1.0;
          F[k * ( n + 1 ) + 1, numSts] = 1.0;
          F[k * ( n + 1 ) + 2, k * numSts] = 1.0;
        }
        else
        {
          F[k * ( n + 1 ), k * numSts] = 1.0;
        }
      }

      if ( !Bcof.ContainsKey(femTyp) ) Bcof[femTyp] = new Dictionary<EFECode, List<double[,]>>();
      if ( !Acof.ContainsKey(femTyp) ) Acof[femTyp] = new Dictionary<EFECode, double[,]>();
      if ( !Rcof.ContainsKey(femTyp) ) Rcof[femTyp] = new Dictionary<EFECode, double[,]>();
      if ( !Fcof.ContainsKey(femTyp) ) Fcof[femTyp] = new Dictionary<EFECode, double[,]>();

      Bcof[femTyp][eltKod] = new List<double[,]> { B };
      Fcof[femTyp][eltKod] = F;
      // A and R do not depend on eltKod, so they are stored under Predictor and Corrector and
      // rewritten with equal values for each new code.
      Acof[femTyp][EFECode.Predictor] = A;
      Rcof[femTyp][EFECode.Corrector] = R;
    }

    #endregion // PUBLIC_METHODS
  }
}
