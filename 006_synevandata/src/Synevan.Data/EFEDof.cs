/*
 * Names the nodal degrees of freedom of the finite-element model as an int enum with no aliases,
 * so each of its 178 names has its own value, from none = 0 to SecStC = 177. Names that differ
 * only in case are separate members, such as X = 1 and x = 4, or M = 21 and m = 17. Any parse of
 * stored names must therefore be case-sensitive to keep them apart. Only k, pc and mu carry a
 * localization key.
 */
namespace Synevan.Data 
{
    using Synevan.Localize;

    /// <summary>
    /// FE nodal degree of freedom.
    /// </summary>
    public enum EFEDof
    {
        /// <summary>None.</summary>
        none,

        /// <summary>Dofs.</summary>
        X,

        /// <summary>Dofs.</summary>
        Y,

        /// <summary>Dofs.</summary>
        Z,

        /// <summary>Dofs.</summary>
        x,

        /// <summary>Dofs.</summary>
        y,

        /// <summary>Dofs.</summary>
        z,

        /// <summary>θ Dofs.</summary>
        θ,

        /// <summary>φ Dofs.</summary>
        φ,

        /// <summary>ω Dofs.</summary>
        ω,

        /// <summary>Dofs.</summary>
        xx,

        /// <summary>Dofs.</summary>
        yy,

        /// <summary>Dofs.</summary>
        zz,

        /// <summary>Dofs.</summary>
        xy,

        /// <summary>Dofs.</summary>
        yz,

        /// <summary>Dofs.</summary>
        xz,

        /// <summary>Dofs.</summary>
        θθ,

        /// <summary>m Dofs.</summary>
        m,

        /// <summary>Dofs.</summary>
        n,

        /// <summary>Dofs.</summary>
        Rx,

        /// <summary>Dofs.</summary>
        Ry,

        /// <summary>Dofs.</summary>
        M,

        /// <summary>Dofs.</summary>
        N,

        /// <summary>Dofs.</summary>
        S,

        /// <summary>Dofs.</summary>
        epwp,

        /// <summary>Dofs.</summary>
        spwp,

        /// <summary>Dofs.</summary>
        qx,

        /// <summary>Dofs.</summary>
        qy,

        /// <summary>Dofs.</summary>
        qz,

		/// <summary>k Dofs.</summary>
        [LocalizedDescription("Enm_kappa")]
        k,

		/// <summary>Dofs.</summary>
        [LocalizedDescription("Enm_pc")]
        pc,

		/// <summary>Dofs.</summary>
        [LocalizedDescription("Enm_mu")]
        mu,
        /// <summary>
        /// Members from here on take consecutive values after mu = 31: P = 32, SigXX = 33, and p a
        /// few lines down is 38, distinct from P. Adding a member anywhere before the end renumbers
        /// every member after it.
        /// </summary>
        P,
        SigXX,
        SigYY,
        SigZZ,
        U,
        V,
        p,
        AlphaD,
        Bzx,
        Cin,
        DOF_NU,
        DOF_NX,
        DOF_NY,
        DOF_SXX,
        DOF_SYY,
        DOF_SZZ,
        DefAxisUx,
        DefMembraneUx,
        DefMembraneUy,
        DefRotX,
        DefRotY,
        DefRotZ,
        DefRx,
        DefRy,
        DefUx,
        DefUy,
        Disp_X,
        Disp_Y,
        Disp_YX,
        Disp_Z,
        ERin,
        ESmassAntiSym,
        ESmassInplane_1,
        ESmassInplane_2,
        F11,
        F12,
        F13,
        Force_N,
        H,
        HMCHardeningParameter,
        Hardening,
        HardeningParameter,
        Hardening_U,
        Hardening_V,
        Hc,
        Head,
        Hybr,
        KapZZ,
        Lam,
        MuD,
        Mxx,
        Mxy,
        Myy,
        NrmXY,
        Nu,
        Nw,
        Nx,
        Nxy,
        Ny,
        Nz,
        OCR,
        P_Avg,
        P_Porosity,
        PcD,
        Pore,
        PorePressureU,
        Pressure,
        ROT,
        RZ,
        Rot,
        Rz,
        S23EP,
        S23SP,
        Sed,
        ShrLat,
        Sig11,
        Sig12,
        Sig22,
        Sig33,
        St_W,
        St_p,
        StrLat,
        StrXYPmZZ,
        Stress,
        Sxx,
        Syy,
        T,
        TX,
        TY,
        TZ,
        Temp,
        Tex,
        Tey,
        Tez,
        Time,
        Txx,
        Txy,
        Tyy,
        Tyz,
        Tzx,
        Tzz,
        Ut,
        Ux,
        Uy,
        Uz,
        W1,
        XR,
        YR,
        ZR,
        dStrr,
        dSxx,
        dSxy,
        dSxz,
        dSyy,
        dSyz,
        dSzz,
        /// <summary>
        /// hˢ uses a superscript letter, which C# accepts in identifiers, so a name read from text
        /// must match that character exactly to parse.
        /// </summary>
        hˢ,
        ns,
        o3Phi,
        s1V,
        s2U,
        s3W,
        sr,
        sv,
        sxx,
        syy,
        Γxy,
        Γyz,
        Γzx,
        Εxx,
        Εyy,
        Εzz,
        Ψx,
        Ψz,
        ε11,
        ε22,
        ε33,
        θz,
        σLo,
        σg,
        σp3,
        σx,
        σy,
        σz,
        σʹ,
        /// <summary>
        /// SecStC is last, at 177, so a member appended after it gets 178 and leaves every existing
        /// value unchanged.
        /// </summary>
        SecStC
    }
}
