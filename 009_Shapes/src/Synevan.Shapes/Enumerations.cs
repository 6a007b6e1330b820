/*
 * Defines edge sides, edge types and face types. Each has two real values, and its aliases share
 * those numbers, so Straight compares equal to Line.
 */
using Synevan.Localize;
using Synevan.Numeric;
using Synevan.Shared.Attributes;

namespace Synevan.Shapes
{
	public enum EEdgeSide
	{
		[LocalizedDescription("Enm_Right", "")]
		Right = 1,
		[LocalizedDescription("Enm_Left", "")]
		Left = 2,
		/// <summary>
		/// An alias has the same value as its base member, so a switch cannot list both as separate
		/// cases.
		/// </summary>
		[Hidden] LEFT = Left,
		[Hidden] RIGHT = Right,
		[Hidden] left = Left,
		[Hidden] right = Right,
		[Hidden] Plus = Left, // on the side of the edge normal
		[Hidden] Minus = Right,
		[Hidden] MinusCenter = Minus,
		[Hidden] BOTM = Right,
		[Hidden] Start = Left,
		[Hidden] End = Right
	}

	public enum EdgeType
	{
		Line = 1,
		Arc = 2,
		Standard = Line,
		Straight = Line,
		line = Line,
		Curve = Arc,
		Circular = Arc
	}

	public enum FaceType
	{
		Face = 1,
		Hole = 2,
		Soil = Face,
		Closed = Face,
		Shape = Face,
		Standard = Face,
		regular = Face,
		Cluster = Face,
		Probe = Face,
		electricFluid = Hole
	}
}
