/*
 * Draws a deformed finite-element result as flat triangles in the z = 0 plane of a Viewport3D,
 * seen through an orthographic camera looking straight down. SetData stores the stage, result set
 * and variable, reads the deformed points, simplexes and index map, and sizes and places the
 * control from the deformed bounds scaled by 1024. It then calls BuildScene, which picks content
 * by the canvas result view: a colour-gradient distribution, one solid fill per material, a
 * wireframe of thin edge quads, or a mix, all gathered in one Model3DGroup. The stored fields let
 * RefreshData and UpdateTexture rebuild or retexture without new input. The gradient material
 * stays null until UpdateTexture has been called.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Collections.Generic;
using Synevan.App;
using Synevan.Data;
using Synevan.Shapes;
using ZalmeRel;
namespace WelviRel.GUI
{
    public class MeshRenderer : System.Windows.Controls.Viewport3D
    {
        /// <summary>
        /// Single visual that holds the built group; showing or hiding the result is done by adding
        /// it to or removing it from Children.
        /// </summary>
        private readonly ModelVisual3D scene;
        /// <summary>
        /// Used instead of the gradient when the variable's range is effectively zero, because
        /// normalised texture coordinates would be meaningless then.
        /// </summary>
        private readonly System.Windows.Media.Media3D.Material intermediateMaterial;
        private readonly System.Windows.Media.Media3D.Material grayMaterial;
        
        /// <summary>
        /// Replaced each time UpdateTexture is called.
        /// </summary>
        private System.Windows.Media.Media3D.Material gradientMaterial;
        private readonly WelviRelCanvas canvas;
        private GeometryModel3D meshModel;
        private GeometryModel3D geometryModel;
        private GeometryModel3D grayedAreaModel;
        /// <summary>
        /// One model per Synevan material, recreated on every Material-view build.
        /// </summary>
        private Dictionary<Synevan.Data.Material, GeometryModel3D> materialModel;
        /// <summary>
        /// Point coordinates in unscaled units; every position built from them is multiplied by
        /// 1024.
        /// </summary>
        private Point[] points;
        private Stage stage;
        private ResultVariable variable;
        private ResultSet resultSet;
        private Dictionary<SynevanShape, ShapeResults> shapeResults;
		/// <summary>
		/// Maps a point index to its value slot when the result set is averaged.
		/// </summary>
		private int[] index;


        public MeshRenderer(WelviRelCanvas _canvas)
        {
            canvas = _canvas;
            scene = new ModelVisual3D();
			// Camera sits at z = 1, looks along -z with +y up; the width of 60 is overwritten by
			// SetData.
			Camera = new OrthographicCamera(new Point3D(0,0,1), new Vector3D(0, 0, -1), new Vector3D(0, 1, 0), 60);
			// Ambient light only, so the diffuse materials show their brush colour with no
			// shading.
			Children.Add(new ModelVisual3D { Content = new AmbientLight() });
			ClipToBounds = false;
			IsHitTestVisible = false;
			UseLayoutRounding = false;
            intermediateMaterial = new DiffuseMaterial(Brushes.LimeGreen);
            grayMaterial = new DiffuseMaterial(Brushes.Gray);
        }

        /// <summary>
        /// Rebuilds with the stored inputs and force set; if no stage has been stored yet, the
        /// scene is simply removed.
        /// </summary>
        public void RefreshData()
        {
            SetData(stage, resultSet, variable, true);
        }

        public void SetData(Stage _stage, ResultSet _resultSet, ResultVariable _variable, bool force)
        {
            stage = _stage;
            resultSet = _resultSet;
            variable = _variable;

            // The inputs are still stored here, so a later RefreshData can build the scene that
            // this call hides.
            if (stage == null || !stage.Result.ContainsKey(EResType.Deformed) || !force)
            {
                Children.Remove(scene);
                return;
            }

            var result = stage.Result[EResType.Deformed];
            // Falls back to the undeformed points when no deformed coordinates exist.
            var deformedPoints = result.DeformedPoints ?? result.Points;
            shapeResults = result.ShapeResults;
            points = deformedPoints;
            index = result.Indexes;

            // Bounds use the same 1024 factor as the positions, e.g. (0.1, 0.2, 0.5, 0.25) gives
            // margin 102.4, 204.8, size 512 × 256, camera centre (358.4, 332.8) and camera width
            // 512, so one scaled model unit matches one layout unit.
            var scaledBounds = ScaledBounds(result.DeformedBounds);
            this.Width = scaledBounds.Width;
			this.Height = scaledBounds.Height;
			this.Margin = new Thickness(scaledBounds.X, scaledBounds.Y, 0, 0);
			((OrthographicCamera)Camera).Position = new Point3D(scaledBounds.X + scaledBounds.Width / 2, scaledBounds.Y + scaledBounds.Height / 2, 1);
			((OrthographicCamera)Camera).Width = scaledBounds.Width;

            BuildScene();
        }

        public void UpdateTexture(ImageSource texture)
        {
            // Nearest-neighbour sampling takes texels without smoothing, so gradient colour bands
            // are not blended.
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
            RenderOptions.SetEdgeMode(this, EdgeMode.Unspecified);

            var imageBrush = new ImageBrush(texture);
            if (imageBrush.CanFreeze)
            {
                imageBrush.Freeze();
            }

            gradientMaterial = new DiffuseMaterial(imageBrush);
            if (geometryModel != null)
            {
                // Same near-zero-range test as BuildScene: with range 1e-12 and average 5 the
                // threshold is 5e-10, so the plain material is used; Max(1, …) keeps the threshold
                // at least 1e-10 for small averages.
                geometryModel.Material = variable == null
                    ? gradientMaterial
                    : variable.Range.TotalRange < 1e-10 * Math.Max(1, variable.Range.AverageValue)
                    ? intermediateMaterial
                    : gradientMaterial;
            }
        }

        /// <summary>
        /// Scales a rectangle by the same factor of 1024 applied to every vertex.
        /// </summary>
        private Rect ScaledBounds(Rect bounds)
        {
            return new Rect(bounds.Left * 1024, bounds.Top * 1024, bounds.Width * 1024, bounds.Height*1024);
        }

        private void BuildScene()
        {
            var view = this.canvas.ResultView;
            // The Original view shows nothing from this renderer.
            if (view == SynevanCanvasBase.EResultView.Original)
            {
                Children.Remove(scene);
                return;
            }

            // Models are created once and reused across builds; only their geometry and material
            // change.
            if (geometryModel == null)
            {
                geometryModel = new GeometryModel3D();
            }

            if (meshModel == null)
            {
                meshModel = new GeometryModel3D();
            }

            if (grayedAreaModel == null)
            {
                grayedAreaModel = new GeometryModel3D
                {
                    Material = grayMaterial
                };
            }

            // The wireframe is drawn in the Mesh view and, when the overlay is on, on top of the
            // other views at half thickness.
            if (view == SynevanCanvasBase.EResultView.Mesh || canvas.MeshOverlay)
            {
                // The old geometry is detached and handed to BuildMesh, which may reuse it when
                // the element count is unchanged.
                var oldMesh = meshModel.Geometry as MeshGeometry3D;
                meshModel.Geometry = null;
                meshModel.Geometry = BuildMesh(oldMesh, view != SynevanCanvasBase.EResultView.Mesh);
                // A dimmed mesh brush is used while a variable is shown, so the mesh does not hide
                // the distribution.
                var brush = variable == null ? SynevanAppContext.Current.CurrentSettings.Mesh : SynevanAppContext.Current.CurrentSettings.DimmedMesh;
                
                meshModel.Material = new DiffuseMaterial(brush);
            }
            else
            {
                meshModel.Geometry = null;
            }

            if (EvaluateNeedTriangles(view))
            {
                BuildTrianglesDistribution();
				// variable is non-null here, since EvaluateNeedTriangles returns false whenever it
				// is null.
				geometryModel.Material = variable.Range.TotalRange < 1e-10 * Math.Max(1, variable.Range.AverageValue)
                    ? intermediateMaterial
                    : gradientMaterial;
            }
            else if (view == SynevanCanvasBase.EResultView.Material)
            {
                // A fresh dictionary each time drops the models of materials from earlier builds.
                geometryModel.Geometry = new MeshGeometry3D();
				materialModel = new Dictionary<Synevan.Data.Material, GeometryModel3D>();
				BuildTrianglesMaterial();
            }
            else
            {
                geometryModel.Geometry = new MeshGeometry3D();
            }

            var group = new Model3DGroup { Children = { geometryModel } };
            // The grayed-face model is added only when the selected variable belongs to the
            // deformed block.
            if (view == SynevanCanvasBase.EResultView.Gray && stage.SelectedVariable.GetBlockType() == EResType.Deformed)
            {
                group.Children.Add(grayedAreaModel);
            }

            if (view == SynevanCanvasBase.EResultView.Material)
            {
                foreach(var material in materialModel.Keys)
                {
                    group.Children.Add(materialModel[material]);
                }
            }

            group.Children.Add(meshModel);

            scene.Content = group;
            // Guard keeps the scene from being added to Children twice.
            if (!Children.Contains(scene))
            {
                Children.Add(scene);
            }
        }

        /// <summary>
        /// Fills the gradient mesh and the gray mesh from the Face shapes, giving each non-gray
        /// vertex a texture coordinate that picks its colour.
        /// </summary>
        private void BuildTrianglesDistribution()
        {
            // Variables with references get no triangles at all.
            if (variable.Refs != null && variable.Refs.Count > 0)
            {
                geometryModel.Geometry = null;
                grayedAreaModel.Geometry = null;
                return;
            }

            // Vertices are not shared: each triangle corner gets its own position and texture
            // coordinate; points.Length is only an initial capacity.
            geometryModel.Geometry = new MeshGeometry3D
            {
                Positions = new Point3DCollection(points.Length),
				TextureCoordinates = new PointCollection(points.Length)
            };

            grayedAreaModel.Geometry = new MeshGeometry3D
            {
                Positions = new Point3DCollection()
            };

            var mesh = (MeshGeometry3D)geometryModel.Geometry;
            var grayMesh = (MeshGeometry3D)grayedAreaModel.Geometry;

            var averaged = resultSet != null && resultSet.Averaged;
            var range = variable.Range.TotalRange;
            var minimum = variable.Range.DataMinimumValue;
			var max = variable.Values.Length;

            foreach (var shape in shapeResults.Keys.OfType<Face>())
            {
                var simplexes = shapeResults[shape].Simplexes;

                // Faces listed as grayed go to the gray mesh without texture coordinates, which
                // keeps Positions and TextureCoordinates of the main mesh the same length.
                var gray = variable.GrayedFaces.Contains(shape);

                for (var i = 0; i < simplexes.GetLength(0); i++)
                {
                    for (var j = 0; j < 3; j++)
                    {
                        var p = simplexes[i, j];
                        var pt = points[p];


                        var point = new Point3D(pt.X * 1024, pt.Y * 1024, 0);

                        if (gray)
                        {
                            grayMesh.Positions.Add(point);
                            continue;
                        }

                        mesh.Positions.Add(point);

						// An averaged set looks its value up through index; otherwise the point
						// index is the slot itself. Slots past the end of Values get U = 0.
						var bin = averaged ? index[p] : p;
						if(bin < max)
						{
							var value = variable.Values[bin];
							// U is the normalised value, e.g. minimum -2, range 10, value 3 gives
							// 0.5; V is 0, 1/3 or 2/3 by corner.
							mesh.TextureCoordinates.Add(new Point((value - minimum) / range, j / 3.0));
						}
						else
						{
							mesh.TextureCoordinates.Add(new Point(0, j / 3.0));
						}
                    }
                }
            }

			// Sequential indices make each run of three positions one triangle.
			mesh.TriangleIndices = new Int32Collection(Enumerable.Range(0, mesh.Positions.Count).Select(i => i));
			grayMesh.TriangleIndices = new Int32Collection(Enumerable.Range(0, grayMesh.Positions.Count).Select(i => i));
        }

        /// <summary>
        /// Groups the faces that carry a Solid feature by their material, appending three positions
        /// per simplex to that material's mesh, which is drawn in the material colour.
        /// </summary>
        private void BuildTrianglesMaterial()
        {

            foreach (var shape in shapeResults.Keys.OfType<Face>().Where(s => s.ContainsFeature(typeof(Solid))))
            {
                var material = shape.FeatureOfType<Solid>().Material;
                
                if(!materialModel.ContainsKey(material))
                {
                        materialModel[material] = new GeometryModel3D
                        {
                            Material = new DiffuseMaterial(
                            new SolidColorBrush(Color.FromArgb(material.MaterialColor.A, material.MaterialColor.R, material.MaterialColor.G, material.MaterialColor.B)))
                        };
                        materialModel[material].Geometry = new MeshGeometry3D
                        {
                            Positions = new Point3DCollection(points.Length),
                            TextureCoordinates = new PointCollection(points.Length)
                        };
                }
                var mesh = (MeshGeometry3D)materialModel[material].Geometry;

                var simplexes = shapeResults[shape].Simplexes;


                for (var i = 0; i < simplexes.GetLength(0); i++)
                {
                    for (var j = 0; j < 3; j++)
                    {
                        var p = simplexes[i, j];
                        var pt = points[p];

                        var point = new Point3D(pt.X * 1024, pt.Y * 1024,0);
                        mesh.Positions.Add(point);
                    }
                }
                
            }

            foreach(var material in materialModel.Keys)
            {
                var mesh = (MeshGeometry3D)materialModel[material].Geometry;
                // Indices are set once all faces are added, three consecutive positions per
                // triangle.
                mesh.TriangleIndices = new Int32Collection(Enumerable.Range(0, mesh.Positions.Count).Select(i => i));
            }

           
        }

        /// <summary>
        /// Turns each triangle edge into a thin rectangle of 4 vertices and 2 triangles, so one
        /// triangle needs 12 positions and 18 indices.
        /// </summary>
        private MeshGeometry3D BuildMesh(MeshGeometry3D oldMesh, bool isDimmed)
        {
            var elementsCount = shapeResults.Keys.Where(shape=>shape is Face).Sum(shape => shapeResults[shape].Simplexes.GetLength(0));
            var pointsCount = elementsCount * 3 * 4;
            var indexCount = elementsCount * 3 * 6;

            bool addIndices;
            MeshGeometry3D mesh;
            // With equal counts the index pattern is identical, so only Positions is replaced and
            // the existing indices are kept.
            if (oldMesh != null && oldMesh.Positions.Count == pointsCount && oldMesh.TriangleIndices.Count == indexCount)
            {
                mesh = oldMesh;
                mesh.Positions = new Point3DCollection(pointsCount);
                addIndices = false;
            }
            else
            {
                mesh = new MeshGeometry3D
                {
                    Positions = new Point3DCollection(pointsCount),
                    TriangleIndices = new Int32Collection(indexCount)
                };
                addIndices = true;
            }

            // The model-space thickness shrinks as ScaledZoomFactor grows; the dimmed overlay uses
            // half of it.
            var thickness = SynevanAppContext.Current.CurrentSettings.MeshThickness.Value / canvas.ScaledZoomFactor;
            if (isDimmed)
            {
                thickness /= 2;
            }

            var halfThickness = thickness / 2;
            var index = 0;

            foreach (var shape in shapeResults.Keys.Where(shape => shape is Face))
            {
                var simplexes = shapeResults[shape].Simplexes;
                for (var i = 0; i < simplexes.GetLength(0); i++)
                {
                    for (var j = 0; j < 3; j++)
                    {
                        var p1 = simplexes[i, j % 3];
                        var p2 = simplexes[i, (j + 1) % 3];
                        var point1 = points[p1];
                        var point2 = points[p2];

                        var vector = point2 - point1;
                        // Perpendicular to the edge, scaled to half the thickness and divided by
                        // 1024 because the points are unscaled, e.g. edge (0,0)→(0.1,0) gives
                        // normal (0, halfThickness/1024), so the corners lie at y = ±halfThickness
                        // after scaling.
                        var normal = new Vector(-vector.Y, vector.X);
                        normal = normal * halfThickness / normal.Length / 1024;

                        // Order is p1 inner, p2 inner, p1 outer, p2 outer; the triangles (0, 1, 3)
                        // and (3, 2, 0) cover the rectangle.
                        mesh.Positions.Add(new Point3D((point1.X - normal.X) * 1024, (point1.Y - normal.Y) * 1024, 0));
                        mesh.Positions.Add(new Point3D((point2.X - normal.X) * 1024, (point2.Y - normal.Y) * 1024, 0));
                        mesh.Positions.Add(new Point3D((point1.X + normal.X) * 1024, (point1.Y + normal.Y) * 1024, 0));
                        mesh.Positions.Add(new Point3D((point2.X + normal.X) * 1024, (point2.Y + normal.Y) * 1024, 0));

                        if (addIndices)
                        {
                            mesh.TriangleIndices.Add(index);
                            mesh.TriangleIndices.Add(index + 1);
                            mesh.TriangleIndices.Add(index + 3);

                            mesh.TriangleIndices.Add(index + 3);
                            mesh.TriangleIndices.Add(index + 2);
                            mesh.TriangleIndices.Add(index);
                        }
                        
                        // Advances by the four positions just added, which keeps the indices
                        // matched whether they were written or reused.
                        index += 4;
                    }
                }
            }
            mesh.TriangleIndices.Freeze();
            return mesh;
        }

		/// <summary>
		/// Returns true only in the Gray view when the result set belongs to the deformed result,
		/// is not in the profile result, and the variable is non-null and not a point input or
		/// output; sets from the multipliers result are rejected.
		/// </summary>
		private bool EvaluateNeedTriangles(SynevanCanvasBase.EResultView view)
		{
			if (view != SynevanCanvasBase.EResultView.Gray)
			{
				return false;
			}

			if (stage.Result.ContainsKey(EResType.Deformed) && stage.Result[EResType.Deformed].ResultSets.ContainsValue(resultSet))
			{
				if (variable == null || variable.Type == EResVarType.PointInput || variable.Type == EResVarType.PointOutput)
				{
					return false;
				}
			}
			else if (stage.Result.ContainsKey(EResType.Multipliers) && stage.Result[EResType.Multipliers].ResultSets.ContainsValue(resultSet))
			{
				return false;
			}

			if (stage.Result.ContainsKey(EResType.Profile) && stage.Result[EResType.Profile].ResultSets.ContainsValue(resultSet))
			{
				return false;
			}

			return stage.Result.ContainsKey(EResType.Deformed) && stage.Result[EResType.Deformed].ResultSets.ContainsValue(resultSet);
		}
    }
}
