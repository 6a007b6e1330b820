using System.Windows.Controls;

namespace ZalmeRel
{
    /// <summary>
    /// The scale of the deformations drawn on a stage's results: 0 undeformed, 1 the result's initial scale,
    /// up to 5 times that.
    /// </summary>
    public class ResultDeformationSlider : Slider
    {
        public ResultDeformationSlider()
        {
            // The arrow keys step by 0.05 and the page keys by 0.5, so 100 small steps span the
            // range.
            Minimum = 0;
            Maximum = 5;
            SmallChange = 0.05;
            LargeChange = 0.5;
            Width = 150;
        }
    }
}
