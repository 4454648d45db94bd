/*
 * Holds process-wide state for a ONE CLICK documentation run: the setup choices, whether a run is
 * active, silent mode, and a list of issues that modules record as they work. Begin clears the
 * issues and starts a run, and End stops it; setup and issues stay readable afterward for
 * SnapshotIssues and CountAttentionItems. A command run on its own uses AttachSetup and
 * ClearActive instead, and neither of these disturbs a run started by Begin. Every static member
 * reads or writes the shared fields under s_lock.
 */
using System;
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace RevitAIPlugin.Shared
{
    public static class GalroLiaOneClickContext
    {
        /// <summary>
        /// Info and Skipped are informational only; CountAttentionItems counts just Warning, Failed
        /// and Fatal.
        /// </summary>
        public enum IssueSeverity
        {
            Info,
            Warning,
            Skipped,
            Failed,
            Fatal
        }

        public sealed class Issue
        {
            public IssueSeverity Severity;
            public string Module = "";
            public string Message = "";
        }

        public sealed class SetupChoices
        {
            public bool IncludeSitePlan;

            /// <summary>
            /// This value is derived from RoofOption rather than stored: it is true only when
            /// RoofOption equals "Generate" ignoring case, which is the default.
            /// </summary>
            public bool RoofDocumentationEnabled
            {
                get { return string.Equals(RoofOption, "Generate", StringComparison.OrdinalIgnoreCase); }
            }
            public string SheetStyle = "Standard";
            public ElementId SelectedTitleBlockTypeId = ElementId.InvalidElementId;
            public string TitleBlockLabel = "";
            public List<ElementId> SelectedFloorPlanIds = new List<ElementId>();
            public List<ElementId> SelectedSectionIds = new List<ElementId>();
            public ElementId SelectedSitePlanId = ElementId.InvalidElementId;
            /// <summary>
            /// Readers use the context's DoorWindowCodeMode property, which turns zero or negative
            /// values into 1.
            /// </summary>
            public int DoorWindowCodeMode = 1;
            public bool EnsureSiteGround = true;
            public string RoofOption = "Generate";
            public string FoundationOption = "Existing";
            public ElementId FoundationTypeId = ElementId.InvalidElementId;
            public double FoundationDepthBelowSiteMm = 800.0;
            public bool SpecNotesEnabled = true;
            public string SpecNoteRoof = "GableHip";
            public string SpecNoteFoundation = "Strip";
            public string SpecNoteGround = "Concrete";
            public string SpecNoteUpper = "Suspended";
            public bool ExteriorDimensionsEnabled = true;
            public bool RoomDimensionsEnabled = true;
            public bool DoorDocumentationEnabled = true;
            public bool WindowDocumentationEnabled = true;
            public bool CurtainWallDocumentationEnabled = true;
            public bool SectionDetailEnabled = true;
            public bool GroundSlabDetailEnabled = true;
            public string ElevationStyle = "Standard";
        }

        private static readonly List<Issue> s_issues = new List<Issue>();
        private static readonly object s_lock = new object();
        private static bool s_isActive;
        private static bool s_silentExecution;
        private static SetupChoices s_setup;
        /// <summary>
        /// Marks an activation made by AttachSetup, so ClearActive ends only that kind and leaves a
        /// run started by Begin active.
        /// </summary>
        private static bool s_attached;

        /// <summary>
        /// True between <see cref="Begin"/> and <see cref="End"/>.
        /// </summary>
        public static bool IsActive { get { lock (s_lock) { return s_isActive; } } }

        /// <summary>
        /// True only while a run is active and was started with silentExecution set; activations by
        /// AttachSetup leave the flag unchanged.
        /// </summary>
        public static bool SilentExecution { get { lock (s_lock) { return s_isActive && s_silentExecution; } } }

        /// <summary>
        /// With no setup held, the site plan and title block ids read as InvalidElementId, and
        /// IncludeSitePlan reads as false.
        /// </summary>
        public static ElementId SelectedSitePlanId
        {
            get
            {
                lock (s_lock)
                {
                    return s_setup == null ? ElementId.InvalidElementId : s_setup.SelectedSitePlanId;
                }
            }
        }

        public static bool IncludeSitePlan
        {
            get
            {
                lock (s_lock)
                {
                    return s_setup != null && s_setup.IncludeSitePlan;
                }
            }
        }

        public static ElementId SelectedTitleBlockTypeId
        {
            get
            {
                lock (s_lock)
                {
                    return s_setup == null ? ElementId.InvalidElementId : s_setup.SelectedTitleBlockTypeId;
                }
            }
        }

        /// <summary>
        /// Example: a setup value of 0 or -2 reads as 1, a value of 3 reads as 3, and no setup at
        /// all reads as 1.
        /// </summary>
        public static int DoorWindowCodeMode
        {
            get
            {
                lock (s_lock)
                {
                    if (s_setup == null)
                    {
                        return 1;
                    }

                    return s_setup.DoorWindowCodeMode > 0 ? s_setup.DoorWindowCodeMode : 1;
                }
            }
        }

        /// <summary>
        /// Returns the live object held by the context rather than a copy, so changes made through
        /// it are seen by every later reader; it is null before any Begin or AttachSetup.
        /// </summary>
        public static SetupChoices Setup
        {
            get
            {
                lock (s_lock)
                {
                    return s_setup;
                }
            }
        }

        /// <summary>
        /// A null setup is replaced by defaults, so readers never see null during a run; issues
        /// from an earlier run are discarded here rather than at End.
        /// </summary>
        public static void Begin(SetupChoices setup, bool silentExecution)
        {
            lock (s_lock)
            {
                s_setup = setup ?? new SetupChoices();
                s_silentExecution = silentExecution;
                s_issues.Clear();
                s_isActive = true;
            }
        }

        /// <summary>
        /// Setup and issues stay in place so the caller can still report them after the run.
        /// </summary>
        public static void End()
        {
            lock (s_lock)
            {
                s_isActive = false;
                s_silentExecution = false;
            }
        }

        /// <summary>
        /// A command run on its own attaches its setup for the view it works on and is active until
        /// <see cref="ClearActive"/>; inside a ONE CLICK run the run's own setup stays.
        /// </summary>
        public static void AttachSetup(SetupChoices setup, View view)
        {
            lock (s_lock)
            {
                // Inside an active run the call is ignored: the run keeps its setup and s_attached
                // stays false, so the matching ClearActive will not end the run.
                if (s_isActive)
                {
                    return;
                }

                s_setup = setup ?? new SetupChoices();
                s_isActive = true;
                s_attached = true;
            }
        }

        /// <summary>
        /// Ends what <see cref="AttachSetup"/> attached; an outer ONE CLICK run stays active.
        /// </summary>
        public static void ClearActive()
        {
            lock (s_lock)
            {
                if (!s_attached)
                {
                    return;
                }

                s_attached = false;
                s_isActive = false;
            }
        }

        /// <summary>
        /// Recording does not depend on IsActive, and a null module or message is stored as "".
        /// </summary>
        public static void Record(IssueSeverity severity, string module, string message)
        {
            lock (s_lock)
            {
                s_issues.Add(new Issue
                {
                    Severity = severity,
                    Module = module ?? "",
                    Message = message ?? ""
                });
            }
        }

        public static void RecordInfo(string module, string message)
        {
            Record(IssueSeverity.Info, module, message);
        }

        public static void RecordWarning(string module, string message)
        {
            Record(IssueSeverity.Warning, module, message);
        }

        public static void RecordSkipped(string module, string message)
        {
            Record(IssueSeverity.Skipped, module, message);
        }

        public static void RecordFailed(string module, string message)
        {
            Record(IssueSeverity.Failed, module, message);
        }

        public static void RecordFatal(string module, string message)
        {
            Record(IssueSeverity.Fatal, module, message);
        }

        public static List<Issue> SnapshotIssues()
        {
            lock (s_lock)
            {
                // The list is copied under the lock so callers can iterate it while other code
                // keeps recording; the Issue objects themselves are shared, not copied.
                return new List<Issue>(s_issues);
            }
        }

        public static int CountAttentionItems()
        {
            lock (s_lock)
            {
                int n = 0;
                for (int i = 0; i < s_issues.Count; i++)
                {
                    IssueSeverity s = s_issues[i].Severity;
                    if (s == IssueSeverity.Warning || s == IssueSeverity.Failed || s == IssueSeverity.Fatal)
                    {
                        n++;
                    }
                }

                return n;
            }
        }
    }
}
