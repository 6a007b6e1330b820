/*
 * Holds an adaptivity option, a weight and an optional array of doubles; by default the option is
 * None, the weight is 1 and there is no array.
 */
namespace Telmeza.Extensions
{
    //--------------------------------------------------------------------------------------------------
    public class AdaptControl
    {
        public Synevan.Data.EAdaptivityOption Opt { get; set; }
        public double[] Var { get; set; }
        public double Wgh { get; set; }

        public AdaptControl(Synevan.Data.EAdaptivityOption option = Synevan.Data.EAdaptivityOption.None, double weight = 1, int size = 0)
        {
            Opt = option;
            // A size of zero or below leaves Var null instead of creating an empty array; size 3
            // gives three zeros.
            Var = size > 0 ? new double[size] : null;
            Wgh = weight;
        }
    }
}
