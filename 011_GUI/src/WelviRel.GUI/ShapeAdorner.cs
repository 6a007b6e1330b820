/*
 * Draws annotations over one shape's canvas element. For nodes it draws a support or point-load
 * marker, or else the node's ID. For edges it draws begin/end node labels, L/R side labels and a
 * distributed-load marker. For faces it draws the IDs of their nodes. OnRender passes the canvas
 * zoom and the NodeNumber brush into RenderShapeAdorner, which picks a branch by the shape's
 * runtime type. Positions are multiplied by 1024 so the constructor's 1/1024 render transform maps
 * them back, while text and pens use a zoom-dependent scale.
 */
using System;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using Synevan.Data;
using Angle = System.Double;
using Length = System.Double;
using Synevan.App;
using Synevan.Numeric;
using Synevan.Shapes;
using System.Globalization;
using System.Linq;

namespace WelviRel.GUI
{
	public class ShapeAdorner : Adorner
	{
		readonly Synevan.Shapes.SynevanShape TheShape;
		readonly WelviRelCanvas TheCanvas; // Reference needed to check zoom factor
		private const double fontSize = 11;

		public ShapeAdorner(UIElement adornedElement, SynevanShape shape, WelviRelCanvas canvas)
			: base(adornedElement)
		{
			TheShape = shape;
			// Scales everything drawn in OnRender down by 1024 and flips its Y axis, so drawing
			// code multiplies positions by 1024 to match.
			RenderTransform = new ScaleTransform(1.0 / 1024, -1.0 / 1024);
			TheCanvas = canvas;

			// Disabled and not hit-testable, so the overlay takes no input and clicks reach the
			// elements below it.
			IsEnabled = false;
			IsHitTestVisible = false;
			IsClipEnabled = true;

			// Ties visibility to the adorned element's IsEnabled: Visible while it is enabled,
			// Collapsed otherwise.
			var binding = new Binding()
			{
				Mode = BindingMode.OneWay,
				Source = adornedElement,
				Path = new PropertyPath(UIElement.IsEnabledProperty),
				Converter = BooleanConverter
			};
			SetBinding(UIElement.VisibilityProperty, binding);
		}

		private static readonly Typeface Font = new Typeface("Arial");
		private static readonly BooleanToVisibilityConverter BooleanConverter = new BooleanToVisibilityConverter();

		private void RenderShapeAdorner(SynevanShape shape, DrawingContext context, double zoomFactor, Brush brush)
		{
			// For example, zoom 2 gives 1/2048, so text and pen widths scaled by this get smaller
			// in drawing units as the zoom grows.
			var adornerScale = 1.0 / zoomFactor / 1024;

			if (shape is Node)
			{
				// Size of the BC markers is twice the line thickness, but also fixed screen size
				var node = shape as Node;

				// Each feature variable stays null unless the node carries that feature.
				var plateBC = node.ContainsFeature(typeof(PlateBC))
					? node.FeatureOfType<PlateBC>() : null;
				var fixedLoad = node.ContainsFeature(typeof(FixedConcentratedLoad))
					? node.FeatureOfType<FixedConcentratedLoad>() : null;
				var multiplierLoad = node.ContainsFeature(typeof(MultiplierConcentratedLoad))
					? node.FeatureOfType<MultiplierConcentratedLoad>() : null;

				if (plateBC != null || fixedLoad != null || multiplierLoad != null)
				{
					IPointCondition bc = null;

					// Only a feature in a local coordinate system rotates the marker, with PlateBC
					// taking priority over the fixed load and the fixed load over the multiplier
					// load. Global ones leave the angle at 0.
					if (plateBC != null && plateBC.CoordinateSystem == ECoordinateSystem.Local) bc = plateBC;
					else if (fixedLoad != null && fixedLoad.CoordinateSystem == ECoordinateSystem.Local) bc = fixedLoad;
					else if (multiplierLoad != null && multiplierLoad.CoordinateSystem == ECoordinateSystem.Local) bc = multiplierLoad;

					Angle angle = 0;

					if (bc != null)
					{
						var bcEdge = bc.FindRelatedEdge();

						if (bcEdge != null)
						{
							// The angle comes from whichever end of the related edge this node
							// sits on. If it is neither end, the angle stays 0.
							if (bcEdge.NodBgn == node) angle = bcEdge.AngleBgn;
							else if (bcEdge.NodEnd == node) angle = bcEdge.AngleEnd;
						}
					}

					var sideLength = SynevanAppContext.Current.CurrentSettings.LineThickness.Value * 2 * adornerScale;

					var geom = TheCanvas.TheVisualGenerator.GenerateQuadrantGeometry(angle, 20);
					// Shifts the quadrant marker by sideLength in both axes, away from the node
					// point.
					geom.Transform = new TranslateTransform(sideLength, sideLength);
					var pen = new Pen(SynevanAppContext.Current.CurrentSettings.NodeNumber, adornerScale);

					context.DrawGeometry(Brushes.Transparent, pen, geom);
				}
				else
				{
					// The negative Y scale cancels the flip from RenderTransform, so the text
					// reads upright.
					context.PushTransform(new ScaleTransform(adornerScale, -adornerScale));
					context.DrawText(
						new FormattedText(
							node.ID.ToString(CultureInfo.InvariantCulture),
							CultureInfo.InvariantCulture,
							FlowDirection.LeftToRight, Font, fontSize, brush),
						new Point(5.5, 4.4));
					context.Pop();
				}
			}
			else if (shape is Edge)
			{
				// Falsely set as Point, it's a vector originating from 0, but useful to add as vectors (Points)
				Point origin;
				double textRotation;

				var edge = shape as Edge;

				// Circles have no begin/end nodes, so the load-marker origin is the point at
				// Center.Y - Radius and the rotation starts at 0.
				if (edge.IsCircle)
				{
					origin = new Point(edge.Center.X, edge.Center.Y - edge.Radius);
					textRotation = 0;
				}
				else
				{
					origin = edge.NodBgn.Position;
					var endPoint = edge.NodEnd.Position;

					// Starting rotation for the distributed-load marker drawn further down.
					textRotation = edge.AngleBgn;

					// beg/end notation
					context.PushTransform(new ScaleTransform(adornerScale, -adornerScale));
					// Dividing the position by adornerScale and multiplying by 1024 undoes both
					// the pushed scale and RenderTransform, so the label anchor lands on the node.
					// The 5.5 offset stays in text units.
					context.DrawText(
						new FormattedText((edge.NodBgn.ID.ToString(CultureInfo.InvariantCulture) + ":B"), CultureInfo.InvariantCulture,
										  FlowDirection.LeftToRight, Font, fontSize, brush),
						new Point(origin.X / adornerScale * 1024 + 5.5, -origin.Y / adornerScale * 1024 + 5.5));

					context.DrawText(
						new FormattedText((edge.NodEnd.ID.ToString(CultureInfo.InvariantCulture) + ":E"), CultureInfo.InvariantCulture,
						                  FlowDirection.LeftToRight, Font, fontSize, brush),
						new Point(endPoint.X / adornerScale * 1024 + 5.5, -endPoint.Y / adornerScale * 1024 + 5.5));

					// LR notation
					if (edge.Features.Values.Any(f => f is Plate && ((f as Plate).InterfaceMinus != null || (f as Plate).InterfacePlus != null)
						|| f is GeoGrid && ((f as GeoGrid).InterfaceMinus != null || (f as GeoGrid).InterfacePlus != null)))
					{
						// Midpoint expressed in the same pre-scaled text units as the B/E labels.
						var surfMidPoint = edge.MidPoint.Mult(1024 / adornerScale);

						var dLR = new Vector(-5.5, 5.5);
						// Line edges use their begin angle, while arcs use the right-turn angle of
						// the direction from the center to the midpoint.
						var rotAngle = edge.Type == EdgeType.Line 
							? edge.AngleBgn
							: Synevan.Numeric.Extensions.GetRightTurnAngle(Synevan.Numeric.Extensions.DirectionToPoint(edge.Center, edge.MidPoint));

                        // L and R sit one font size apart on opposite sides of the edge, both
                        // shifted by dLR (-5.5, 5.5). Y is negated because the pushed scale flips
                        // that axis.
                        var vectorL = new Vector(0, fontSize).Rotate(rotAngle) + dLR;
                        var pointL = new Point(surfMidPoint.X + vectorL.X, -surfMidPoint.Y - vectorL.Y);
                        context.DrawText(new FormattedText("L", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Font, fontSize, brush), pointL);

                        var vectorR = new Vector(0, -fontSize).Rotate(rotAngle) + dLR;
                        var pointR = new Point(surfMidPoint.X + vectorR.X, -surfMidPoint.Y - vectorR.Y);
                        context.DrawText(new FormattedText("R", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Font, fontSize, brush), pointR);
					}
					// Pops the scale pushed for the B/E labels, which also covered L and R.
					context.Pop(); 
				}

				if(edge.ContainsFeature(typeof(FixedDistributedLoad)) || edge.ContainsFeature(typeof(MultiplierDistributedLoad)))
				{
					DistributedLoad load;

					// If the edge has both kinds of load, the fixed load is used.
					if (edge.ContainsFeature(typeof(FixedDistributedLoad))) load = edge.FeatureOfType<FixedDistributedLoad>();
					else load = edge.FeatureOfType<MultiplierDistributedLoad>();

					// Global loads draw unrotated. Local loads on any side other than Minus turn
					// by π, flipping the marker across the edge.
					if (load.CoordinateSystem == ECoordinateSystem.Global) textRotation = 0;
					else textRotation += load.Side == EEdgeSide.Minus ? 0 : Math.PI;

					var pen = new Pen(SynevanAppContext.Current.CurrentSettings.NodeNumber, adornerScale);

					// Drawn outside any pushed scale, so the factor of 1024 is undone by
					// RenderTransform alone. For a line edge this is the begin node.
					var originVector = (Vector)origin * 1024;
					var geom = TheCanvas.TheVisualGenerator.GenerateQuadrantGeometry(textRotation, 20);
					var tg = new TransformGroup();
					tg.Children.Add(new TranslateTransform(originVector.X, originVector.Y));
					geom.Transform = tg;

					context.DrawGeometry(Brushes.Transparent, pen, geom);
				}
			}
			// Draw node ids of faces
			else if	(shape is Face)
			{
				var face = shape as Face;
				context.PushTransform(new ScaleTransform(adornerScale, -adornerScale));
				// Labels every node the face returns, using the same text-unit conversion as the
				// edge labels.
				foreach (var item in face.GetNodes(null))
				{
					var node = item.Key;
					var origin = node.Position;

					context.DrawText(
						new FormattedText(node.ID.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
										  FlowDirection.LeftToRight, Font, fontSize, brush),
						new Point(origin.X / adornerScale * 1024 + 5.5, -origin.Y / adornerScale * 1024 + 4.4));
				}
				context.Pop();
			}
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			// Reads the zoom at each render pass, so sizes follow the canvas's current zoom.
			RenderShapeAdorner(TheShape, drawingContext, TheCanvas.ZoomFactor, SynevanAppContext.Current.CurrentSettings.NodeNumber);
		}
	}
}
