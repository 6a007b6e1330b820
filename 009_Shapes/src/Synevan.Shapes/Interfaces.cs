/*
 * Declares a single parameterless Invert operation that implementers apply to themselves.
 */
namespace Synevan.Shapes
{
	public interface IInvertEdgeFeature
	{
		void Invert();
	}
}
