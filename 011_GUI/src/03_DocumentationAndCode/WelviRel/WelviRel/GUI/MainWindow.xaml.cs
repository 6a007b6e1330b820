/*
 * Handles the main window's ribbon, property-grid, document-pane and canvas events, and turns each
 * user action into changes to the current project, its stages and their canvases. Import and
 * export handlers use file dialogs, and some create a project or stage first when none exists.
 * Property-grid edits are pushed to the stage's UndoEngine as FeatureUpdate mementos, and each
 * edit is followed by the canvas refresh it needs. Most handlers read shared state through
 * SynevanAppContext.Current and SynevanProject.Current. When a handler changes what the active
 * canvas is, it reads CurrentCanvas again afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Microsoft.Win32;

using WelviRel.Analysis;
using WelviRel.Data;

using Synevan.Analysis;
using Synevan.App;
using Synevan.Data;
using ZalmeRel;
using ZalmeRel.PropertyGrid;
using Synevan.Localize;
using Synevan.Parameters;
using Synevan.Shapes;
using Synevan.Utils;

using AvalonDock;
using System.Windows.Controls.Ribbon;
using System.Windows.Controls.Primitives;
using Synevan.Numeric;

namespace WelviRel.GUI
{
	/// <summary>
	///  Interaction logic for MainWindow.xaml
	/// </summary>
	public sealed partial class MainWindow : RibbonWindow, IDisposable
	{
		#region Methods
		/// <summary>
		///  Imports a drawing.
		/// </summary>
		private void ImportDXF_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog Dlg = new OpenFileDialog
			{
				AddExtension = true,
				CheckPathExists = true,
				DefaultExt = ".dxf",
				Filter = Synevan.Localize.Resources.Apl.Win_3 + " (*.dxf)|*.dxf",
				FilterIndex = 0,
				Title = Synevan.Localize.Resources.Apl.Win_4,
			};

			// The result is nullable: null or false means the user cancelled, so nothing is
			// imported.
			var ShowStage = (bool?)Dlg.ShowDialog();
			if (ShowStage.Equals(true))
			{
				try
				{
					// Import returns the drawing's layers keyed by layer name. The keys fill the
					// layer picker, and the names chosen there index back into this collection.
					var layers = DxfImporter.Import(Dlg.OpenFile());

					// A file with no layers only shows a warning and stops before the layer dialog
					// opens.
					if (layers.Count == 0)
					{
						SynevanMessageBox.Show(MessageBoxImage.Warning, Synevan.Localize.Resources.Apl.Win_5);
						return;
					}

					var canvas = SynevanAppContext.Current.CurrentCanvas;

					// The second argument tells the dialog whether a canvas is open to insert
					// into.
					ImportDxfDialog dlg = new ImportDxfDialog(layers.Keys.ToArray(), canvas != null);

					if (dlg.ShowDialog().Equals(true))
					{
						if (dlg.CreateStage)
						{
							// Any tool still in progress on the old canvas is ended before a
							// project or stage is created.
							if (canvas != null)
							{
								SynevanAppContext.Current.EscapeCurrentTool(canvas);
							}

							// Create Project
							if (SynevanProject.Current == null)
							{
								TheApplicationMenu.NewProject();
							}
							else
							{
								// Create Stage
								SynevanAppContext.Current.StageManager.CreateNewStage();
							}

							// Creating a project or stage changes the active canvas, so it is read
							// again. Otherwise the shapes would go to the previous stage.
							canvas = SynevanAppContext.Current.CurrentCanvas;
						}

						// If the user did not ask for a new stage and no canvas is open, nothing
						// is inserted.
						if (canvas != null)
						{
							// Insert shapes to current Canvas
							DxfImporter.InsertShapes(dlg.SelectedLayers.Select(layerName => layers[layerName]), canvas);
							// After insertion the canvas builds visuals for the new graph, fits
							// the view to it and refreshes the other canvases.
							canvas.GenerateVisualsForGraph();
							canvas.ZoomToFit(SynevanAppContext.Current.ShowResults);
							SynevanAppContext.Current.UpdateAllCanvases(canvas);
						}
					}
				}
				catch (Exception)
				{
					// Any failure while reading, choosing layers or inserting shows one generic
					// error message.
					SynevanMessageBox.Show(MessageBoxImage.Error, Synevan.Localize.Resources.Apl.Win_6);
				}
			}
		}

		/// <summary>
		///  Imports data points.
		/// </summary>
		private void ImportXY_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				ImportXYDialog dlg = new ImportXYDialog();
				dlg.ShowDialog();

				// Cancelling the point dialog leaves the project untouched.
				if (dlg.DialogResult != true)
				{
					return;
				}

				SynevanCanvasBase canvas = SynevanAppContext.Current.CurrentCanvas;
				if (canvas != null)
				{
					SynevanAppContext.Current.EscapeCurrentTool(canvas);
				}
				// With no project open, a new one is created, and its canvas replaces the null
				// canvas read earlier.
				if (SynevanProject.Current == null)
				{
					TheApplicationMenu.NewProject();
					canvas = SynevanAppContext.Current.CurrentCanvas;
				}

				// Points are inserted only into a WelviRelCanvas. Any other canvas type gets no
				// import and no error.
				if (canvas is WelviRelCanvas)
				{
					foreach (SynevanShape shape in dlg.Data.Points)
					{
						// Each point is inserted on its own, gets its visual updated and gets its
						// own undo memento. Importing three points therefore pushes three
						// mementos.
						var g = canvas.Stage.Data.Insert(shape, false, false);
						(canvas as WelviRelCanvas).UpdateShapeVisuals(g);
						(canvas as WelviRelCanvas).Stage.UndoEngine.PushMemento((canvas as WelviRelCanvas).Stage.Data, g);
					}

					canvas.GenerateVisualsForGraph();
					canvas.ZoomToFit(SynevanAppContext.Current.ShowResults);
					SynevanAppContext.Current.UpdateAllCanvases(canvas);
				}
			}
			catch (Exception)
			{
				SynevanMessageBox.Show(MessageBoxImage.Error, Synevan.Localize.Resources.Apl.Win_7);
			}
		}

		/// <summary>
		///  Loads an image.
		/// </summary>
		private void LoadImage_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The 1024 argument is passed on to the dialog as given.
				Window dialog = new LoadImageDialog(1024);
				dialog.ShowDialog();
				if (dialog.DialogResult != true)
				{
					// Even after a cancel, the image button is hidden when the canvas image
					// setting is off.
					if (!SynevanAppContext.Current.AppSettings.ScreenSettings.UseCanvasImage)
					{
						// Hidden alone keeps the button's layout space in WPF, so its height is
						// also set to 0 to free the space.
						GeometryTab.ShowImageButton.Visibility = Visibility.Hidden; GeometryTab.ShowImageButton.Height = 0;
					}
				}
				else
				{

					if (!SynevanAppContext.Current.AppSettings.ScreenSettings.UseCanvasImage)
					{
						GeometryTab.ShowImageButton.Visibility = Visibility.Hidden; GeometryTab.ShowImageButton.Height = 0;
						GeometryTab.ShowImage = false;
					}
					else
					{
						// ShowImage is set to false before true, so the true assignment always
						// follows a false value, even when it was already true.
						GeometryTab.ShowImage = false;
						GeometryTab.ShowImage = true;
						GeometryTab.ShowImageButton.Visibility = Visibility.Visible; GeometryTab.ShowImageButton.Height = 66;
					}
				}
			}
			catch (Exception)
			{
				SynevanMessageBox.Show(MessageBoxImage.Error, Synevan.Localize.Resources.Apl.Win_7);
			}
		}

		/// <summary>
		///  Exports a DXF drawing.
		/// </summary>
		private void ExportDXF_Click(object sender, RoutedEventArgs e)
		{
			// Both values start empty, so the dialog opens with no preset name or folder.
			string initialDirectory = string.Empty;
			string fileName = string.Empty;

			// Configure save file dialog box
			SaveFileDialog dlg = new SaveFileDialog()
			{
				AddExtension = true,
				CheckPathExists = true,
				CreatePrompt = false,
				DefaultExt = SynevanAppContext.Current.DefaultExtension,
				FileName = fileName,
				Filter = Synevan.Localize.Resources.Apl.Win_3 + " (*.dxf)|*.dxf",
				FilterIndex = 0,
				OverwritePrompt = true,
				Title = Synevan.Localize.Resources.Apl.Win_8,
				InitialDirectory = initialDirectory
			};


			// Show save file dialog box
			if (dlg.ShowDialog().Equals(true))
			{
				try
				{
					// The cast throws if the active canvas is not a WelviRelCanvas, and the catch
					// below turns that into the export error message. A null canvas passes the
					// cast and skips the export.
					WelviRelCanvas canvas = (WelviRelCanvas)SynevanAppContext.Current.CurrentCanvas;
					if (canvas != null)
					{
						WelviRel.Data.DxfExporter.Export(canvas, dlg.FileName);
					}
				}
				catch
				{
					SynevanMessageBox.Show(MessageBoxImage.Error, Synevan.Localize.Resources.Apl.Win_9);
				}
			}
		}

		/// <summary>
		///  Adds files to the batch queue for processing.
		/// </summary>
		private void BatchRun_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog Dlg = new OpenFileDialog
			{
				AddExtension = true,
				CheckPathExists = true,
				DefaultExt = ".g2x",
				Filter = SynevanAppContext.AppName + " " + Synevan.Localize.Resources.Apl.Win_Project + " (*.g2x)|*.g2x",
				FilterIndex = 0,
				Title = Synevan.Localize.Resources.Apl.Win_10,
				Multiselect = true
			};

			var ShowStage = (bool?)Dlg.ShowDialog();
			if (ShowStage.Equals(true))
			{
				// Multiselect lets the user pick several project files, and every chosen file goes
				// into the batch.
				if (Dlg.FileNames.Length < 1)
				{
					SynevanMessageBox.Show(MessageBoxImage.Error, Synevan.Localize.Resources.Apl.Win_11);
					return;
				}

				// When the scheduler does not accept the files, the handler stops without changing
				// the icon or showing a message.
				if (!BatchScheduler.Execute(Dlg.FileNames))
				{
					return;
				}

				// The batch icon is switched to its running state only after the scheduler accepts
				// the files.
				UpdateBatchRunIcon(true);
				SynevanMessageBox.Show(MessageBoxImage.Information, EMessage.BatchInProgress);
			}
		}

		/// <summary>
		///  Handles an application/system setting change.
		/// </summary>
		private void SettingsPropertyGrid_ComponentChanged(object sender, ComponentChangedEventArgs e)
		{
			// Only SimpleProperty senders are handled. This handler expects a project to be open.
			if (sender is SimpleProperty)
			{
				SimpleProperty item = (SimpleProperty)sender;
				PropertyDescriptor p = item.Property;

				// Grid spacing and gravity affect how the grid is drawn, so the grid is redrawn on
				// the canvas of every stage that has one, not just the active stage.
				if (p.Name == "GridSpacing" ||
					p.Name == "Gravity")
				{
					foreach (Stage stage in SynevanProject.Current.Stages)
					{
						WelviRelCanvas canvas = GetCanvas(stage);
						if (canvas != null)
						{
							canvas.UpdateGrid();
						}
					}
				}

				// Any settings change marks the project modified.
				SynevanProject.Current.IsModified = true;

				// Changes to the analysis parameters, or to the item named "Design Approaches",
				// can change which stages are valid, so every stage is rescheduled.
				if (item.ComponentType == typeof(SynevanParameters) || item.Name == "Design Approaches")
				{
					// Recheck stage status
					StageManager.RescheduleStages(SynevanProject.Current.Stages);
				}
			}
		}

		/// <summary>
		///  Handle a selection change in the property grid.
		/// </summary>
		private void ThePropertyGrid_SelectionChanged(object sender, EventArgs e)
		{
			// The expanded or collapsed state of the grid's categories is stored per material.
			// This finds the material, if any, behind the new selection.
			Synevan.Data.Material currentMaterial = null;
			SynevanPropertyGrid currentGrid = ThePropertyTab.ThePropertyGrid;
			object selectedObject = currentGrid.SelectedObject;

			if (selectedObject is SynevanShape)
			{
				SynevanShape item = (SynevanShape)currentGrid.SelectedObject;

				// Determine material
				object shapeMaterial = item.Features.FirstOrDefault(f => f.Value is Structural).Value;
				// A Structural feature's material wins over a Solid feature's. A shape with
				// neither leaves currentMaterial null.
				if (shapeMaterial != null)
				{
					currentMaterial = ((Structural)shapeMaterial).Material;
				}
				else if (item.ContainsFeature(typeof(Solid)))
				{
					currentMaterial = ((SynevanShape)selectedObject).FeatureOfType<Solid>().Material;
				}
			}
			else if (currentGrid.SelectedObject is Synevan.Data.Material)
			{
				currentMaterial = (Synevan.Data.Material)selectedObject;
			}

			if (currentMaterial != null)
			{
				CategoryStates expandedStates;
				// The first time a material is selected, a new CategoryStates is created and
				// stored for it. Later selections of that material reuse it, so its expanded
				// categories are kept.
				if (ThePropertyTab.MaterialStates.ContainsKey(currentMaterial))
				{
					expandedStates = ThePropertyTab.MaterialStates[currentMaterial];
				}
				else
				{
					expandedStates = new CategoryStates();
					ThePropertyTab.MaterialStates[currentMaterial] = expandedStates;
				}
				currentGrid.CategoryState = expandedStates;
			}
			else
			{
				// Objects without a material get no stored category state.
				currentGrid.CategoryState = null;
			}
			// Items are reloaded last so the grid is rebuilt with the category state just
			// assigned.
			currentGrid.ReloadItems();
		}

		/// <summary>
		///  Handles a property change in the property grid.
		/// </summary>
		private void ThePropertyGrid_ComponentChanged(object sender, ComponentChangedEventArgs e)
		{
			// Only single-property edits are handled. The active canvas supplies the stage whose
			// undo engine records the change.
			if (!(sender is SimpleProperty)) return;

			SynevanPropertyGrid currentGrid = ThePropertyTab.ThePropertyGrid;
			object selectedObject = currentGrid.SelectedObject;

			var canvas = CurrentCanvas;
			if (canvas == null) return;

			Stage stage = canvas.Stage;

			SynevanProject.Current.IsModified = true;

			SimpleProperty property = sender as SimpleProperty;
			// Feature edits take this branch. Node-position and material edits take the else
			// branch.
			if (typeof(SynevanFeature).IsAssignableFrom(property.ComponentType))
			{
				SynevanFeature feature = (SynevanFeature)property.Component;

				// An undo session is opened before any memento of this edit is pushed.
				stage.UndoEngine.StartSession();

				// A CombinedShape is the grid's view of several selected shapes. The edit is
				// copied to the feature of the same type on each shape that has one.
				if (selectedObject is CombinedShape)
				{
					SynevanShape[] shapes = (selectedObject as CombinedShape).Shapes.ToArray();

					// Load Option changed, perform Load add/remove operation
					if (e.NewValue is ELoadOption)
					{
						// loadaption update for load feature
						foreach (SynevanShape sh in shapes)
						{
							if (sh.ContainsFeature(feature.GetType()))
							{
								// Switching the load option replaces the feature with a new object
								// of the other class, so each replacement is post-processed as the
								// shape's new feature.
								var result = ChangeLoadOption(sh.Features[feature.GetType()] as SynevanFeature, canvas);
								canvas.PostProcessFeatureChange(result.RelatedShape, result);
							}
						}

						// remaining feature change - update load visual & combinedShape			
						canvas.Stage.ReevaluateMaxLoads(feature.GetType());

						canvas.UpdateLoadVisuals();

						// The shapes now hold replacement features, so a fresh CombinedShape over
						// the same shapes is selected and the grid is rebuilt from them.
						CombinedShape shape = new CombinedShape(shapes);
						currentGrid.SelectedObject = shape;
					}
					else
					{
						foreach (SynevanShape sh in shapes)
						{
							// docking property update
							if (sh.ContainsFeature(feature.GetType()))
							{
								// feature is rebound to this shape's own instance, and its GetType
								// stays the same, so later lookups by type still match.
								feature = (SynevanFeature)sh.Features[feature.GetType()];
								// The edited member is found by name through reflection, and its
								// value is read before the change so it can be undone.
								PropertyInfo prop = feature.GetType().GetProperty(e.Member.Name);
								object oldValue = prop.GetValue(feature, null);
								Type propType = prop.PropertyType;

								// value of type enumCurrentValue<T>
								if (propType.IsGenericType && propType.GetGenericTypeDefinition() == typeof(ValueOrEnum<>))
								{
									object curProp = prop.GetValue(feature, null);
									oldValue = ((ICloneable)curProp).Clone();
									curProp.GetType().GetProperty("CurrentValue").SetValue(curProp, e.NewValue, null);
								}
								else
								{
									prop.SetValue(feature, e.NewValue, null);
								}
								// One Change memento is pushed per shape, and each holds that
								// shape's own old value.
								FeatureUpdate featureUpdate = new FeatureUpdate(feature, FeatureUpdate.EOperation.Change, e.Member.Name, oldValue, e.NewValue);
								stage.UndoEngine.PushMemento(feature, featureUpdate);
							}
						}

						// remaining feature change - update load visual & combinedShape
						foreach (SynevanShape sh in shapes)
						{
							// The post-processing loop runs over all shapes after every feature
							// has been changed.
							feature = (SynevanFeature)sh.Features[feature.GetType()];

							canvas.PostProcessFeatureChange(sh, feature);
						}
					}
				}
				// shape changed
				else
				{
					// loadoption change on load feature
					if (feature is Load && property.PropertyType == typeof(ELoadOption))
					{
						var result = ChangeLoadOption(feature, canvas);
						canvas.Stage.ReevaluateMaxLoads(feature.GetType());
						canvas.UpdateLoadVisuals();
						canvas.PostProcessFeatureChange(result.RelatedShape, result);

						// REFRESH
						currentGrid.ReloadItems();
					}
					// remaining features change
					else
					{
						// Other edits have already been applied by the grid, so only an undo
						// record with the grid's old and new values is pushed.
						FeatureUpdate featureUpdate = new FeatureUpdate(feature, FeatureUpdate.EOperation.Change, e.Member.Name, e.OldValue, e.NewValue);
						stage.UndoEngine.PushMemento(feature, featureUpdate);

						canvas.PostProcessFeatureChange(feature.RelatedShape, feature);
					}
				}

				// Code for Update info concerning load/flowbc
				if (feature is Load && LoadMagnitudes.Contains(property.Property.Name))
				{
					canvas.Stage.ReevaluateMaxLoads(feature.GetType());
					canvas.UpdateLoadVisuals();
				}


				if (feature is FlowBC && FlowBCMagnitudes.Contains(property.Property.Name))
				{
					canvas.Stage.ReevaluateMaxLoads(feature.GetType());
					canvas.UpdateFlowBCVisuals();
				}
			}
			else
			{
				// Node positions
				if ((property.ComponentType == typeof(Point)) && (selectedObject is Node))
				{
					// Only X or Y edits on a selected node are handled. The edited coordinate
					// comes from the event and the other comes from the node's current position.
					if (property.Name == "X" || property.Name == "Y")
					{
						Node node = selectedObject as Node;

						Point oldPoint;
						Point newPoint;

						if (property.Name == "X")
						{
							// Example: a node at (2, 1) with X edited to 5 gives an old point of
							// (2, 1), a new point of (5, 1) and a movement of (3, 0).
							oldPoint = new Point((double)e.OldValue, node.Position.Y);
							newPoint = new Point((double)e.NewValue, node.Position.Y);
						}
						else
						{
							oldPoint = new Point(node.Position.X, (double)e.OldValue);
							newPoint = new Point(node.Position.X, (double)e.NewValue);
						}

						// Fix the node
						node.Position = oldPoint;

						// For connectors, don't move the shapes, just the dangling node
						if (!node.IsConnector)
						{
							// Move associated shapes
							Vector movement = newPoint - oldPoint;
							// MoveNode moves the node and its attached shapes by the movement from
							// the old position, which is why the position was put back to the old
							// point first.
							MoveNode(node, movement, canvas);

							// Current Node should be locked
							currentGrid.FocusSimpleProperty(SynevanProperty.FilterDisplayName(property.Category), property.Name, true);
						}
						else
						{
							// In case the Construction failed, we need to refresh the property
							currentGrid.ReloadItems();
						}

						// Node edits return here, so the material handling below is never reached
						// for them.
						return;
					}
				}

				// Material change, update docking
				if (property.ComponentType == typeof(Synevan.Data.Material) || selectedObject is Synevan.Data.Material)
				{
					// Leading and trailing dots are trimmed from the property name before it is
					// compared with the localized display names.
					string item = property.Name.Trim(new char[] { '.' });
					Synevan.Data.Material currentMaterial = property.Component as Synevan.Data.Material ?? (Synevan.Data.Material)selectedObject;

					// Handle material type change
					if (item == Synevan.Localize.Resources.Dat.Nme_MaterialType)
					{
						currentGrid.ReloadItems();
						StageManager.ProcessMaterialChange(currentMaterial);
					}
					// Name
					else if (item == Synevan.Localize.Resources.Dat.Nme_Name)
					{
						// Material names must be unique. A name already used by another material
						// is reverted to the old value, the user is warned, and the grid reloads
						// to show the old name.
						if (SynevanProject.Current.Materials.Values.Any(m => m.Name.Equals(e.NewValue) && m != currentMaterial))
						{
							currentMaterial.Name = (string)e.OldValue;
							SynevanMessageBox.Show(MessageBoxImage.Warning, Synevan.Localize.Resources.Apl.Win_12);
							currentGrid.ReloadItems();
							return;
						}

						MaterialsTab.UpdateMaterialButton(currentMaterial);
					}
					// Color 
					else if (item == Synevan.Localize.Resources.Dat.Nme_Color)
					{
						MaterialsTab.UpdateMaterialButton(currentMaterial);

						// A color change is redrawn on every stage's canvas, since any of them can
						// contain shapes with this material.
						foreach (Stage otherStage in SynevanProject.Current.Stages)
						{
							var c = GetCanvas(otherStage);
							if (c != null)
							{
								c.GenerateVisualsForGraph();
							}
						}
					}
					else
					{
						// Any other material property is handed to the stage manager, and the
						// handler returns.
						StageManager.ProcessMaterialChange(currentMaterial);
						return;
					}
				}

				if (property.ComponentType == typeof(Synevan.Data.MaterialType))
				{
					// For this component type, the component is cast to Material and then handed
					// to the stage manager.
					Synevan.Data.Material currentMaterial = (Synevan.Data.Material)property.Component;
					StageManager.ProcessMaterialChange(currentMaterial);
				}
			}
		}

		/// <summary>
		///  Changes a load option.
		/// </summary>
		private static SynevanFeature ChangeLoadOption(SynevanFeature feature, WelviRelCanvas canvas)
		{
			// The load is swapped between its fixed and multiplier forms by cloning it as the
			// opposite class: concentrated, distributed and body loads each have a pair. Any other
			// feature returns null and nothing is changed.
			Load newFeature;

			// fixed to multiplier
			if (feature is FixedConcentratedLoad)
			{
				newFeature = (feature as ConcentratedLoad).CloneAs(typeof(MultiplierConcentratedLoad));
			}
			// multiplier to fixed
			else if (feature is MultiplierConcentratedLoad)
			{
				newFeature = (feature as ConcentratedLoad).CloneAs(typeof(FixedConcentratedLoad));
			}
			// fixed to multiplier
			else if (feature is FixedDistributedLoad)
			{
				newFeature = (feature as DistributedLoad).CloneAs(typeof(MultiplierDistributedLoad));
			}
			// multiplier to fixed
			else if (feature is MultiplierDistributedLoad)
			{
				newFeature = (feature as DistributedLoad).CloneAs(typeof(FixedDistributedLoad));
			}
			// fixed to multiplier
			else if (feature is FixedBodyLoad)
			{
				newFeature = (feature as BodyLoad).CloneAs(typeof(MultiplierBodyLoad));
			}
			// multiplier to fixed
			else if (feature is MultiplierBodyLoad)
			{
				newFeature = (feature as BodyLoad).CloneAs(typeof(FixedBodyLoad));
			}
			else return null;

			// The clone is attached to the same shape, the canvas removes the original, and the
			// clone is stored under its own type as the key.
			SynevanShape relatedShape = feature.RelatedShape;
			newFeature.RelatedShape = relatedShape;

			// Remove original load feature
			canvas.RemoveFeature(relatedShape, feature);

			// Add newloadfeature
			relatedShape.Features[newFeature.GetType()] = newFeature;


			// A LoadOption memento records the swap on the stage's undo engine. The new feature is
			// returned so callers can post-process it.
			FeatureUpdate set = new FeatureUpdate(newFeature, FeatureUpdate.EOperation.LoadOption);
			canvas.Stage.UndoEngine.PushMemento(newFeature, set);

			return newFeature;
		}

		private void Undo_Click(object sender, RoutedEventArgs e)
		{
			// Undo, redo and save simply delegate to the shared implementations.
			PerformUndo();
		}

		private void Redo_Click(object sender, RoutedEventArgs e)
		{
			PerformRedo();
		}

		private void Save_Click(object sender, RoutedEventArgs e)
		{
			TheApplicationMenu.Save_Click(sender, e);
		}

		/// <summary>
		///  Shows or hides the grid lines.
		/// </summary>
		private void ShowGrid_Click(object sender, RoutedEventArgs e)
		{
			// Each click flips the grid between shown and hidden.
			GeometryTab.ShowGrid = !GeometryTab.ShowGrid;
		}

		/// <summary>
		///  Activates a tool.
		/// </summary>
		private void Tool_Click(object sender, RoutedEventArgs e)
		{
			// Tool and zoom buttons pass straight through to the geometry tab's handlers.
			GeometryTab.Tool_Click(sender, e);
		}

		/// <summary>
		///  Zooms all.
		/// </summary>
		private void ZoomAll_Click(object sender, RoutedEventArgs e)
		{
			GeometryTab.ZoomAll_Click(sender, e);
		}

		/// <summary>
		///  Shows or hides load labels.
		/// </summary>
		private void ShowLoadLabels_Click(object sender, RoutedEventArgs e)
		{
			// Inverse
			ShowLoadLabels = !ShowLoadLabels;

			// Change all Stages
			foreach (Stage stage in SynevanProject.Current.Stages)
			{
				WelviRelCanvas canvas = GetCanvas(stage);
				if (canvas != null)
				{
					// The flag is applied to every stage, so each canvas regenerates its graph
					// visuals.
					canvas.GenerateVisualsForGraph(true);
					// The result renderer is redrawn only on stages that have results.
					if (canvas.Stage.Result.Count > 0)
					{
						canvas.ResultRenderer.InvalidateVisual();
					}
				}
			}
		}

		/// <summary>
		///  Handle the changing of the current document tab item.
		/// </summary>
		private void TheDocumentPane_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Only a newly selected item matters. An empty selection change is still marked
			// handled below.
			if (e.AddedItems.Count > 0)
			{
				// Document window
				if (e.AddedItems[0] is DocumentContent)
				{
					// The canvas being left has its drag finished, its selection cancelled and its
					// clipboard preview cleared before the stage switches.
					if (e.RemovedItems.Count > 0 && e.RemovedItems[0] is DocumentContent)
					{
						WelviRelCanvas canvas = GetCanvas((e.RemovedItems[0] as DocumentContent).DataContext);
						if (canvas != null)
						{
							FinishDragging(canvas, (DuringDrawing || DuringEditing));
							CancelSelection(canvas);

							canvas.SetClipboardShapes(null);
						}
					}

					// The new document's DataContext is its Stage. Switching to it also refreshes
					// the undo and redo buttons for that stage's history.
					Stage newStage = (e.AddedItems[0] as DocumentContent).DataContext as Stage;
					StageManager.SwitchStage(newStage);
					UpdateUndoRedoButtons();
					// While the paste tool is active, the clipboard shapes move to the new canvas,
					// and its preview stays hidden until it is shown again.
					if (CurrentTool == ETool.Paste)
					{
						WelviRelCanvas canvas = GetCanvas(newStage);
						canvas.ClipboardCanvas.Visibility = Visibility.Hidden;
						canvas.SetClipboardShapes(ClipboardShapes);
					}
				}
				else
				{
					// A dockable tool pane dropped into the document area is taken out and shown
					// as a floating window instead.
					object item = e.AddedItems[0];
					if (item is DockableContent)
					{
						TheDocumentPane.Items.Remove(item);
						(item as DockableContent).ShowAsFloatingWindow(true);
					}
				}
			}
			// The event is always marked handled, so it does not bubble to parent selectors.
			e.Handled = true;
		}

		private void TheDocumentPane_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// The offset is the ratio of the resize-frame border width to the thin border width,
			// both read from system parameters.
			double ResizeFrameVerticalBorderWidthRatio = SystemParameters.ResizeFrameVerticalBorderWidth / SystemParameters.ThinVerticalBorderWidth;

			Point CornerTopRight = TheDocumentPane.TranslatePoint(new Point(TheDocumentPane.ActualWidth, 0), this);
			// The floating toolbar is aligned to the document pane's top-right corner in window
			// coordinates, inset by that ratio.
			FloatingToolbar.Margin = new Thickness(CornerTopRight.X - FloatingToolbar.ActualWidth - ResizeFrameVerticalBorderWidthRatio * 2, CornerTopRight.Y + ResizeFrameVerticalBorderWidthRatio - 2, 0, 0);

			Point CornerTopLeft = TheDocumentPane.TranslatePoint(new Point(0, 0), this);
			// Translating the pane's right edge into the pane's own coordinates gives
			// (ActualWidth, 0). The right margin is therefore the content width minus the pane
			// width: 1200 - 900 = 300.
			Vector MarginRight = new Point(((FrameworkElement)Content).ActualWidth, 0) - TheDocumentPane.TranslatePoint(new Point(TheDocumentPane.ActualWidth, 0), TheDocumentPane);
			// The critical-results panel starts at the pane's top-left corner and spans to the
			// pane's right edge, with a fixed bottom margin.
			CriticalResults.Margin = new Thickness(CornerTopLeft.X, CornerTopLeft.Y, MarginRight.X, 55);
		}

		private void Canvas_Drop(object sender, DragEventArgs e)
		{
			// Only a dragged Material is handled. Other drops pass through unhandled.
			WelviRelCanvas canvas = GetCanvas(sender);
			if (e.Data.GetDataPresent(typeof(Synevan.Data.Material)))
			{
				Point p = e.GetPosition(canvas);
				// The drop position is divided by 1024 in both axes before snap lookup.
				Point p2 = new Point(p.X / 1024, p.Y / 1024);
				Stage ActiveStage = canvas.Stage;
				SynevanShape shape;
				// FindSnapPoint reports the shape at that point through the out parameter. A null
				// shape means the drop missed every shape.
				FindSnapPoint(p2, out shape, canvas, true, true);

				if (shape != null)
				{
					// A session is opened before the material is applied, so the change is
					// recorded in its own undo session.
					ActiveStage.UndoEngine.StartSession();
					// The shape is reselected only when at least one shape actually took the
					// material.
					if (canvas.ApplyMaterialToShapes((e.Data.GetData(typeof(Synevan.Data.Material)) as Synevan.Data.Material), new[] { shape }) > 0)
					{
						CancelSelection(canvas);
						SelectOneShape(shape, false, canvas);
					}
					e.Handled = true;
				}
			}
		}

		#region Cursor mode button handler
		/// <summary>
		///  Handles cursor switching.
		///  
		///  When in reference + offset mode, pressing the button toggles
		///  between reference and offset mode (if absolute input has been
		///  enforced, pressing the button will switch input back to
		///  absolute). On the other hand, when in absolute mode pressing
		///  the button will switch to offset input if and only if a reference
		///  has been taken, otherwise we do not want to switch since the
		///  current CursorModeButton.State property will cause for the
		///  behavior to change in another way.
		/// </summary>
		private void ButtonCursorMode_Click(object sender, RoutedEventArgs e)
		{
			if (CursorEntry.InputType == EInputType.ReferenceOffset)
			{
				CursorEntry.InputType = EInputType.Absolute;
			}
			else if (CursorEntry.InputType == EInputType.Absolute)
			{
				if (CursorEntry.Reference.HasValue && !CursorEntry.EnforceAbsolute)
				{
					CursorEntry.InputType = EInputType.ReferenceOffset;
				}
			}

			// Focus returns to the X field whichever mode results, including when the mode stays
			// the same.
			CursorEntry.FocusX();
		}
		#endregion

		/// <summary>
		/// Mouse button presses and releases in preview give the focused element a LostFocus event
		/// without moving keyboard focus.
		/// </summary>
		private static void MainWindow_PreviewMouseUpDown(object sender, MouseButtonEventArgs e)
		{
			if (Keyboard.FocusedElement != null)
			{
				Keyboard.FocusedElement.RaiseEvent(LostFocusArgs);
			}

			// While the left button is held, right and middle button events are marked handled, so
			// they do not reach other handlers.
			if (Mouse.LeftButton == MouseButtonState.Pressed)
			{
				if (e.ChangedButton == MouseButton.Right ||
					e.ChangedButton == MouseButton.Middle)
				{
					e.Handled = true;
				}
			}
		}
		#endregion
	}
}
