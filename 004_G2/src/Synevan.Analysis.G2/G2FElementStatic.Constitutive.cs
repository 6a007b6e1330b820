/*
 * Fills the compliance matrix of one material point of a finite element. The formulas depend on
 * the element type (solid, plate, pile or wall, bar, rotational spring) and, for solids, on the
 * material model and its parameter set. For solids with a node given, stiffness and hardening
 * moduli are computed from the reference stresses and from the current stresses, then averaged,
 * optionally damped and written back into the nodal analysis arrays. With no node, those stored
 * nodal values are interpolated instead, so node-wise results feed point-wise calls. D is written
 * in place and returned, and Dnorm and Hnorm only ever rise, so they accumulate across calls.
 */
namespace Synevan.Analysis.G2
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Telmeza;
  using Telmeza.Extensions;
  using Telmeza.Fem;
  using Synevan.Data;
  using Synevan.Numeric;
  using Synevan.Shapes;

  /// <summary>
  /// This static class extends <see cref="G2FElement"/>.
  /// </summary>
  public static partial class G2FElementStatic
  {
    /// <summary>
    /// This static method assembles the constitutive matrix of an element.
    /// </summary>
    /// <param name="elt">This is the extended <see cref="G2FElement"/> on which this method is
    /// invoked.</param>
    /// <param name="dim">This is the dimensionality (0, 1 or 2) of the <paramref name="elt"/>
    /// element.</param>
    /// <param name="asm">This is the <see cref="G2Assemble"/> assembler.</param>
    /// <param name="fem">This is the <see cref="G2FEM"/> model where the
    /// <paramref name="elt"/> element belongs to.</param>
    /// <param name="femTyp">This is the <see cref="EFEType"/> finite element type.</param>
    /// <param name="matTyp">This is the material type of the <paramref name="elt"/> element.</param>
    /// <param name="prbSts">This is the <see cref="EDimensionality"/> dimensionality of the
    /// global problem.</param>
    /// <param name="stressLevel">This is the stress level estimated for the
    /// <paramref name="elt"/> element.</param>
    /// <param name="dofMat">This maps each <see cref="EFEDof"/> degree of freedom of the material
    /// to its row in the constitutive matrix.</param>
    /// <param name="pntAre">These are the point values used to interpolate nodal values when no
    /// node is given.</param>
    /// <param name="pntCrd">These are the coordinates of the material point.</param>
    /// <param name="D">This is the constitutive matrix that is filled (output).</param>
    /// <param name="Dnorm">This is the norm of the constitutive terms.</param>
    /// <param name="Hnorm">This is the norm of the hardening terms.</param>
    /// <param name="anlPhs">This is the <see cref="EAnalysisPhase"/> analysis phase.</param>
    /// <param name="nod">This is a <see cref="G2FENode"/>, which is passed whenever there is need
    /// to assemble the stiffness term associated with the node.</param>
    /// <param name="norm">This is a flag to update the norms <paramref name="Dnorm"/> and
    /// <paramref name="Hnorm"/>. The default value is <i>true</i>.</param>
    /// <param name="Hfactor">This is the multiplier factor modifying the hardening term when the
    /// hardening modulus is below its minimum. The default value is 1.</param>
    /// <returns>This returns the constitutive matrix <paramref name="D"/>.</returns>
    public static double[,] FormC(
      this G2FElement elt,
      int dim,
      G2Assemble asm,
      G2FEM fem,
      EFEType femTyp,
      string matTyp,
      EDimensionality prbSts,
      double stressLevel,
      Dictionary<EFEDof, int> dofMat,
      double[] pntAre,
      double[] pntCrd,
      double[,] D,
      ref double Dnorm,
      ref double Hnorm,
      EAnalysisPhase anlPhs,
      G2FENode nod,
      bool norm = true,
      double Hfactor = 1.0)
    {
      // Analysis variables --------------------------------------------------------------//
      var par = fem.Analysis.Par;
      // Par supplies the named floors and limits used below (E min, H min, K min, κ min and
      // others). Var supplies arrays indexed by node ID or by the str offset. Val supplies scalars
      // such as the time step ∆t.
      var variables = fem.Analysis.Var;
      var val = fem.Analysis.Val;

      // With this strain option the reference stresses are taken from the stored stresses.
      var isFirstSSI = fem.Analysis.StrainOption == EStrainOption.FirstSoilStructureInteraction;

      // str is the node's offset into the stacked per-component arrays such as σ′ and ∆εᶜ, and it
      // is 0 when no node is given.
      var str = nod != null ? nod.Str : 0;

      // Local variables for material shapes ---------------------------------------------//
      double I = 0.0;
      double A = 0.0;
      double Pc = 0.0;
      double Ps = 0.0;
      double Spacing = 0.0;
      double E = 0.0;
      double nu = 0.0;
      double G = 0.0;
      double K = 0.0;
      double[] s2 = null;
      double[] s1 = null;

      // prm counts the normal rows that get the isotropic 1/E and −ν/E block. With dim = 2 it is 2
      // in plane stress (x, y) and 3 otherwise, because the out-of-plane normal is kept.
      var prm = prbSts == EDimensionality.PlaneStress ? dim : dim + 1;

      // elementCode later selects which node list, Nodal or DiscontinuityProcessZone, the
      // soil–pile couplings are looked up from.
      var elementCode = fem.Info.ElementCode;

      // G2Material ----------------------------------------------------------------------//
      var parSet = G2Extensions.GetParameterValue(elt.Mat, "ParSet");
      // A material without a ParSet parameter is read through the standard set.
      var ParSet = parSet == null ? EParSet.Standard : (EParSet)parSet;

      // The ternary binds after the && chain, so the nodal Sˢe lookup runs only in a reduction
      // time scope, with the array present and a node given. Sse is true when that nodal value is
      // positive. In Hardening Mohr-Coulomb it zeroes dilation and forces the dilation-cone flow
      // rule.
      var Sse = fem.Analysis.TimeScope == ETimeScope.Reduction && variables.ContainsKey("Sˢe") &&
        nod != null ? variables["Sˢe"][nod.ID] > 0.0 : false;

      // Assemble the C matrix -----------------------------------------------------------//
      switch (femTyp)
      {
        // Solid and infinite elements share one path in this order: gather elastic and hardening
        // moduli per material, build the compliance block, add the hardening rows, then raise the
        // norms.
        case EFEType.Solid:
        case EFEType.Infinite:
        {
          // Shear rows run from prm up to and including the Nxy row. For example, with Nx, Ny, Nz
          // and Nxy mapped to rows 0–3 and prm = 3, str3 = 4, so only row 3 gets the shear
          // compliance.
          int str3 = dofMat[EFEDof.Nxy] + 1;
          // dof is the number of material rows and also the length of each stress slice copied
          // below, so rows such as Hc, Nu or Nw travel with the stresses and are read from them.
          int dof = dofMat.Count;

          // Hardening moduli
          double N = 0.0;
          // Hmcc and Hhmc stay 0 unless their own model sets them. The hardening rows then fall
          // back to the H min or HMC min floor, with Hfactor applied.
          double Hmcc = 0.0;
          double Hhmc = 0.0;

          // Strength and stiffness parameters
          double c = 0.0;
          double phi = 0.0;
          double kDP = 0.0;
          double M = 0.0;
          double sinPhi = 0.0;
          double S = 0.0;
          double Ey = 0.0;
          double Nuxy = 0.0;
          double ExToEy = 1.0;
          double sqrtExToEy = 1.0;

          // State values: index 0 refers to the reference stresses, index 1 to the current ones
          double kappa0 = par["κ min"];
          double kappa1 = 0.0;
          double p0 = 0.0;
          double p1 = 0.0;
          double E0 = 0.0;
          double E1 = 0.0;
          double bulk0 = 0.0;
          double bulk1 = 0.0;
          double H0 = 0.0;
          double H1 = 0.0;
          double scale0 = 1.0;
          double scale1 = 1.0;
          double E50 = 0.0;
          double G50 = 0.0;

          // Stress invariants
          double inv1 = 0.0;
          double inv2 = 0.0;
          // The Lode angle starts at −π/6, with sine −0.5 and cosine √3/2 set to match.
          double Lode = -0.5235987755982988;
          double inv6 = 0.0;
          double inv7 = 0.0;
          double sigma3 = 0.0;
          double pMean = 0.0;
          double q = 0.0;
          double sinLode = -0.5;
          double cosLode = 0.8660254037844386;
          double tanPhi = 0.0;
          double sinPsi = 0.0;
          double sRef = 0.0;
          double sPref = 1.0;
          double stressFactor = 1.0;
          double creep = 0.0;

          // Compliance terms
          double U3 = 1e-16;
          double U4 = 1e-16;
          double U5 = 1e-16;
          double U6 = 1e-16;

          // Switch of material type ----------------------------------//
          switch (matTyp)
          {
            // Case A: Elastic or Plastic soil stiffness -------------//
            case "Mohr-Coulomb":
            case "Drucker-Prager":
            case "GSK":
            case "Bolton":
              // These four plasticity models share the elastic input. Only the Phase set makes E
              // depend on stress, and an Hc row adds a hardening modulus afterwards.
              switch (ParSet)
              {
                case EParSet.Standard:
                  E = (double)G2Extensions.GetParameterValue(elt.Mat, "E", pntCrd);
                  nu = (double)G2Extensions.GetParameterValue(elt.Mat, "Nu", pntCrd);
                  break;

                case EParSet.Derived1:
                  K = (double)G2Extensions.GetParameterValue(elt.Mat, "K", pntCrd);
                  G = (double)G2Extensions.GetParameterValue(elt.Mat, "G", pntCrd);
                  // Derived1 converts bulk and shear moduli with the isotropic relations. For K =
                  // 10 and G = 6, E = 540/36 = 15 and ν = 18/72 = 0.25, which gives back G =
                  // E/(2(1+ν)) = 6.
                  E = 9.0 * K * G / (3.0 * K + G);
                  nu = (3.0 * K - 2.0 * G) / 2.0 / (3.0 * K + G);
                  break;

                // In the Phase set Young's modulus follows a power law of the minor principal
                // stress. At a node it is averaged between the reference and current states; at a
                // point it is interpolated from the nodal results.
                case EParSet.Phase:
                  nu = (double)G2Extensions.GetParameterValue(elt.Mat, "Nu", pntCrd);

                  if (nod == null)
                  {
                    // Without a node, E is interpolated from the nodal E array with the pntAre
                    // values and floored at E min. The first entry of the returned array is used.
                    E = Math.Max(par["E min"], GetVarValue(elt,
                      variables["E"], dim, fem, EFEType.Solid, EFEDofType.Nodal,
                      EFEDofType.Nodal, -1, null, pntAre, null, null, fem.Info.ElementFamily, 1)[0]);
                  }
                  else
                  {
                    // localD holds the node's damping data keyed by variable name. When present,
                    // the new value goes through G2Extensions.Damp before it is stored.
                    var localD = asm.NodDmp != null && asm.NodDmp.ContainsKey(nod) ?
                      asm.NodDmp[nod] : null;
                    var Pref = (double)G2Extensions.GetParameterValue(elt.Mat, "Pref", pntCrd);
                    var mExp = (double)G2Extensions.GetParameterValue(elt.Mat, "m", pntCrd);
                    E = (double)G2Extensions.GetParameterValue(elt.Mat, "Eur", pntCrd);

                    // S is a stress shift added to both the reference and the normalizing stress.
                    // It is c/tanφ (φ in degrees) for Mohr-Coulomb, k/M for Drucker-Prager, and
                    // SIGt for the GSK standard set. It stays 0 for Bolton, for other GSK sets and
                    // for near-zero slopes.
                    switch (matTyp)
                    {
                      case "Mohr-Coulomb":
                        c = (double)G2Extensions.GetParameterValue(elt.Mat, "c", pntCrd);
                        phi = (double)G2Extensions.GetParameterValue(elt.Mat, "Phi", pntCrd);

                        tanPhi = Math.Tan(phi * Math.PI / 180.0);
                        S = Math.Abs(tanPhi) > 1e-16 ? c / tanPhi : 0.0;
                        break;

                      case "Drucker-Prager":
                        kDP = (double)G2Extensions.GetParameterValue(elt.Mat, "k", pntCrd);
                        M = (double)G2Extensions.GetParameterValue(elt.Mat, "M", pntCrd);
                        S = Math.Abs(M) > 1e-16 ? kDP / M : 0.0;
                        break;

                      case "GSK":
                        parSet = G2Extensions.GetParameterValue(elt.Mat, "ParSetGSK");
                        var parSetGSK = parSet == null ? EParSetGSK.Standard : (EParSetGSK)parSet;
                        if (parSetGSK == EParSetGSK.Standard)
                        {
                          S = (double)G2Extensions.GetParameterValue(elt.Mat, "SIGt", pntCrd);
                        }

                        break;
                    }

                    // The node's effective stresses are copied into a new array of length dof,
                    // with str and str + dof passed as the range. Without a σ′ array, s1 is null
                    // and the invariants keep their defaults.
                    s1 = variables.ContainsKey("σ′") ? Vec.CopyTo(variables["σ′"], new double[dof],
                      str, str + dof, -str, 0.0, 1.0) : null;
                    if (s1 != null)
                    {
                      Stress.GetStressInvariants(s1, EDimensionality.Axisymmetric, ref inv1,
                        ref inv2, ref p1, ref q, ref Lode, ref inv6, ref inv7, ref sigma3, null);
                    }

                    // sRef adds the compressive part of the minor principal stress (tension counts
                    // as 0) to max(stress scale, S), and sPref adds Pref to that term. For
                    // max(scale, S) = 10, σ3 = −390, Pref = 90 and m = 0.5, E1 = Eur·(400/100)^0.5
                    // = 2·Eur.
                    sRef = Math.Max(Tables.SclFct["Stress"], S) + Math.Max(0.0, -sigma3);
                    sPref = Math.Max(Tables.SclFct["Stress"], S) + Pref;
                    E1 = E * Math.Pow(sRef / sPref, mExp);
                    // s2 is the reference state. It is the stored σ′ₒ under the first
                    // soil-structure strain option and the same array as s1 otherwise. When s2 is
                    // null, the invariant outputs keep the values from s1, so E0 repeats E1.
                    s2 = isFirstSSI ? variables.ContainsKey("σ′ₒ") ? Vec.CopyTo(
                      variables["σ′ₒ"], new double[dof], str, str + dof, -str, 0.0, 1.0) : null : s1;
                    if (s2 != null)
                    {
                      Stress.GetStressInvariants(s2, EDimensionality.Axisymmetric, ref inv1,
                        ref inv2, ref p0, ref q, ref Lode, ref inv6, ref inv7, ref sigma3, null);
                    }

                    sRef = Math.Max(Tables.SclFct["Stress"], S) + Math.Max(0.0, -sigma3);
                    sPref = Math.Max(Tables.SclFct["Stress"], S) + Pref;
                    E0 = E * Math.Pow(sRef / sPref, mExp);

                    // The modulus is the mean of the floored reference value and the current
                    // value. The damped result is stored for the node and is also the E used for
                    // the matrix below.
                    E = 0.5 * (Math.Max(par["E min"], E0) + E1);
                    variables["E"][nod.ID] = E = localD != null ? G2Extensions.Damp(E, localD["E"]) : E;
                  }

                  break;

                case EParSet.Directional:
                  Ey = (double)G2Extensions.GetParameterValue(elt.Mat, "Ey", pntCrd);
                  Nuxy = (double)G2Extensions.GetParameterValue(elt.Mat, "Nuxy", pntCrd);
                  ExToEy = (double)G2Extensions.GetParameterValue(elt.Mat, "ExToEy", pntCrd);
                  break;
              }

              // An Hc row in the material map brings in the Hc parameter as the hardening modulus
              // N, clipped to be non-negative.
              if (dofMat.ContainsKey(EFEDof.Hc))
              {
                N = Math.Max(0.0, (double)G2Extensions.GetParameterValue(elt.Mat, "Hc", pntCrd));
              }

              break;
            // Case A: Elastic or Plastic soil stiffness -------------//

            // Case B: Elastic -------------------------------------//
            case "Hoek-Brown":
            // These materials read constant moduli. There is no Phase branch here, so a Phase
            // material leaves E at 0 and the zero-E guard below skips the elastic block.
            case "Linear Elastic":
              switch (ParSet)
              {
                case EParSet.Standard:
                  E = (double)G2Extensions.GetParameterValue(elt.Mat, "E", pntCrd);
                  nu = (double)G2Extensions.GetParameterValue(elt.Mat, "Nu", pntCrd);
                  break;

                case EParSet.Derived1:
                  K = (double)G2Extensions.GetParameterValue(elt.Mat, "K", pntCrd);
                  G = (double)G2Extensions.GetParameterValue(elt.Mat, "G", pntCrd);
                  E = 9.0 * K * G / (3.0 * K + G);
                  nu = (3.0 * K - 2.0 * G) / 2.0 / (3.0 * K + G);
                  break;

                case EParSet.Directional:
                  Ey = (double)G2Extensions.GetParameterValue(elt.Mat, "Ey", pntCrd);
                  Nuxy = (double)G2Extensions.GetParameterValue(elt.Mat, "Nuxy", pntCrd);
                  ExToEy = (double)G2Extensions.GetParameterValue(elt.Mat, "ExToEy", pntCrd);
                  break;
              }

              if (dofMat.ContainsKey(EFEDof.Hc))
              {
                N = Math.Max(0.0, (double)G2Extensions.GetParameterValue(elt.Mat, "Hc", pntCrd));
              }

              break;
            // Case B: Elastic -------------------------------------//

            // Case C: Elastic, tresca -----------------------------//
            case "Tresca":
              // Tresca is treated as incompressible. Derived1 sets E = 3G, which equals 2G(1+ν) at
              // ν = 0.5; ν is set to 0.5 and is capped at 0.499999 further down.
              switch (ParSet)
              {
                case EParSet.Standard:
                  E = (double)G2Extensions.GetParameterValue(elt.Mat, "E", pntCrd);
                  break;

                case EParSet.Derived1:
                  G = (double)G2Extensions.GetParameterValue(elt.Mat, "G", pntCrd);
                  E = 3.0 * G;
                  break;
              }

              nu = 0.5;
              break;
            // Case C: Elastic, tresca -----------------------------//

            // Case D: Anisotropic undrained shear -----------------//
            case "AUS":
              switch (ParSet)
              {
                case EParSet.Standard:
                  E = (double)G2Extensions.GetParameterValue(elt.Mat, "E", pntCrd);
                  break;

                case EParSet.Derived1:
                  G = (double)G2Extensions.GetParameterValue(elt.Mat, "G", pntCrd);
                  E = 3.0 * G;
                  break;
              }

              nu = 0.5;

              // The stress-dependent hardening is added only in the listed construction,
              // excavation, dissipation, creep and plasticity phases. In any other phase E keeps
              // its elastic value and N stays 0.
              switch (anlPhs)
              {
                case EAnalysisPhase.Construction_MinEnergy:
                case EAnalysisPhase.Construction:
                case EAnalysisPhase.Excavation_MinEnergy:
                case EAnalysisPhase.Excavation:
                case EAnalysisPhase.ConstructionDissipation:
                case EAnalysisPhase.ExcavationDissipation:
                case EAnalysisPhase.ExcavationCreep:
                case EAnalysisPhase.ExcavationPlasticity:
                case EAnalysisPhase.DissipationPlasticity:
                  if (nod == null)
                  {
                    E = Math.Max(par["E min"], GetVarValue(elt, variables["E"], dim, fem,
                      EFEType.Solid, EFEDofType.Nodal, EFEDofType.Nodal, -1, null,
                      pntAre, null, null, fem.Info.ElementFamily, 1)[0]);
                    N = Math.Max(par["H min"], GetVarValue(elt, variables["H"], dim, fem,
                      EFEType.Solid, EFEDofType.Nodal, EFEDofType.Nodal, -1, null,
                      pntAre, null, null, fem.Info.ElementFamily, 1)[0]);
                  }
                  else
                  {
                    var all = fem.NodPar.ContainsKey(nod) ? fem.NodPar[nod] : null;
                    var localD = asm.NodDmp != null && asm.NodDmp.ContainsKey(nod) ?
                      asm.NodDmp[nod] : null;

                    // Without node parameters, this break leaves the phase switch with the elastic
                    // E and N = 0, and nothing is written back.
                    if (all == null)
                    {
                      break;
                    }

                    var e50 = (double)G2Extensions.GetParameterValue(elt.Mat, "EpsC50", pntCrd);
                    var u50 = (double)G2Extensions.GetParameterValue(elt.Mat, "EpsE50", pntCrd);
                    var su = (double)all["su"];
                    var aFactor = (double)all["a"];
                    var rho = (double)all["ρ"];
                    // R is a six-component reference built from sD = a·su/2 as (sD, −2sD, sD, 0,
                    // 0, 0). It is passed to Stress.Lode together with the stresses.
                    var R = new double[6];
                    var sD = 0.5 * aFactor * su;
                    R[0] = sD;
                    R[1] = -2.0 * sD;
                    R[2] = sD;

                    s1 = variables.ContainsKey("σ′") ? Vec.CopyTo(variables["σ′"],
                      new double[dof], str, str + dof, -str, 0.0, 1.0) : null;
                    if (s1 != null)
                    {
                      Lode = Stress.Lode(s1, prbSts, R);
                      if (localD != null)
                      {
                        all["θ"] = Lode = G2Extensions.Damp(Lode, localD["θ"]);
                      }

                      // The scale blends EpsC50 and EpsE50 by Lode angle. At θ = −π/6, √3·tanθ =
                      // −1 and the scale is 0.01·EpsC50. At θ = +π/6 it is 0.01·EpsE50, and at θ =
                      // 0 it is 0.005·(EpsC50 + EpsE50).
                      var J1degs = Math.Tan(Lode);
                      scale1 = 0.005 * (1.0 - Const.SQRT3 * J1degs) * e50 + 0.005 * (1.0 +
                        Const.SQRT3 * J1degs) * u50;
                      // kappa is ln 2 times the gap between su and the value carried in the Hc
                      // row, divided by the scale. H is kappa·(√3(1+1/ρ)cosθ − 3(1−1/ρ)sinθ)/6,
                      // clipped at 0, so with ρ = 1 it reduces to kappa·cosθ/√3.
                      kappa1 = Math.Log(2.0) * (su - s1[dofMat[EFEDof.Hc]]) / scale1;
                      H1 = Math.Max(0.0, kappa1 / (6.0 / (Const.SQRT3 * (1.0 + 1.0 / rho) *
                        Math.Cos(Lode) - 3.0 * (1.0 - 1.0 / rho) * Math.Sin(Lode))));
                    }

                    s2 = isFirstSSI ? variables.ContainsKey("σ′ₒ") ? Vec.CopyTo(
                      variables["σ′ₒ"], new double[dof], str, str + dof, -str, 0.0,
                      1.0) : null : s1;
                    if (s2 != null)
                    {
                      Lode = Stress.Lode(s2, prbSts, R);
                      var J2degs = Math.Tan(Lode);
                      scale0 = 0.005 * (1.0 - Const.SQRT3 * J2degs) * e50 + 0.005 * (1.0 +
                        Const.SQRT3 * J2degs) * u50;
                      kappa0 = Math.Log(2.0) * (su - s2[dofMat[EFEDof.Hc]]) / scale0;
                      H0 = Math.Max(0.0, kappa0 / (6.0 / (Const.SQRT3 * (1.0 + 1.0 / rho) *
                        Math.Cos(Lode) - 3.0 * (1.0 - 1.0 / rho) * Math.Sin(Lode))));
                    }

                    // N averages the floored reference modulus and the current modulus only when a
                    // reference state exists and its Hc value differs from κ min by more than
                    // 1e-8. Otherwise H1 alone is used. Either result is floored at H min.
                    N = Math.Max(par["H min"], s2 != null && Math.Abs(s2[dofMat[EFEDof.Hc]] - par["κ min"]) > 1e-8 ?
                      0.5 * (Math.Max(par["H min"], H0) + H1) : H1);
                    // E is stored undamped here, while N is damped when localD exists.
                    variables["E"][nod.ID] = E;
                    variables["H"][nod.ID] = localD != null ? G2Extensions.Damp(N, localD["H"]) : N;
                  }

                  break;
              }

              break;
            // Case D: Anisotropic undrained shear -----------------//

            // Case E: Modified Cam Clay---------------------------//
            case "Modified Cam Clay":
            {
              // Modified Cam Clay derives E from a bulk modulus K. Elastic-type phases take K from
              // the supplied stress level. Loading phases take K and the hardening modulus from
              // nodal stresses, or from interpolated nodal results at points.
              double Cr;
              double e0;
              double f1;
              switch (anlPhs)
              {
                case EAnalysisPhase.Construction_MinEnergy:
                case EAnalysisPhase.LimitAnalysis:
                case EAnalysisPhase.StrengthReduction:
                case EAnalysisPhase.InitialStress:
                case EAnalysisPhase.Seepage:
                case EAnalysisPhase.Elastic:
                  Cr = (double)G2Extensions.GetParameterValue(elt.Mat, "Cr", pntCrd);
                  e0 = (double)G2Extensions.GetParameterValue(elt.Mat, "e0", pntCrd);
                  f1 = 1.0 + e0;
                  // K is (1+e0)·stressLevel·(stress scale)/Cr, floored at K min. For e0 = 0.8, Cr
                  // = 0.02, a stress scale of 1 and stressLevel = 100, K = 100·1.8/0.02 = 9000.
                  K = Math.Max(par["K min"], stressLevel * Tables.SclFct["Stress"] * f1 / Cr);
                  break;

                case EAnalysisPhase.Construction:
                case EAnalysisPhase.Excavation_MinEnergy:
                case EAnalysisPhase.Excavation:
                case EAnalysisPhase.ConstructionDissipation:
                case EAnalysisPhase.ExcavationDissipation:
                case EAnalysisPhase.ExcavationCreep:
                case EAnalysisPhase.ExcavationPlasticity:
                case EAnalysisPhase.DissipationPlasticity:
                  parSet = G2Extensions.GetParameterValue(elt.Mat, "UseCreep");
                  // Creep needs UseCreep set to Yes and the dissipation-plasticity phase. A
                  // missing parameter means no creep.
                  var useCreep = parSet == null ? false : (EYesNo)parSet == EYesNo.Yes;

                  if (nod == null)
                  {
                    K = Math.Max(par["K min"], GetVarValue(elt, variables["K"], dim, fem,
                      EFEType.Solid, EFEDofType.Nodal, EFEDofType.Nodal, -1, null,
                      pntAre, null, null, fem.Info.ElementFamily, 1)[0]);
                    Hmcc = Math.Max(par["H min"], GetVarValue(elt, variables["H"], dim, fem,
                      EFEType.Solid, EFEDofType.Nodal, EFEDofType.Nodal, -1, null,
                      pntAre, null, null, fem.Info.ElementFamily, 1)[0]);
                    // Point-wise calls interpolate the creep fraction already stored per node, so
                    // the node-wise calls of this phase determine it.
                    if (useCreep && anlPhs == EAnalysisPhase.DissipationPlasticity)
                    {
                      creep = GetVarValue(elt, variables["Creep"], dim, fem, EFEType.Solid,
                        EFEDofType.Nodal, EFEDofType.Nodal, -1, null, pntAre, null, null,
                        fem.Info.ElementFamily, 1)[0];
                    }
                  }
                  else
                  {
                    var all = fem.NodPar.ContainsKey(nod) ? fem.NodPar[nod] : null;
                    var localD = asm.NodDmp != null && asm.NodDmp.ContainsKey(nod) ?
                      asm.NodDmp[nod] : null;
                    s1 = variables.ContainsKey("σ′") ? Vec.CopyTo(variables["σ′"],
                      new double[dof], str, str + dof, -str, 0.0, 1.0) : null;
                    s2 = isFirstSSI ? variables.ContainsKey("σ′ₒ") ? Vec.CopyTo(
                      variables["σ′ₒ"], new double[dof], str, str + dof, -str, 0.0, 1.0) : null : s1;

                    // Without node parameters, K and Hmcc stay 0 and nothing is stored. E =
                    // 3K(1−2ν) is then 0, and the elastic block is skipped.
                    if (all != null)
                    {
                      c = (double)all["c"];
                      phi = (double)all["φ"];
                      var Cc = (double)all["Cc"];
                      Cr = (double)all["Cr"];
                      e0 = (double)all["e0"];
                      f1 = 1.0 + e0;
                      // Strength is reduced by this material's conditional safety factors: c is
                      // divided by its factor, and tanφ by the friction factor with φ floored at φ
                      // min. S = c/tanφ then shifts the mean pressure.
                      var safFct = (Dictionary<EDAType, Dictionary<object, Dictionary<object, double>>>)Tables.SafFct;
                      var sfC = safFct[EDAType.Conditional][matTyp]["c"];
                      var sfPhi = safFct[EDAType.Conditional][matTyp]["Phi"];
                      c /= sfC;
                      phi = Math.Max(par["φ min"], Math.Atan(Math.Tan(phi) / sfPhi));
                      sinPhi = Math.Sin(phi);

                      double creepVol = 0.0;
                      double creepDev = 0.0;
                      kappa0 = 0.0;
                      kappa1 = 0.0;
                      tanPhi = Math.Tan(phi);
                      S = Math.Abs(tanPhi) > 1e-16 ? c / tanPhi : 0.0;

                      if (s2 != null)
                      {
                        Stress.GetStressInvariants(s2, EDimensionality.Axisymmetric, ref inv1,
                          ref inv2, ref pMean, ref q, ref Lode, ref inv6, ref inv7, ref sigma3, null);
                        // p0 is the sign-reversed mean stress plus S, floored at p min. kappa0 is
                        // the value carried in the Nu row, floored at pc min.
                        p0 = Math.Max(par["p min"], -pMean + S);
                        kappa0 = Math.Max(par["pc min"], s2[dofMat[EFEDof.Nu]]);
                        // The bulk modulus is (1+e0)p/Cr and the hardening modulus is
                        // (1+e0)κ(2p−κ)/((Cc−Cr)p). For p = 100, κ = 150, e0 = 0.8, Cc = 0.2 and
                        // Cr = 0.02 these give 9000 and 1.8·150·50/0.18/100 = 750. A near-zero p
                        // falls back to H min.
                        bulk0 = f1 * p0 / Cr;
                        H0 = Math.Abs(p0) > 1e-16 ? f1 * kappa0 * (2.0 * p0 - kappa0) /
                          Math.Max(1e-16, Cc - Cr) / p0 : par["H min"];
                      }

                      if (s1 != null)
                      {
                        // With damping data, every current component, the Nu row included, is
                        // damped before the invariants are taken. The keys are formed from σ′ and
                        // the degree-of-freedom name.
                        if (localD != null)
                        {
                          foreach (var key in dofMat.Keys)
                          {
                            s1[dofMat[key]] = G2Extensions.Damp(s1[dofMat[key]], localD["σ′" + key.ToString()]);
                          }
                        }

                        Stress.GetStressInvariants(s1, EDimensionality.Axisymmetric, ref inv1,
                          ref inv2, ref pMean, ref q, ref Lode, ref inv6, ref inv7, ref sigma3, null);
                        p1 = Math.Max(par["p min"], -pMean + S);
                        kappa1 = Math.Max(par["pc min"], s1[dofMat[EFEDof.Nu]]);

                        if (useCreep && anlPhs == EAnalysisPhase.DissipationPlasticity)
                        {
                          // The creep potential increment is ln(∆t + exp((1+e0)Φ/μ))·μ/(1+e0) − Φ,
                          // with μ = MuToLambda·Cc, so ∆t = 0 gives exactly 0. It is stored per
                          // node, and it is 0 when μ is not positive.
                          var mu = (double)G2Extensions.GetParameterValue(elt.Mat, "MuToLambda", pntCrd) * Cc;
                          var creepPotential = variables["Φᶜ"][nod.ID];
                          var dCreepPotential = variables["∆Φᶜ"][nod.ID] = mu > 0.0 ?
                            Math.Log(val["∆t"] + Math.Exp(f1 * creepPotential / mu)) * mu / f1 - creepPotential : 0.0;
                          // M is the slope used in the creep split. It depends on the Lode angle
                          // in axisymmetric problems and is 3 sinφ/√(3+sin²φ) otherwise.
                          M = prbSts == EDimensionality.Axisymmetric ?
                            3.0 * sinPhi / (Const.SQRT3 * Math.Cos(Lode) + sinPhi * Math.Sin(Lode)) :
                            3.0 * sinPhi / Math.Sqrt(3.0 + sinPhi * sinPhi);
                          // creepVol is the volumetric share per normal and creepDev scales the
                          // deviatoric stresses. Each creep strain component is written into ∆εᶜ
                          // at the node's offset, with the shear row using 6 times the shear
                          // stress.
                          creepVol = dCreepPotential * (1.0 - q * q / (M * M * p1 * p1)) / 3.0;
                          creepDev = dCreepPotential / (M * M * p1);

                          var creepStrain = variables["∆εᶜ"];
                          switch (prbSts)
                          {
                            case EDimensionality.PlaneStress:
                              creepStrain[str + dofMat[EFEDof.Nx]] = creepVol - creepDev *
                                (2.0 * s1[dofMat[EFEDof.Nx]] - s1[dofMat[EFEDof.Ny]]);
                              creepStrain[str + dofMat[EFEDof.Ny]] = creepVol - creepDev *
                                (2.0 * s1[dofMat[EFEDof.Ny]] - s1[dofMat[EFEDof.Nx]]);
                              creepStrain[str + dofMat[EFEDof.Nxy]] = -creepDev *
                                (6.0 * s1[dofMat[EFEDof.Nxy]]);
                              break;

                            case EDimensionality.PlaneStrain:
                            case EDimensionality.Axisymmetric:
                              creepStrain[str + dofMat[EFEDof.Nx]] = creepVol - creepDev *
                                (2.0 * s1[dofMat[EFEDof.Nx]] - s1[dofMat[EFEDof.Ny]] - s1[dofMat[EFEDof.Nz]]);
                              creepStrain[str + dofMat[EFEDof.Ny]] = creepVol - creepDev *
                                (2.0 * s1[dofMat[EFEDof.Ny]] - s1[dofMat[EFEDof.Nx]] - s1[dofMat[EFEDof.Nz]]);
                              creepStrain[str + dofMat[EFEDof.Nz]] = creepVol - creepDev *
                                (2.0 * s1[dofMat[EFEDof.Nz]] - s1[dofMat[EFEDof.Nx]] - s1[dofMat[EFEDof.Ny]]);
                              creepStrain[str + dofMat[EFEDof.Nxy]] = -creepDev *
                                (6.0 * s1[dofMat[EFEDof.Nxy]]);
                              break;
                          }

                          // The volumetric creep strain divided by Cc − Cr gives the creep
                          // fraction, capped at 1. Later this fraction splits the Nu compliance
                          // between hardening and creep.
                          var creepVolume = creepStrain[str + dofMat[EFEDof.Nx]] +
                            creepStrain[str + dofMat[EFEDof.Ny]] +
                            (prbSts != EDimensionality.PlaneStress ? creepStrain[str + dofMat[EFEDof.Nz]] : 0.0);
                          creep = Math.Min(1.0, creepVolume / (Cc - Cr));
                          variables["Creep"][nod.ID] = creep = localD != null ?
                            G2Extensions.Damp(creep, localD["Creep"]) : creep;
                        }

                        bulk1 = f1 * p1 / Cr;
                        H1 = Math.Abs(p1) > 1e-16 ? f1 * kappa1 * (2.0 * p1 - kappa1) /
                          Math.Max(1e-16, Cc - Cr) / p1 : par["H min"];
                      }

                      // Both moduli average the floored reference value with the current one. When
                      // s2 or s1 is null, bulk0, H0, bulk1 or H1 stay 0 and only the floors stand
                      // in for them.
                      K = Math.Max(par["K min"], 0.5 * (Math.Max(par["K min"], bulk0) + bulk1));
                      Hmcc = Math.Max(par["H min"], 0.5 * (Math.Max(par["H min"], H0) + H1));
                      // When the reference pressure is below p suit, the hardening modulus is
                      // floored at (1+e0)/(Cc−Cr)·(pc suit)².
                      if (Math.Abs(p0) < par["p suit"])
                      {
                        Hmcc = Math.Max(Hmcc, f1 / (Cc - Cr) * par["pc suit"] * par["pc suit"]);
                      }

                      variables["K"][nod.ID] = localD != null ? G2Extensions.Damp(K, localD["K"]) : K;
                      variables["H"][nod.ID] = localD != null ? G2Extensions.Damp(Hmcc, localD["H"]) : Hmcc;
                    }
                  }

                  break;
              }

              // E follows from K as 3K(1−2ν), with ν read here. For K = 9000 and ν = 0.3, E =
              // 10800.
              nu = (double)G2Extensions.GetParameterValue(elt.Mat, "Nu", pntCrd);
              E = 3.0 * K * (1.0 - 2.0 * nu);
              break;
            }
            // Case E: Modified Cam Clay ---------------------------//

            // Case F: Hardening Mohr-Coulomb ----------------------//
            case "HMC":
            {
              // kappaHmc holds the mobilized value carried in the Nw row. M and Mpsi are the
              // friction and dilation slopes. Each is evaluated for the reference state (0) and
              // the current state (1), and the defaults of 1 stand when a state is missing.
              double kappaHmc0 = 0.0;
              double kappaHmc1 = 0.0;
              double M0 = 1.0;
              double M1 = 1.0;
              double Mpsi0 = 1.0;
              double Mpsi1 = 1.0;
              switch (ParSet)
              {
                case EParSet.Standard:
                {
                  E = (double)G2Extensions.GetParameterValue(elt.Mat, "Eur", pntCrd);
                  E50 = (double)G2Extensions.GetParameterValue(elt.Mat, "E50", pntCrd);
                  nu = (double)G2Extensions.GetParameterValue(elt.Mat, "Nu", pntCrd);
                  break;
                }

                case EParSet.Derived1:
                {
                  G = (double)G2Extensions.GetParameterValue(elt.Mat, "Gur", pntCrd);
                  G50 = (double)G2Extensions.GetParameterValue(elt.Mat, "G50", pntCrd);
                  K = (double)G2Extensions.GetParameterValue(elt.Mat, "Kur", pntCrd);
                  E = 9.0 * K * G / (3.0 * K + G);
                  nu = (3.0 * K - 2.0 * G) / 2.0 / (3.0 * K + G);
                  break;
                }
              }

              E0 = E;
              E1 = E;
              switch (anlPhs)
              {
                case EAnalysisPhase.Construction_MinEnergy:
                case EAnalysisPhase.Construction:
                case EAnalysisPhase.Excavation_MinEnergy:
                case EAnalysisPhase.Excavation:
                case EAnalysisPhase.ConstructionDissipation:
                case EAnalysisPhase.ExcavationDissipation:
                case EAnalysisPhase.ExcavationCreep:
                case EAnalysisPhase.ExcavationPlasticity:
                case EAnalysisPhase.DissipationPlasticity:
                {
                  // Point-wise calls interpolate E and the hardening modulus from the nodal
                  // arrays, floored at E min and HMC min.
                  if (nod == null)
                  {
                    E = Math.Max(par["E min"], GetVarValue(elt, variables["E"], dim, fem,
                      EFEType.Solid, EFEDofType.Nodal, EFEDofType.Nodal, -1,
                      null, pntAre, null, null, fem.Info.ElementFamily, 1)[0]);
                    Hhmc = Math.Max(par["HMC min"], GetVarValue(elt, variables["H"], dim, fem,
                      EFEType.Solid, EFEDofType.Nodal, EFEDofType.Nodal, -1, null,
                      pntAre, null, null, fem.Info.ElementFamily, 1)[0]);
                  }
                  else
                  {
                    var all = fem.NodPar.ContainsKey(nod) ? fem.NodPar[nod] : null;
                    var localD = asm.NodDmp != null && asm.NodDmp.ContainsKey(nod) ?
                      asm.NodDmp[nod] : null;
                    if (all == null)
                    {
                      break;
                    }

                    c = (double)all["c"];
                    phi = (double)all["φ"];
                    // Under Sse the dilation angle is zeroed; otherwise ψ comes from the node
                    // parameters. Both φ and ψ are then reduced by the friction safety factor.
                    var psi = Sse ? 0.0 : (double)all["ψ"];
                    var Pref = (double)all["Pref"];
                    var mExp = (double)all["m"];
                    var safFct = (Dictionary<EDAType, Dictionary<object, Dictionary<object, double>>>)Tables.SafFct;
                    var sfC = safFct[EDAType.Conditional][matTyp]["c"];
                    var sfPhi = safFct[EDAType.Conditional][matTyp]["Phi"];
                    c /= sfC;
                    phi = Math.Max(par["φ min"], Math.Atan(Math.Tan(phi) / sfPhi));
                    psi = Math.Atan(Math.Tan(psi) / sfPhi);

                    sinPhi = Math.Sin(phi);
                    tanPhi = Math.Tan(phi);
                    sinPsi = Math.Sin(psi);
                    S = Math.Abs(tanPhi) > 1e-16 ? c / tanPhi : 0.0;

                    // The flow rule decides whether M or 3 − Mpsi enters the standard strain-scale
                    // denominator below.
                    var FlowRule = Sse ? EHMCFlowRule.MCDilationCone : (EHMCFlowRule)G2Extensions.GetParameterValue(
                      elt.Mat, "HMCFlowRule", pntCrd);

                    s1 = variables.ContainsKey("σ′") ? Vec.CopyTo(variables["σ′"],
                      new double[dof], str, str + dof, -str, 0.0, 1.0) : null;
                    if (s1 != null)
                    {
                      Stress.GetStressInvariants(s1, EDimensionality.Axisymmetric, ref inv1,
                        ref inv2, ref p1, ref q, ref Lode, ref inv6, ref inv7, ref sigma3, null);
                      if (localD != null)
                      {
                        all["θ"] = Lode = G2Extensions.Damp(Lode, localD["θ"]);
                        all["p"] = p1 = G2Extensions.Damp(p1, localD["p"]);
                      }

                      sinLode = Math.Sin(Lode);
                      cosLode = Math.Cos(Lode);

                      // Mohr-Coulomb slopes in the deviatoric plane for friction and dilation
                      M1 = 3.0 * sinPhi / (Const.SQRT3 * cosLode + sinLode * sinPhi);
                      // The dilation slope uses the same formula with ψ. At θ = −π/6 the friction
                      // slope becomes 6 sinφ/(3 − sinφ), which is 1.2 for φ = 30°.
                      Mpsi1 = 3.0 * sinPsi / (Const.SQRT3 * cosLode + sinLode * sinPsi);
                      kappaHmc1 = s1[dofMat[EFEDof.Nw]];
                      sRef = Math.Max(Tables.SclFct["Stress"], S) + Math.Max(0.0, -sigma3);
                      sPref = Math.Max(Tables.SclFct["Stress"], S) + Pref;
                      // stressFactor = (sRef/sPref)^m multiplies E50 or G50 in the scale
                      // denominator and multiplies E1 below.
                      stressFactor = Math.Pow(sRef / sPref, mExp);

                      switch (ParSet)
                      {
                        case EParSet.Standard:
                        {
                          // scale1 later divides H1². It grows with the confining term max(0,−p1)
                          // + max(scale, S), with 3 − M1 and with 1 − E50/Eur, and it is divided
                          // by E50·stressFactor. Derived1 uses G50/Gur with its own constants
                          // instead.
                          scale1 = 1.5 * (Math.Max(0.0, -p1) + Math.Max(Tables.SclFct["Stress"], S)) *
                            (3.0 - M1) * (1.0 - E50 / E) / (9.0 - (FlowRule == EHMCFlowRule.Linear ?
                            M1 : 3.0 - Mpsi1) * M1 * Math.Log(2.0) - 3.0 * Mpsi1) / (E50 * stressFactor);
                          break;
                        }

                        case EParSet.Derived1:
                        {
                          scale1 = (Math.Max(0.0, -p1) + Math.Max(Tables.SclFct["Stress"], S)) * (3.0 -
                            M1) * (1.0 - G50 / G) / (3.0 - M1 * Math.Log(2.0)) / 6.0 /
                            (G50 * stressFactor);
                          break;
                        }
                      }

                      E1 *= stressFactor;
                    }

                    s2 = isFirstSSI ? variables.ContainsKey("σ′ₒ") ? Vec.CopyTo(
                      variables["σ′ₒ"], new double[dof], str, str + dof, -str, 0.0,
                      1.0) : null : s1;
                    if (s2 != null)
                    {
                      Stress.GetStressInvariants(s2, EDimensionality.Axisymmetric, ref inv1,
                        ref inv2, ref p0, ref q, ref Lode, ref inv6, ref inv7, ref sigma3, null);
                      sinLode = Math.Sin(Lode);
                      cosLode = Math.Cos(Lode);
                      M0 = 3.0 * sinPhi / (Const.SQRT3 * cosLode + sinLode * sinPhi);
                      Mpsi0 = 3.0 * sinPsi / (Const.SQRT3 * cosLode + sinLode * sinPsi);
                      kappaHmc0 = s2[dofMat[EFEDof.Nw]];

                      sRef = Math.Max(Tables.SclFct["Stress"], S) + Math.Max(0.0, -sigma3);
                      sPref = Math.Max(Tables.SclFct["Stress"], S) + Pref;
                      stressFactor = Math.Pow(sRef / sPref, mExp);

                      switch (ParSet)
                      {
                        case EParSet.Standard:
                        {
                          scale0 = 1.5 * (Math.Max(0.0, -p0) + Math.Max(Tables.SclFct["Stress"], S)) *
                            (3.0 - M0) * (1.0 - E50 / E) / (9.0 - (FlowRule == EHMCFlowRule.Linear ?
                            M0 : 3.0 - Mpsi0) * M0 * Math.Log(2.0) - 3.0 * Mpsi0) / (E50 * stressFactor);
                          break;
                        }

                        case EParSet.Derived1:
                        {
                          scale0 = (Math.Max(0.0, -p0) + Math.Max(Tables.SclFct["Stress"], S)) *
                            (3.0 - M0) * (1.0 - G50 / G) / (3.0 - M0 * Math.Log(2.0)) / 6.0 /
                            (G50 * stressFactor);
                          break;
                        }
                      }

                      E0 *= stressFactor;
                    }

                    // H is 1 − κ/M, clipped at 0, so a state with κ at or beyond M contributes
                    // nothing. For κ = 0.6 and M = 1.2, H = 0.5.
                    H1 = Math.Max(0.0, 1.0 - kappaHmc1 / Math.Max(1e-16, M1));
                    H0 = Math.Max(0.0, 1.0 - kappaHmc0 / Math.Max(1e-16, M0));
                    E = 0.5 * (Math.Max(par["E min"], E0) + E1);
                    // Hhmc averages H²/scale over both states, divides by the current confining
                    // term and is floored at HMC min. With no current stress, scale1 stays 1 and
                    // κ1 = 0, so H1 = 1.
                    Hhmc = Math.Max(par["HMC min"], 0.5 * (H0 * H0 / scale0 +
                      H1 * H1 / scale1) / (Math.Max(0.0, -p1) + Math.Max(Tables.SclFct["Stress"], S)));
                    // When the reference pressure shifted by S lies within 0.1 of zero, the
                    // modulus is set to 1e12, which makes the Nw compliance about 1e-12.
                    if (Math.Abs(-p0 + S) < 0.1)
                    {
                      Hhmc = 1e+12;
                    }

                    variables["E"][nod.ID] = localD != null ? G2Extensions.Damp(E, localD["E"]) : E;
                    variables["H"][nod.ID] = localD != null ? G2Extensions.Damp(Hhmc, localD["H"]) : Hhmc;
                  }

                  break;
                }
              }

              break;
            }
            // Case F: Hardening Mohr-Coulomb ----------------------//

            // Case G: Fluid material = water model ----------------//
            case "Fluid":
              // Water uses its bulk modulus with ν = 0.499, so E = 3K·0.002 = 0.006K. For example,
              // K = 2.2e6 gives E = 13200.
              K = (double)G2Extensions.GetParameterValue(elt.Mat, "K", pntCrd);
              nu = 0.499;
              E = 3.0 * K * (1.0 - 2.0 * nu);
              break;
            // Case G: Fluid material = water model ----------------//

            // Case H: Rigid material ------------------------------//
            case "Rigid":
              // Rigid material gives a normal compliance of 1e-10 and a shear compliance of 2e-10.
              nu = 0.0;
              E = 1.0e+10;
              break;
              // Case H: Rigid material ------------------------------//
          }

          // The cap keeps ν below 0.5, so the 0.5 set by Tresca and AUS becomes 0.499999 before G
          // and the compliances are formed.
          nu = Math.Min(nu, 0.499999);

          if (nod != null)
          {
            // The nodal shear modulus stored here is what the soil–pile cases below interpolate
            // from the coupled soil elements.
            variables["G"][nod.ID] = 0.5 * E / (1.0 + nu);
          }

          // Assembly of the constitutive matrix (symmetrical matrix)
          switch (ParSet)
          {
            case EParSet.Standard:
            case EParSet.Derived1:
            case EParSet.Phase:
              // A tiny or non-positive E skips the block, leaving these entries of D as passed in
              // and U3 and U5 at 1e-16.
              if (E < 1e-32)
              {
                break;
              }

              // The diagonal of the normal rows is 1/E, the coupling between normals is −ν/E, and
              // the shear rows get 2(1+ν)/E = 1/G. For E = 15 and ν = 0.25 these are 0.0667,
              // −0.0167 and 0.1667.
              U3 = 1.0 / E;
              U4 = -nu * U3;
              U5 = 2.0 * (1.0 + nu) * U3;

              for (var k = 0; k < prm; k++)
              {
                D[k, k] = U3;
                for (var i6 = k + 1; i6 < prm; i6++)
                {
                  D[k, i6] = U4;
                  D[i6, k] = U4;
                }
              }

              for (var i7 = prm; i7 < str3; i7++)
              {
                D[i7, i7] = U5;
              }

              // A Cin row receives min(1e-12, 1e-12/E), which is 1e-12/E when E exceeds 1 and
              // 1e-12 otherwise.
              if (dofMat.ContainsKey(EFEDof.Cin))
              {
                D[dofMat[EFEDof.Cin], dofMat[EFEDof.Cin]] = Math.Min(1.0e-12, 1e-12 / E);
              }

              break;

            // With r = √ExToEy and ν = r·Nuxy, the normal diagonal becomes 1/(Ey·ExToEy), the
            // couplings −Nuxy/Ey and the shear 2(1+ν)/(Ey·r). After that the y diagonal is reset
            // to 1/Ey and the x–z coupling is divided by r.
            case EParSet.Directional:
              Ey = (double)G2Extensions.GetParameterValue(elt.Mat, "Ey", pntCrd);
              Nuxy = (double)G2Extensions.GetParameterValue(elt.Mat, "Nuxy", pntCrd);
              ExToEy = (double)G2Extensions.GetParameterValue(elt.Mat, "ExToEy", pntCrd);
              // A tiny Ey or ratio skips this block, leaving the entries as passed in.
              if (Ey < 1e-32 || ExToEy < 1e-32)
              {
                break;
              }

              // For Ey = 10, ExToEy = 4 and Nuxy = 0.2: r = 2, ν = 0.4, the x and z diagonals are
              // 0.025, the y diagonal 0.1, the x–y coupling −0.02, the x–z coupling −0.01 and the
              // shear 0.14.
              sqrtExToEy = Math.Sqrt(ExToEy);
              nu = sqrtExToEy * Nuxy;
              U3 = 1.0 / Ey / sqrtExToEy;
              U4 = -nu * U3;
              U5 = 2.0 * (1.0 + nu) * U3;
              U3 = U3 / sqrtExToEy;

              for (var k = 0; k < prm; k++)
              {
                D[k, k] = U3;
                for (var i8 = k + 1; i8 < prm; i8++)
                {
                  D[k, i8] = U4;
                  D[i8, k] = U4;
                }
              }

              for (var i9 = prm; i9 < str3; i9++)
              {
                D[i9, i9] = U5;
              }

              D[dofMat[EFEDof.Ny], dofMat[EFEDof.Ny]] = 1.0 / Ey;
              D[dofMat[EFEDof.Nx], dofMat[EFEDof.Nz]] = D[dofMat[EFEDof.Nx],
                dofMat[EFEDof.Nz]] / sqrtExToEy;
              D[dofMat[EFEDof.Nz], dofMat[EFEDof.Nx]] = D[dofMat[EFEDof.Nx],
                dofMat[EFEDof.Nz]];
              if (dofMat.ContainsKey(EFEDof.Cin))
              {
                D[dofMat[EFEDof.Cin], dofMat[EFEDof.Cin]] = Math.Min(1.0e-12, 1e-12 / Ey);
              }

              break;
          }
          // End of the constitutive equation

          // Hardening modulus N -------------------------------------
          if (dofMat.ContainsKey(EFEDof.Hc) && anlPhs != EAnalysisPhase.Construction)
          {
            // Hardening rows are skipped in the Construction phase. The compliance is 1/max(H min,
            // N), multiplied by Hfactor only when N does not exceed H min. With H min = 1, N = 5
            // gives 0.2, while N = 0.5 with Hfactor = 10 gives 10.
            U6 = (N > par["H min"] ? 1.0 : Hfactor) / Math.Max(par["H min"], N);
            D[dofMat[EFEDof.Hc], dofMat[EFEDof.Hc]] = U6;
          }

          // Hardening modulus of Modified Cam Clay ------------------
          if (dofMat.ContainsKey(EFEDof.Nu) && anlPhs != EAnalysisPhase.Construction)
          {
            // The Nu diagonal keeps the (1 − creep) share. The creep share times kappa0 goes into
            // the Nu row of ∆εᶜ at the node offset; in point-wise calls kappa0 is still κ min.
            U6 = (Hmcc > par["H min"] ? 1.0 : Hfactor) / Math.Max(par["H min"], Hmcc);
            D[dofMat[EFEDof.Nu], dofMat[EFEDof.Nu]] = U6 * (1.0 - creep);
            if (creep > 0.0)
            {
              variables["∆εᶜ"][str + dofMat[EFEDof.Nu]] = U6 * creep * kappa0;
            }
          }

          // Hardening modulus of Hardening Mohr-Coulomb -------------
          if (dofMat.ContainsKey(EFEDof.Nw) && anlPhs != EAnalysisPhase.Construction)
          {
            // This uses the same pattern as the Hc row, with HMC min as the floor and Hhmc as the
            // modulus.
            U6 = (Hhmc > par["HMC min"] ? 1.0 : Hfactor) / Math.Max(par["HMC min"], Hhmc);
            D[dofMat[EFEDof.Nw], dofMat[EFEDof.Nw]] = U6;
          }

          // Joints are left out of both norms. Each norm is a running maximum of a compliance
          // times elt.Smp.Sze: Dnorm takes the larger of the normal and shear terms, and Hnorm
          // takes the last hardening term set, or 1e-16 when none applied.
          if (norm && !(elt is G2FEJoint))
          {
            Dnorm = Math.Max(Dnorm, Math.Max(U3, U5) * elt.Smp.Sze);
          }

          if (norm && !(elt is G2FEJoint))
          {
            Hnorm = Math.Max(Hnorm, U6 * elt.Smp.Sze);
          }

          break;
        }
        // Case 0 : Solid finite element ---------------------------//

        // Case 4 : plate finite element ---------------------------//
        case EFEType.PlateShell:
          // Plates store bending compliance in row 0 and normal compliance in row 1. A stiffness
          // of 1e-32 or less gives 0 instead of a division.
          switch (matTyp)
          {
            case "Plate":
              switch (ParSet)
              {
                case EParSet.Standard:
                  Pc = (double)G2Extensions.GetParameterValue(elt.Mat, "BendingStiffness", pntCrd);
                  Ps = (double)G2Extensions.GetParameterValue(elt.Mat, "NormalStiffness", pntCrd);
                  D[0, 0] = Pc > 1e-32 ? 1.0 / Pc : 0.0;
                  D[1, 1] = Ps > 1e-32 ? 1.0 / Ps : 0.0;
                  break;
                case EParSet.Derived1:
                  I = (double)G2Extensions.GetParameterValue(elt.Mat, "MomentInertia", pntCrd);
                  E = (double)G2Extensions.GetParameterValue(elt.Mat, "ElasticModulus", pntCrd);
                  A = (double)G2Extensions.GetParameterValue(elt.Mat, "CrossArea", pntCrd);
                  // EI is scaled by 1e-05 and EA by 1e-01. For example, E = 2e8, I = 1e-3 and A =
                  // 0.1 give Pc = 2 and Ps = 2e6.
                  Pc = E * I * 1e-05;
                  Ps = E * A * 1e-01;
                  D[0, 0] = Pc > 1e-32 ? 1.0 / Pc : 0.0;
                  D[1, 1] = Ps > 1e-32 ? 1.0 / Ps : 0.0;
                  break;
              }

              break;

            case "Rigid Plate":
              // A rigid plate gets fixed compliances of 1e-10 in both rows.
              D[0, 0] = 1.0e-10;
              D[1, 1] = 1.0e-10;
              break;
          }

          if (norm)
          {
            Dnorm = Math.Max(Dnorm, Math.Max(D[0, 0], D[1, 1]) * elt.Smp.Sze);
          }

          break;
        // Case 4 : plate finite element ---------------------------//

        // Case 5 : pile and wall finite elements ------------------//
        case EFEType.Pile:
        case EFEType.Wall:
        case EFEType.SoilPileInteraction:
        case EFEType.Pile_3D:
        {
          // reqv is twice the value returned by GetReqv, which also supplies A and I. Spacing
          // divides the stiffnesses below.
          var reqv = 2.0 * G2Extensions.GetReqv(elt.Mat, pntCrd, out A, out I);
          Spacing = (double)G2Extensions.GetParameterValue(elt.Mat, "Spacing", pntCrd);

          var k_axil = 0.0;
          var k_cut = 0.0;
          var k_base = 0.0;
          EParSetSoilPileStiffness parSetSoilPile;
          EFEDofType nodeType;
          List<FECoupling> couplings;

          switch (femTyp)
          {
            case EFEType.Wall:
              E = (double)G2Extensions.GetParameterValue(elt.Mat, "ElasticModulus", pntCrd);
              // For walls and piles, E is scaled by A·1000/(reqv·Spacing·length scale) before EI
              // and EA give the compliances of rows 0 and 1.
              E *= A * 1000.0 / reqv / Spacing / Tables.SclFct["Length"];
              Pc = E * I;
              Ps = E * A;
              D[0, 0] = Pc > 1e-32 ? 1.0 / Pc : 0.0;
              D[1, 1] = Ps > 1e-32 ? 1.0 / Ps : 0.0;
              if (norm)
              {
                Dnorm = Math.Max(Dnorm, Math.Max(D[0, 0], D[1, 1]) * elt.Smp.Sze);
              }

              break;

            case EFEType.Pile:
              E = (double)G2Extensions.GetParameterValue(elt.Mat, "ElasticModulus", pntCrd);
              E *= A * 1000.0 / reqv / Spacing / Tables.SclFct["Length"];
              Pc = E * I;
              Ps = E * A;
              D[0, 0] = Pc > 1e-32 ? 1.0 / Pc : 0.0;
              D[1, 1] = Ps > 1e-32 ? 1.0 / Ps : 0.0;
              if (norm)
              {
                Dnorm = Math.Max(Dnorm, Math.Max(D[0, 0], D[1, 1]) * elt.Smp.Sze);
              }

              break;

            // pile base coupled to soil with a spring -----//
            case EFEType.SoilPileInteraction:
              // For the base spring, G is the mean shear modulus of the elements coupled to the
              // second node of the chosen list, with joints replaced by their reference element.
              // Each value is floored at E min, and G sums from 0.
              parSet = G2Extensions.GetParameterValue(elt.Mat, "ParSetSoilPileStiffness");
              parSetSoilPile = parSet == null ? EParSetSoilPileStiffness.KishidaUchida : (EParSetSoilPileStiffness)parSet;
              nodeType = elementCode == EFECode.Globe ? EFEDofType.Nodal :
                EFEDofType.DiscontinuityProcessZone;
              couplings = fem.CplDic[elt.Nod[nodeType][1] as G2FENode];
              foreach (var coupled in
                couplings.Select(cpl => cpl.CplElt is G2FEJoint ?
                (cpl.CplElt as G2FEJoint).Ref : cpl.CplElt as G2FElement))
              {
                G += Math.Max(par["E min"], GetVarValue(coupled, variables["G"], 2, fem,
                  EFEType.Solid, EFEDofType.Nodal, EFEDofType.Nodal, -1, null,
                  null, pntCrd, null,
                  fem.Info.ElementFamily, 1)[0]) / couplings.Count;
              }

              switch (parSetSoilPile)
              {
                case EParSetSoilPileStiffness.KishidaUchida:
                  // The Kishida–Uchida base stiffness is 12.5·(Spacing/reqv)^−0.75·G·reqv/Spacing.
                  // With Spacing = reqv it is 12.5·G; with Spacing = 2, reqv = 1 and G = 1000 it
                  // is about 12.5·0.5946·1000·0.5 ≈ 3716.
                  k_base = 12.5 * Math.Pow(Spacing / reqv, -0.75) * G * reqv / Spacing;
                  break;

                case EParSetSoilPileStiffness.BBCComparison:
                  k_base = (double)G2Extensions.GetParameterValue(elt.Mat, "BaseInteractionFactor", pntCrd) * G * reqv / Spacing / 2.0;
                  break;

                case EParSetSoilPileStiffness.PlaxisKSoil:
                  k_base = (double)G2Extensions.GetParameterValue(elt.Mat, "BaseStiffness", pntCrd);
                  k_base /= Spacing;
                  break;
              }

              // Row 1 is fixed at 1e-12. Unlike the other element types, this norm is not scaled
              // by element size.
              D[0, 0] = k_base > 1e-32 ? 1.0 / k_base : 0.0;
              D[1, 1] = 1.0e-12;
              if (norm)
              {
                Dnorm = Math.Max(Dnorm, D[0, 0]);
              }

              break;

            // pile shaft coupled to soil with axial and lateral springs -----//
            case EFEType.Pile_3D:
              parSet = G2Extensions.GetParameterValue(elt.Mat, "ParSetSoilPileStiffness");
              parSetSoilPile = parSet == null ? EParSetSoilPileStiffness.KishidaUchida : (EParSetSoilPileStiffness)parSet;
              nodeType = elementCode == EFECode.Globe ? EFEDofType.Nodal
                : EFEDofType.DiscontinuityProcessZone;

              // element is the first element coupled to the first node, and half its size serves
              // as the length for the shaft springs.
              var element = fem.CplDic[elt.Nod[nodeType][0] as G2FENode][0].CplElt as G2FElement;

              couplings = fem.CplDic[elt.Nod[nodeType][1] as G2FENode];
              foreach (var coupled in
                couplings.Select(cpl => cpl.CplElt is G2FEJoint ? (cpl.CplElt as G2FEJoint).Ref :
                cpl.CplElt as G2FElement))
              {
                G += Math.Max(par["E min"],
                  GetVarValue(coupled, variables["G"], 2, fem, EFEType.Solid,
                  EFEDofType.Nodal, EFEDofType.Nodal, -1, null, null, pntCrd, null,
                  fem.Info.ElementFamily, 1)[0]) / couplings.Count;
              }

              switch (parSetSoilPile)
              {
                case EParSetSoilPileStiffness.KishidaUchida:
                  // For Kishida–Uchida the axial and lateral springs are equal:
                  // 0.5·size·2.5·(Spacing/reqv)^−0.75·G/Spacing.
                  k_axil = k_cut = 0.5 * element.Smp.Sze * 2.5 * Math.Pow(Spacing / reqv, -0.75) * G / Spacing;
                  break;

                case EParSetSoilPileStiffness.BBCComparison:
                  var localAxialInteractionFactor = (double)G2Extensions.GetParameterValue(elt.Mat, "AxialInteractionFactor", pntCrd);
                  var localLateralInteractionFactor = (double)G2Extensions.GetParameterValue(elt.Mat, "LateralInteractionFactor", pntCrd);
                  k_axil = 0.5 * element.Smp.Sze * localAxialInteractionFactor * G / Spacing;
                  k_cut = 0.5 * element.Smp.Sze * localLateralInteractionFactor * G / Spacing;
                  break;

                case EParSetSoilPileStiffness.PlaxisKSoil:
                  k_axil = (double)G2Extensions.GetParameterValue(elt.Mat, "AxialStiffness", pntCrd);
                  k_axil *= 0.5 * element.Smp.Sze / Spacing;
                  k_cut = (double)G2Extensions.GetParameterValue(elt.Mat, "LateralStiffness", pntCrd);
                  k_cut *= 0.5 * element.Smp.Sze / Spacing;
                  break;
              }

              // The axial compliance goes in row 0 and the lateral one in row 1. This norm is not
              // scaled by element size either.
              D[0, 0] = k_axil > 1e-32 ? 1.0 / k_axil : 0.0;
              D[1, 1] = k_cut > 1e-32 ? 1.0 / k_cut : 0.0;
              if (norm)
              {
                Dnorm = Math.Max(Dnorm, Math.Max(D[0, 0], D[1, 1]));
              }

              break;
          }
          // End of the constitutive equation

          break;
        }
        // Case 5 : pile and wall finite elements ------------------//

        // Case 6,7 : bar finite element ---------------------------//
        case EFEType.Beam:
        case EFEType.Beam_3DF:
          // The Standard set gives a spring from its normal stiffness, and Derived1 uses E·A·1e-01
          // as for plates. The single compliance sits at D[0,0].
          switch (ParSet)
          {
            // Case 6: an elastic spring ---------------//
            case EParSet.Standard:
              Ps = (double)G2Extensions.GetParameterValue(elt.Mat, "NormalStiffness", pntCrd);
              D[0, 0] = Ps > 1e-32 ? 1.0 / Ps : 0.0;
              break;

            // Case 7: an elastic bar ------------------//
            case EParSet.Derived1:
              E = (double)G2Extensions.GetParameterValue(elt.Mat, "ElasticModulus", pntCrd);
              A = (double)G2Extensions.GetParameterValue(elt.Mat, "CrossArea", pntCrd);
              Ps = E * A * 1e-01;
              D[0, 0] = Ps > 1e-32 ? 1.0 / Ps : 0.0;
              break;
          }

          // End of the constitutive equation
          if (norm)
          {
            Dnorm = Math.Max(Dnorm, D[0, 0] * elt.Smp.Sze);
          }

          break;
        // Case 6,7 : bar finite element ---------------------------//

        // Case 8 : rotational spring finite element ---------//
        case EFEType.BeamRotation:
          // A rotational spring stores the inverse of its rotational stiffness, or 0 when the
          // stiffness is 1e-32 or less.
          E = (double)G2Extensions.GetParameterValue(elt.Mat, "RotationalStiffness", pntCrd);
          D[0, 0] = E > 1e-32 ? 1.0 / E : 0.0;

          // End of the constitutive equation
          if (norm)
          {
            Dnorm = Math.Max(Dnorm, D[0, 0]);
          }

          break;
        // Case 8 : rotational spring finite element ---------//
      }

      // This returns the same array that was passed in. Entries no branch wrote keep their
      // incoming values.
      return D;
    }
  }
}
