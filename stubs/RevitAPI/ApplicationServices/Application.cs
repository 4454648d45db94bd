// Stand-in for Revit's Application and ControlledApplication (Revit cannot be had here): the session; opens model
// files (see Model/ModelFile.cs) as documents.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        internal ControlledApplication(Application application) { Application = application; }
        internal Application Application { get; }
        public string VersionNumber => Application.VersionNumber;
        public string VersionName => Application.VersionName;
        public string VersionBuild => Application.VersionBuild;
        public string SubVersionNumber => Application.VersionNumber + ".0";
        public string Language => "English_GB";
        public string SharedParametersFilename { get => Application.SharedParametersFilename; set => Application.SharedParametersFilename = value; }
    }

    public class Application
    {
        private readonly List<Document> documents = new List<Document>();

        public Application()
        {
            ControlledApplication = new ControlledApplication(this);
            Create = new Autodesk.Revit.Creation.Application();
        }

        public ControlledApplication ControlledApplication { get; }
        public Autodesk.Revit.Creation.Application Create { get; }
        /// <summary>
        /// Unlike Revit, where the release number is read-only and set by the running release, this
        /// stub gives a fixed value that can be set.
        /// </summary>
        public string VersionNumber { get; set; } = "2024";
        public string VersionName => "Autodesk Revit " + VersionNumber;
        public string VersionBuild => VersionNumber + "0000_0000(x64)";
        public string SubVersionNumber => VersionNumber + ".0";
        public string Username => Environment.UserName;
        public string SharedParametersFilename { get; set; } = "";
        public double ShortCurveTolerance => 1.0 / 304.8 * 0.8;
        public IList<Document> Documents => documents;

        /// <summary>Raised when a transaction commits with posted failures, after its preprocessor.</summary>
        public event EventHandler<Autodesk.Revit.DB.Events.FailuresProcessingEventArgs> FailuresProcessing;

        internal FailureProcessingResult RaiseFailuresProcessing(FailuresAccessor accessor)
        {
            var args = new Autodesk.Revit.DB.Events.FailuresProcessingEventArgs(accessor);
            FailuresProcessing?.Invoke(this, args);
            return args.ProcessingResult;
        }

        /// <summary>Opens a JSON model file as a document.</summary>
        public Document OpenDocumentFile(string path)
        {
            Document doc = Autodesk.Revit.Model.ModelFile.Open(this, path);
            documents.Add(doc);
            return doc;
        }

        /// <summary>The shared-parameter file SharedParametersFilename names, or null when none is set or it is missing.</summary>
        public DefinitionFile OpenSharedParameterFile() =>
            string.IsNullOrEmpty(SharedParametersFilename) || !System.IO.File.Exists(SharedParametersFilename) ? null : new DefinitionFile(SharedParametersFilename);

        /// <summary>
        /// Unlike Revit, this stub ignores the unit system.
        /// </summary>
        public Document NewProjectDocument(UnitSystem unitSystem)
        {
            Document doc = Autodesk.Revit.Model.ModelFile.Empty(this, "");
            documents.Add(doc);
            return doc;
        }
    }
}
