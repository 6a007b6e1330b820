using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Synevan.Parameters;
using Synevan.Shared;

namespace Synevan.Data
{
    /// <summary>
    /// A project: materials, project settings, design approaches and the stages.
    /// </summary>
    public class SynevanProject
    {
        #region Static

        /// <summary>Gets or sets the project open in the application.</summary>
        public static SynevanProject Current { get; set; }

        /// <summary>Gets or sets the extension of project files of the running program.</summary>
        public static string DefaultExtension { get; set; }

        /// <summary>Gets or sets the project parameter descriptors.</summary>
        public static SynevanParameters DefaultProjectParameters { get; set; }

        /// <summary>Gets or sets the tracer of user actions on projects.</summary>
        public static ITracer Tracer { get; set; }

        static SynevanProject()
        {
            DefaultExtension = ".g2x";
            DefaultProjectParameters = new SynevanParameters();
            Tracer = new HookerTracer();
        }

        #endregion

        /// <summary>
        /// Creates an empty project with the default project settings.
        /// </summary>
        /// <param name="useDefaults">True to give the settings their default values, false to reset them (values are read afterwards).</param>
        public SynevanProject(bool useDefaults)
        {
            GUID = Guid.NewGuid();
            Filename = string.Empty;
            Title = string.Empty;
            Materials = new MaterialLibrary();
            Stages = new ObservableCollection<Stage>();
            DeferredRead = new Dictionary<string, string>();
            ProjectParameters = new SynevanParameters();
            ProjectParameters.LoadParametersFromTypeDescriptor(DefaultProjectParameters, useDefaults);
            DesignApproaches = new List<DesignApproach>();
            GridSpacing = 1;
        }

        #region Properties

        /// <summary>Gets or sets the unique identifier of the project.</summary>
        public Guid GUID { get; set; }

        /// <summary>Gets or sets the file the project is read from and saved to.</summary>
        public string Filename { get; set; }

        /// <summary>Gets or sets the title of the project.</summary>
        public string Title { get; set; }

        /// <summary>Gets or sets the drawing boundaries.</summary>
        public Rect Boundaries { get; set; }

        /// <summary>Gets or sets the spacing of the drawing grid.</summary>
        public int GridSpacing { get; set; }

        /// <summary>Gets or sets whether the project changed since it was read or saved.</summary>
        public bool IsModified { get; set; }

        /// <summary>Gets the materials by ID.</summary>
        public MaterialLibrary Materials { get; private set; }

        /// <summary>Gets the stages in their order.</summary>
        public ObservableCollection<Stage> Stages { get; private set; }

        /// <summary>Gets the project settings.</summary>
        public SynevanParameters ProjectParameters { get; private set; }

        /// <summary>Gets the design approaches of the project.</summary>
        public List<DesignApproach> DesignApproaches { get; private set; }

        /// <summary>Gets the parts of the project file kept as XML text to be read by the application later (e.g. "PresentationState").</summary>
        public Dictionary<string, string> DeferredRead { get; private set; }

        /// <summary>Gets whether any stage has results.</summary>
        public bool HasResults
        {
            get { return Stages.Any(s => s.Result != null && s.Result.Count > 0); }
        }

        /// <summary>Gets whether results are saved (project setting "SaveResults", Yes when absent).</summary>
        public EYesNo SaveResults
        {
            get { return ProjectParameters.GetValue("SaveResults") is EYesNo ? (EYesNo)ProjectParameters.GetValue("SaveResults") : EYesNo.Yes; }
        }

        /// <summary>Gets where results are saved (project setting "ResultLocation", in the project file when absent).</summary>
        public EResultLocation ResultLocation
        {
            get { return ProjectParameters.GetValue("ResultLocation") is EResultLocation ? (EResultLocation)ProjectParameters.GetValue("ResultLocation") : EResultLocation.Integrated; }
        }

        /// <summary>Gets the file results are saved to when they are kept apart: the project file with the results extension.</summary>
        public string ResultFilename
        {
            get { return Path.ChangeExtension(Path.GetFileName(Filename ?? string.Empty), ".g2r"); }
        }

        /// <summary>Gets the number of digits results are shown with (project setting "DigitsResults"), or null.</summary>
        public int? DigitsResults
        {
            get
            {
                var value = ProjectParameters.GetValue("DigitsResults");
                return value != null ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : (int?)null;
            }
        }

        #endregion

        /// <summary>Occurs when a material is created for the project.</summary>
        public event EventHandler MaterialCreated;

        /// <summary>
        /// Returns the first material of the category (lowest ID), or creates one of the first registered material type of the category.
        /// </summary>
        public Material GetFirstOrNewMaterial(EMaterialCategory category)
        {
            var material = Materials.Values.Where(m => m.Category == category).OrderBy(m => m.ID).FirstOrDefault();
            if (material != null)
                return material;

            var type = MaterialType.Registered.Values.FirstOrDefault(t => t.Category == category) ?? new MaterialType(category.ToString(), category);
            material = new Material { Name = type.Name, Category = category, MaterialTypeName = type };
            material.Parameters.LoadParametersFromTypeDescriptor(type.Parameters, true);
            Materials.Add(material, true);
            IsModified = true;
            var handler = MaterialCreated;
            if (handler != null)
                handler(material, EventArgs.Empty);
            return material;
        }
    }

    /// <summary>
    /// Tracer that passes the traces to the <see cref="Hooker"/> service.
    /// </summary>
    public class HookerTracer : ITracer
    {
        public void Trace(string title, object data)
        {
            Hooker.WriteLine(title, data);
        }

        public void Trace(object data)
        {
            Hooker.Trace(data);
        }

        public void TraceContent(string contentId, string content)
        {
            Hooker.WriteLine(contentId, content);
        }

        public void TraceState(string stateId, string state)
        {
            Hooker.WriteLine(stateId, state);
        }

        public void TraceError(string errorCategoryId, string context, Exception ex)
        {
            Hooker.WriteLine(errorCategoryId, context + ": " + ex);
        }

        public void Sync()
        {
        }
    }
}
