using Synevan.Localize;
using Synevan.Numeric;

namespace Synevan.Shapes
{
	public enum EEdgeSide
	{
		[LocalizedDescription("Enm_Right", "")]
		Right = 1,
		[LocalizedDescription("Enm_Left", "")]
		Left = 2
	}

	public enum EdgeType
	{
		Line = 1,
		Arc = 2
	}

	public enum FaceType
	{
		Face = 1,
		Hole = 2
	}
}
