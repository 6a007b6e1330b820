namespace Synevan.Analysis.G2
{
    /// <summary>
    /// Class to encapsulate the FE mesh object used in Synevan G2 (large deformation)
    /// </summary>
    public partial class G2FEM
    {
    }
}
