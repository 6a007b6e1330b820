/*
 * The window's partial logic handles the canvas context menu, typed cursor coordinates, project
 * and stage UI setup and teardown, canvas lookup from event senders, and bitmap export.
 * UpdateContextMenu rebuilds the menu from SelectedObjects and attaches ContextMenu_AddFeature or
 * ContextMenu_RemoveFeature to the items it creates. Both handlers start an undo session on the
 * current canvas's stage, change features on every selected shape and then refresh the property
 * grid. InitializeProjectUI first runs CleanProjectUI, and InitializeStageUI then builds one
 * document tab, one results ribbon tab and the mouse wiring for each stage. GetCanvas maps menus,
 * containers, stages and stage results back to the WelviRelCanvas that owns them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xaml;
using AvalonDock;
using System.Windows.Controls.Ribbon;
using netDxf;
using Synevan.Analysis;
using WelviRel.Analysis;
using Synevan.App;
using Synevan.Data;
using ZalmeRel;
using Synevan.Localize;
using Synevan.Numeric;
using Synevan.Parameters;
using Synevan.Shapes;
using Synevan.Shared;
using WelviRel.Data;
using WpfAnimatedGif;
using IO = System.IO;
using Window = System.Windows.Controls.Ribbon.RibbonWindow;
using Numeric = Synevan.Numeric;

namespace WelviRel.GUI
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public sealed partial class MainWindow
  {
    /// <summary>
    /// The CommandParameter is the FeatureReference set by UpdateContextMenu, and the hard cast
    /// assumes nothing else is attached; nothing happens with an empty selection or no current
    /// canvas.
    /// </summary>
    private void ContextMenu_AddFeature(object sender, RoutedEventArgs e)
    {
      if (sender is MenuItem && SelectedObjects.Count > 0)
      {
        var param = (FeatureReference)(sender as MenuItem).CommandParameter;
        var canvas = this.CurrentCanvas;
        if (canvas != null)
        {
          // The undo session is started once, before the loop adds the feature to every selected
          // shape.
          canvas.Stage.UndoEngine.StartSession();
          foreach (var shape in SelectedObjects)
            canvas.AddFeature(shape, param.TypeOfFeature, param.SubType);
          ThePropertyTab.UpdatePGSelectedObject();
        }
      }
    }

    /// <summary>
    /// The CommandParameter is the feature Type that UpdateContextMenu put on the item; any other
    /// parameter gives null, and the handler then does nothing.
    /// </summary>
    private void ContextMenu_RemoveFeature(object sender, RoutedEventArgs e)
    {
      // remove all listed features
      if (sender is MenuItem && SelectedObjects.Count > 0)
      {
        var theType = (sender as MenuItem).CommandParameter as Type;
        var canvas = CurrentCanvas;
        if (canvas != null && theType != null)
        {
          canvas.Stage.UndoEngine.StartSession();
          var shapesToRemove = new List<SynevanShape>();
          foreach (var shape in SelectedObjects)
          {
            // Indexing by type relies on the remove menu listing only feature types that are
            // attached to every selected shape.
            var feature = shape.Features[theType] as SynevanFeature;
            canvas.RemoveFeature(shape, feature);

            // A pure result node loses its reason to exist once no SynevanFeature other than a
            // ResultPoint is left, so it is queued for deletion; a node that still carries, for
            // example, a load stays.
            if (shape is Node && theType == typeof(ResultPoint) && (shape as Node).IsPureResultNode())
              if (shape.Features.Count(f => f.Value is SynevanFeature && !(f.Value is ResultPoint)) == 0)
                shapesToRemove.Add(shape);

            // A connector node that loses its FixedEndAnchor is queued when nothing else holds it:
            // no edges for a plain node, or exactly one edge for a mid node.
            if (shape is Node && theType == typeof(FixedEndAnchor) && (shape as Node).IsConnector)
              if ((shape as Node).Edges.Count == ((shape as Node).IsMidNode() ? 1 : 0))
                shapesToRemove.Add(shape);
          }
          // Remove any floating anchors
          canvas.DeleteShapes(shapesToRemove);
          // The selection is cleared when any deleted shape was in it, so the following property
          // grid update does not show removed shapes.
          if (shapesToRemove.Any(sh => SelectedObjects.Contains(sh)))
            SelectedObjects.Clear();
          ThePropertyTab.UpdatePGSelectedObject();
        }
      }
    }

    /// <summary>
    /// The menu is rebuilt from scratch on each call, and an empty selection leaves it with no
    /// items.
    /// </summary>
    private void UpdateContextMenu()
    {
      TheContextMenu.Items.Clear();
      if (SelectedObjects.Count == 0)
        return;

      // When any selected edge is a connector, only the copy, move, scale, rotate and delete items
      // are offered, and the return below skips building the feature submenus.
      var numConnectors = SelectedObjects.Count(o => o is Edge && (o as Edge).IsConnector);
      if (numConnectors == 0) // no connectors selected
      {
        TheContextMenu.Items.Add(ContextAddFeature);
        TheContextMenu.Items.Add(ContextRemoveFeature);
        TheContextMenu.Items.Add(new Separator());
        TheContextMenu.Items.Add(ContextPasteShapes);
      }
      // Special cases
      TheContextMenu.Items.Add(ContextCopyShapes);
      TheContextMenu.Items.Add(ContextMoveShapes);
      TheContextMenu.Items.Add(ContextScaleShapes);
      TheContextMenu.Items.Add(ContextRotateShapes);
      TheContextMenu.Items.Add(ContextDeleteShapes);

      if (numConnectors > 0)
        return;

      // Make a complete list of features that are attached to the selected items
      var featureStats = new Dictionary<Type, int>();
      var shapeTypes = new HashSet<Type>();
      foreach (var shape in SelectedObjects)
      {
        shapeTypes.Add(shape.GetType());
        foreach (var feature in shape.Features)
        {
          // Counts how many selected shapes carry each feature type; with three shapes selected, a
          // type on all three ends at 3 and a type on two ends at 2.
          featureStats[feature.Key] = featureStats.ContainsKey(feature.Key) ? featureStats[feature.Key] + 1 : 1;
        }
      }

      // Only types whose count equals the selection size, meaning they sit on every selected
      // shape, are kept; in the example above only the type counted 3 qualifies.
      var attachedFeatures = featureStats.Where(fc => fc.Value == SelectedObjects.Count)
        .Select(kvp => kvp.Key).ToArray();

      ContextRemoveFeature.Items.Clear();
      foreach (var feature in attachedFeatures)
      {
        // Only SynevanFeature subclasses get a remove item; the header is the localized
        // description when the attribute exists, otherwise the type name, and both pass through
        // FilterDisplayName.
        if (feature.IsSubclassOf(typeof(SynevanFeature)))
        {
          var desc = feature.FirstAttribute<LocalizedDescriptionAttribute>();

          string fName = SynevanProperty.FilterDisplayName(desc != null ? desc.Description : feature.Name);
          var mtemp = new MenuItem { Header = fName, CommandParameter = feature };
          mtemp.Click += ContextMenu_RemoveFeature;
          ContextRemoveFeature.Items.Add(mtemp);
        }
      }

      // An empty remove submenu is disabled rather than hidden.
      ContextRemoveFeature.IsEnabled = ContextRemoveFeature.Items.Count > 0;

      // Find features that can be attached to all
      // populate the addFeature context menu item
      var featuresToPutIn = new HashSet<Type>();
      ContextAddFeature.Items.Clear();
      // The add submenu is filled only when every selected shape has the same runtime type; a
      // mixed selection leaves it empty and therefore disabled.
      if (shapeTypes.Count == 1)
      {
        var shapeType = shapeTypes.First();
        // Candidates are the types in the assembly that defines Load that are assignable to
        // SynevanFeature; types already on all shapes are skipped, and the rest are kept only if
        // an AssociatedShapeAttribute names exactly this shape type.
        var features = Assembly.GetAssembly(typeof(Load)).GetTypes().Where(t => typeof(SynevanFeature).IsAssignableFrom(t));
        foreach (var feature in features.ToArray())
        {
          if (attachedFeatures.Contains(feature))
            continue;

          var assocShapes = feature.GetCustomAttributes(typeof(AssociatedShapeAttribute), false).OfType<AssociatedShapeAttribute>().ToList();
          if (assocShapes.Find(a => a.ShapeType == shapeType) != null)
            featuresToPutIn.Add(feature);
        }


        // Maps a feature type to its header item, so all sub-typed references of one feature share
        // a single submenu headed by the type name.
        var groupSubmenu = new Dictionary<Type, MenuItem>();

        // Go through the features (known to the GUI at this point)
        foreach (var tab in FeaturesTab.FeatureGroups)
        {
          // Menu order follows the buttons in FeaturesTab.FeatureGroups, and a candidate feature
          // with no button there never gets a menu item.
          foreach (var item in tab.Items)
          {
            // Get the feature from the item
            var feature = (item as ButtonBase).CommandParameter as FeatureReference;

            // If we are unable to cast off null, then we've got an issue
            if (feature == null)
              continue;

            // If the feature can't be assigned to the current shape type, skip!
            if (!featuresToPutIn.Contains(feature.TypeOfFeature))
              continue;

            // Create the menu option
            var mitem = new MenuItem { Header = SynevanProperty.FilterDisplayName(feature.DisplayName), CommandParameter = feature };
            mitem.Click += ContextMenu_AddFeature;

            // Check so that we are hundred percent right
            if (feature.SubType != null)
            {
              // This feature has a subfeature tied to it
              // we need to chain this into a submenu context menu item
              MenuItem headerItem;
              if (!groupSubmenu.TryGetValue(feature.TypeOfFeature, out headerItem))
              {
                // The header is created and added to the add menu the first time a sub-typed
                // reference of that feature is met; later ones reuse it.
                headerItem = groupSubmenu[feature.TypeOfFeature] = new MenuItem
                {
                  Header = feature.TypeOfFeature.Name,
                };

                // This happens only once per group
                ContextAddFeature.Items.Add(headerItem);
              }

              // Add the stub item to the submenu
              headerItem.Items.Add(mitem);
            }
            else
            {
              // No submenu of any kind, just add the context menu item
              ContextAddFeature.Items.Add(mitem);
            }
          }
        }
      }
      ContextAddFeature.IsEnabled = ContextAddFeature.Items.Count > 0;
    }

    #region Event handlers

    /// <summary>
    /// Each field is parsed with the invariant culture and Float style, so text such as "1,5" fails
    /// to parse and counts as 0.
    /// </summary>
    private void CursorEntry_TextChanged(object sender, RoutedEventArgs e)
    {
      double x = 0, y = 0;

      var canvas = CurrentCanvas;
      // EnforceAbsolute overrides whatever input type is selected and forces absolute handling.
      var absoluteForced = CursorEntry.EnforceAbsolute || CursorEntry.InputType == EInputType.Absolute;
      switch (absoluteForced ? EInputType.Absolute : CursorEntry.InputType)
      {
        case EInputType.Absolute:
          {
            CursorEntry.UpdateAbsolutePosition(
              double.TryParse(CursorEntry.TextX.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out x) ? x : 0,
              double.TryParse(CursorEntry.TextY.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out y) ? y : 0);
            break;
          }
        // Typed offsets are added to the reference point, so with reference (10,5) and input "2"
        // and "-1" the cursor goes to (12,4); without a reference nothing is updated, and an
        // unparsable field gives coordinate 0 rather than the reference value.
        case EInputType.Delta:
          {
            if (CursorEntry.Reference != null)
              CursorEntry.UpdateAbsolutePosition(
                double.TryParse(CursorEntry.TextX.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out x) ? CursorEntry.Reference.Value.X + x : 0,
                double.TryParse(CursorEntry.TextY.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out y) ? CursorEntry.Reference.Value.Y + y : 0);
            break;
          }
        // The typed distance is always stored as the scalar; the position is set only when a
        // reference and a canvas exist, along the angle DirectionToPoint yields between the mouse
        // and the reference, so angle 0, value 3 and reference (1,1) give (4,1).
        case EInputType.Distance:
          {
            var newValue = double.TryParse(CursorEntry.TextX.Text, NumberStyles.Float, CultureInfo.InvariantCulture,
              out x) ? x : 0;
            CursorEntry.UpdateScalar(newValue);

            // Compensate by angle detection using mouse position
            if (CursorEntry.Reference != null && canvas != null)
            {
              Point mousePos = Mouse.GetPosition(canvas);
              var angle = mousePos.DirectionToPoint(CursorEntry.Reference.Value);
              CursorEntry.UpdateAbsolutePosition(
                CursorEntry.Reference.Value.X + Math.Cos(angle) * newValue,
                CursorEntry.Reference.Value.Y + Math.Sin(angle) * newValue);
            }
            break;
          }
        case EInputType.Scale:
          {
            var newValue = double.TryParse(CursorEntry.TextX.Text, NumberStyles.Float, CultureInfo.InvariantCulture,
              out x) ? x : 0;
            CursorEntry.UpdateScalar(newValue);

            // Compensate by angle detection using mouse position
            if (CursorEntry.Reference != null && canvas != null)
            {
              Point mousePos = Mouse.GetPosition(canvas);
              var angle = mousePos.DirectionToPoint(CursorEntry.Reference.Value);

              // Compensate distance with current scale factor on canvas
              double distance = newValue / canvas.ScaledZoomFactor / 1024 * ScaleDistance;
              CursorEntry.UpdateAbsolutePosition(
                CursorEntry.Reference.Value.X + Math.Cos(angle) * distance,
                CursorEntry.Reference.Value.Y + Math.Sin(angle) * distance);
            }
            break;
          }
        // The typed angle goes through ToRadians and the radius is the current mouse distance from
        // the reference, so 90 with distance 5 around (0,0) places the point at about (0,5).
        case EInputType.Angle:
          {
            var angle = double.TryParse(CursorEntry.TextX.Text, NumberStyles.Float, CultureInfo.InvariantCulture,
              out x) ? x : 0;
            CursorEntry.UpdateScalar(angle);

            // Compensate by angle detection using the reference point
            if (CursorEntry.Reference != null && canvas != null)
            {
              var pos = Mouse.GetPosition(canvas);
              double inRad = angle.ToRadians();

              // Compensate distance with current mouse position
              var distance = pos.DistanceToPoint(CursorEntry.Reference.Value);
              CursorEntry.UpdateAbsolutePosition(
                CursorEntry.Reference.Value.X + Math.Cos(inRad) * distance,
                CursorEntry.Reference.Value.Y + Math.Sin(inRad) * distance);
            }
            break;
          }
      }
    }

    /// <summary>
    /// Moves both logical and keyboard focus to the content of the item selected in the tool's
    /// pane, so input goes to the newly active tool.
    /// </summary>
    private void ToolTab_OnIsActiveContentChanged(object sender, EventArgs e)
    {
      if (sender is DockableContent)
      {
        var container = (sender as DockableContent).ContainerPane.SelectedItem as ContentControl;
        if (container != null)
        {
          var fe = (FrameworkElement)container.Content;
          fe.Focus();
          Keyboard.Focus(fe);
        }
      }
    }
    #endregion Event handlers

    /// <summary>
    /// Passes an empty argument array and two fixed keys to ExecuteMethod and casts the returned
    /// object to a nullable bool; NoInlining keeps this method from being inlined into its callers.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool? TryActivateLicense() {
      object[] __tmp_arg_array__ = new object[0];
      return (bool?)Sp.Agent.Core.Execution.PermutedExecutionServices2.ExecuteMethod(this, "b5c7218f052e4cfc9e95a21b5316deec", "95C6E28E216D9DDDE081BA7EC6AE1E54", __tmp_arg_array__, null, null);
    }

    // This is a helper function that checks if the provided system.object
    // is a canvas, if it isn't it will search up for the parents returning
    // the canvas
    public WelviRelCanvas GetCanvas(object sender)
    {
      // A WelviRelCanvas is returned directly before the general Canvas branch below gets to walk
      // the logical tree.
      if (sender is WelviRelCanvas)
        return sender as WelviRelCanvas;

      // Fail safe
      if (sender is Canvas)
      {
        UIElement parent = sender as Canvas;
        // Climbs logical parents until a WelviRelCanvas is reached, so the canvas must be an
        // ancestor of the sender.
        while (!(parent is WelviRelCanvas)) 
          parent = (UIElement) LogicalTreeHelper.GetParent(parent);
        return parent as WelviRelCanvas;
      }

      // Document tabs wrap the canvas as the Content of a container, the same layout
      // InitializeStageUI builds.
      if (sender is ContentControl) // AVALONDOCK !!!
        return (sender as ContentControl).Content as WelviRelCanvas;

      if (sender is ContextMenu)
        return GetCanvas((sender as ContextMenu).PlacementTarget);

      // A menu item climbs to its ContextMenu and then resolves through that menu's
      // PlacementTarget.
      if (sender is MenuItem)
      {
        UIElement parent = sender as MenuItem;
        while (!(parent is ContextMenu))
          parent = (UIElement) LogicalTreeHelper.GetParent(parent);

        return GetCanvas(parent);
      }
      if (sender is Stage)
      {
        // Scans the open documents for the canvas whose Stage is this very instance, returning
        // null when no document matches.
        return TheDockingManager.Documents
          .Where(document => document.Content != null)
          .Select(document => ((document.Content as ContentControl).Content as WelviRelCanvas))
          .FirstOrDefault(canvas => canvas.Stage == sender);
      }

      if (sender is StageResults)
      {
        // Same search as for a stage, but it matches the stage's Result object instead.
        return TheDockingManager.Documents
          .Where(document => document.Content != null)
          .Select(document => ((document.Content as ContentControl).Content as WelviRelCanvas))
          .FirstOrDefault(canvas => canvas.Stage.Result == sender);
      }

      return null;
    }

    /// <summary>
    /// Prepare for project opening.
    /// </summary>
    public void CleanProjectUI()
    {
      // Any drag in progress is finished while the current canvas still exists, before the
      // document pane is cleared below.
      var canvas = CurrentCanvas;
      if (canvas != null)
      {
        FinishDragging(canvas, false);
      }
      CurrentTool = ETool.Select;
      MainRibbon.SelectedIndex = 0;

      ThePropertyTab.SelectedObject = null;
      TheDocumentPane.Items.Clear();
      Title = SynevanAppContext.AppName;
      ProgressState = new AnalysisProgressState();
      IsRibbonEnabled = false;

      // Stage manager and settings grid are reset so nothing from the closed project stays bound.
      StageManager.Clean();
      TheSettingsTab.SettingsPropertyGrid.SelectedObject = null;
      // ToList copies the results tabs first, so removing them does not change the collection
      // being enumerated.
      foreach (var tab in MainRibbon.Items.OfType<ResultsRibbonTab>().ToList())
        MainRibbon.Items.Remove(tab);
    }

    /// <summary>
    /// Initialize after project was opened, setting corresponding headers back
    /// </summary>
    public void InitializeProjectUI()
    {
      // Cleaning first removes leftovers from a previous project; the ribbon is then re-enabled
      // after CleanProjectUI switched it off.
      CleanProjectUI();
      IsRibbonEnabled = true;
      GeometryTab.ShowImageButton.Visibility = Visibility.Hidden;
      GeometryTab.ShowImageButton.Height = 0;
      GeometryTab.ShowImage = false;
      StageManager.StageMgrButtons.IsEnabled = true;

      // The stage list is bound to the current project's Stages collection.
      StageManager.ListViewStages.ItemsSource = SynevanProject.Current.Stages;
      TheSettingsTab.SettingsPropertyGrid.SelectedObject = SynevanProject.Current;
      StageManagerTab.ContainerPane.SelectedItem = StageManagerTab;

      MaterialsTab.GenerateMaterialRibbonInfo();

      Title = "[new] - " + SynevanAppContext.AppName;

      TheResizingPanel.Background = SynevanAppContext.Current.AppSettings.ScreenSettings.CanvasBackground;

      // Subscribes to the current project on each call, so a material created later is registered
      // in the materials ribbon.
      SynevanProject.Current.MaterialCreated += (sender, args) => MaterialsTab.RegisterNewMaterial(sender as Material);
    }
    /// <summary>
    /// Adds an initial stage to the current project and add it to the Stage Overview Tab
    /// </summary>
    /// <param name="stage"></param>
    /// <param name="select">Indicates whether to select (activate) the stage after creation</param>
    /// <param name="insertAfter">Tells where the Stage Tab is supposed to be at.</param>
    public void InitializeStageUI(Stage stage, bool select = true, int insertAfter = -1)
    {
      // Get the content control - which includes the canvas
      var container = CreateNewCanvas(stage, SynevanProject.Current.Boundaries.Width,
        SynevanProject.Current.Boundaries.Height);

      // Create the content of document
      var newTab = new DocumentContent
      {
        DataContext = stage,
        Content = container
      };
      // One-way binding keeps the tab title in step with the stage's Name property.
      var bind = new Binding { Mode = BindingMode.OneWay, Source = stage, Path = new PropertyPath("Name") };
      newTab.SetBinding(DocumentContent.TitleProperty, bind);

      StageManager.UpdatePresentationState(stage);

      // Adds the stage tab!
      InitializeStageTab(newTab, select, insertAfter);
      // The container's Content is the canvas; a layout pass is forced before the axis, result
      // view and zoom are set.
      var canvas = (WelviRelCanvas)container.Content;
      canvas.UpdateLayout();

      canvas.TheGrid.ShowAxisOfSymmetry = stage.Dimensionality.Equals(EDimensionality.Axi2D);
      // Stages that already hold results open in the damage view, and the rest open with no result
      // view.
      canvas.ResultView = stage.Result.Count > 0 ? WelviRelCanvas.EResultView.Damage : WelviRelCanvas.EResultView.None;

      canvas.ZoomToFit(ShowResults);

      // The results tab starts hidden; its enabled state follows IsRibbonEnabled and its
      // deformation slider is bound two-way to the window's CollectiveDeformation, so all results
      // tabs share one value.
      var tab = new ResultsRibbonTab(stage, canvas)
      {
        Header = Synevan.Localize.Resources.Apl.Win_Results,
        KeyTip = "R",
        Visibility = Visibility.Hidden,
        FontFamily = MainRibbon.FontFamily
      };

      tab.SetBinding(IsEnabledProperty, new Binding
      {
        Source = this,
        Path = new PropertyPath("IsRibbonEnabled", null)
      });
      tab.DeformationSlider.SetBinding(ResultDeformationSlider.ValueProperty, new Binding
      {
        Source = this,
        Path = new PropertyPath(CollectiveDeformationProperty.Name, null),
        Mode = BindingMode.TwoWay
      });

      tab.InitializeResultRibbon();
      StageManager.AddResultRibbonTab(stage, tab);
      MainRibbon.Items.Add(tab);

      // When selecting the new stage, an active results tab is swapped for the first ribbon tab
      // before the canvas is activated.
      if (select)
      {
        StageManager.SelectInitialStage(stage, ETool.Select);
        if (MainRibbon.SelectedItem is ResultsRibbonTab)
          MainRibbon.SelectedIndex = 0;

        UpdateUndoRedoButtons();
        ActivateStageCanvas(stage);

      }

      // Update stage manager as soon as the stage has changes its saved state
      stage.PropertyChanged += StageManager.StageOnPropertyChanged;

      // event handler to properly deal with cursor
      canvas.MouseMove += CursorMouseMove;
      // The same handlers sit on the canvas and its container; bubbling events such as MouseMove
      // raised on the canvas also reach the container, so a handler can run once for each.
      canvas.MouseLeave += CursorMouseLeave;
      canvas.MouseDown += CursorMouseDown;
      canvas.MouseUp += CursorMouseUp;
      canvas.MouseWheel += CursorMouseWheel;
      canvas.Drop += Canvas_Drop;

      container.MouseMove += CursorMouseMove;
      container.MouseLeave += CursorMouseLeave;
      // The container uses PreviewMouseDown, a tunneling event, so it sees presses before the
      // canvas does.
      container.PreviewMouseDown += CursorMouseDown;
      container.MouseUp += CursorMouseUp;
      container.MouseWheel += CursorMouseWheel;
      container.Drop += Canvas_Drop;

      container.SizeChanged += Container_SizeChanged;
    }

    /// <summary>
    /// A null stage, and a loaded stage without results, both show black with the empty-result
    /// text; failure or a stop criterion shows red, and any other run shows green, both with the
    /// stage's critical results; an unloaded stage leaves the status unchanged.
    /// </summary>
    public void UpdateCriticalResults(Stage stage)
    {
      if (stage == null)
      {
        StatusResults.Foreground = Brushes.Black;
        StatusResults.Text = "";
        CriticalResults.Text = Synevan.Localize.Resources.Apl.Win_15;
      }
      else if (stage.IsLoaded)
      {
        if (stage.Result.Count == 0)
        {
          StatusResults.Foreground = Brushes.Black;
          StatusResults.Text = "";
          CriticalResults.Text = Synevan.Localize.Resources.Apl.Win_15;
          return;
        }

        if (stage.RunFlag == ERunFlag.FAILURE || stage.RunFlag == ERunFlag.STOPCRITERIA)
        {
          StatusResults.Foreground = Brushes.Red;
          StatusResults.Text = Synevan.Localize.Resources.Apl.Win_16;
          CriticalResults.Text = stage.CriticalResults();
          return;
        }

        StatusResults.Foreground = Brushes.Green;
        StatusResults.Text = Synevan.Localize.Resources.Apl.Win_17;
        CriticalResults.Text = stage.CriticalResults();
      }
    }


    public static BitmapSource SaveCanvasToBitmap(FrameworkElement surface, FrameworkElement surface2 = null, Action<System.Windows.Media.DrawingContext> customDraw = null, int? height = null)
    {
      // The bitmap size starts from the surface's actual size, and a second surface widens it to
      // the larger of each dimension; 800x600 with a 820x590 second surface gives 820x600.
      var size = new Size(surface.ActualWidth, surface.ActualHeight);

      if (surface2 != null)
      {
        // Some device contexts got bigger margins, size adjustment therefore neccesary
        size = new Size(Math.Max(size.Width, surface2.Width), Math.Max(size.Height, surface2.Height));
      }

      surface.Measure(size);
      surface.Arrange(new Rect(size));

      // The bitmap uses 96 DPI and Pbgra32, and fractional sizes are truncated by the int casts.
      var bitmap = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96, 96, PixelFormats.Pbgra32);

      bitmap.Render(surface);

      // The second surface is laid out at its own Width and Height and drawn over the first.
      if (surface2 != null)
      {
        size = new Size(surface2.Width, surface2.Height);
        surface2.Measure(size);
        surface2.Arrange(new Rect(size));
        bitmap.Render(surface2);
      }

      // Custom drawing is recorded into a DrawingVisual, and the context is closed before
      // rendering so the drawing is committed; it lands on top of both surfaces.
      if (customDraw != null)
      {
        var drawingvisual = new DrawingVisual();
        var context = drawingvisual.RenderOpen();

        customDraw(context);

        context.Close();
        bitmap.Render(drawingvisual);
      }

      // With a height given, the result is resized through ResizeBitmap; otherwise the full-size
      // bitmap is used.
      BitmapSource sbitmap = (height != null) ? ResizeBitmap(bitmap, height.Value) : bitmap;

      var bitmapImage = new BitmapImage();

      // The image is encoded to PNG in memory and decoded with OnLoad, so the pixels are read
      // before the stream is disposed; Freeze then makes it read-only and usable from other
      // threads.
      using (Stream stream = new MemoryStream())
      {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(sbitmap));
        encoder.Save(stream);
        stream.Position = 0;
        bitmapImage.BeginInit();
        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
        bitmapImage.StreamSource = stream;
        bitmapImage.EndInit();
        bitmapImage.Freeze();
      }

      return bitmapImage;
    }
  }
}
