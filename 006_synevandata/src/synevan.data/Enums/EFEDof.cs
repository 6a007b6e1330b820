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
        mu
    }
}
