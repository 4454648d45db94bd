/*
 * A single shared failures preprocessor that AttachTo puts on a transaction's failure handling
 * options, so Revit calls PreprocessFailures with the failures that transaction raises. For each
 * message it logs the definition id, description and severity. Errors stay in place. Only the two
 * join-disjoint warnings are deleted, and every other message is left for Revit to handle. The
 * whole batch is appended to a timestamped text file under the temp folder, and the method returns
 * Continue on every path. The class keeps no per-call state, so one instance can serve any number
 * of transactions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.Revit.DB;

namespace RevitAIPlugin.Shared
{
    /// <summary>
    /// Enterprise sheet staging: prefer a preserved warning (e.g. unresolved wall joins) over silent
    /// deletion so Revit does not fail the transaction purely because warnings are non-empty.
    /// Real errors (severity = Error) are never deleted automatically.
    /// </summary>
    public sealed class GalroLiaFailuresPreprocessor : IFailuresPreprocessor
    {
        /// <summary>
        /// The only instance, since the constructor is private; the class has no fields to share,
        /// so reusing it across transactions carries nothing over.
        /// </summary>
        public static readonly GalroLiaFailuresPreprocessor Instance = new GalroLiaFailuresPreprocessor();

        private GalroLiaFailuresPreprocessor()
        {
        }

        /// <summary>
        /// Returns Continue on every path, including a null accessor and an empty message list; no
        /// log file is written in those two early exits.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            if (failuresAccessor == null)
            {
                return FailureProcessingResult.Continue;
            }

            IList<FailureMessageAccessor> msgs = failuresAccessor.GetFailureMessages();
            if (msgs == null || msgs.Count == 0)
            {
                return FailureProcessingResult.Continue;
            }

            StringBuilder preFailureLog = new StringBuilder();
            preFailureLog.AppendLine("GALROLIA FAILURE PREPROCESSOR");
            preFailureLog.AppendLine("-------------------------------");

            for (int i = 0; i < msgs.Count; i++)
            {
                // Null entries are skipped without a log block; every other entry gets Id,
                // Description and Severity lines plus exactly one Action line.
                FailureMessageAccessor m = msgs[i];
                if (m == null)
                {
                    continue;
                }

                FailureSeverity sev = m.GetSeverity();
                FailureDefinitionId fid = m.GetFailureDefinitionId();

                string description = string.Empty;
                // Guarded so a message whose description cannot be read is still logged and
                // classified, with an empty description.
                try
                {
                    description = m.GetDescriptionText() ?? string.Empty;
                }
                catch { }

                // A null definition id logs as an empty value, and IsKnownSafeWarning then treats
                // it as not safe.
                preFailureLog.AppendLine("FailureDefinitionId=" + (fid != null ? fid.Guid.ToString() : string.Empty));
                preFailureLog.AppendLine("Description=" + description);
                preFailureLog.AppendLine("Severity=" + sev);

                if (sev == FailureSeverity.Error)
                {
                    // HARD BLOCK. Never silently delete an error.
                    preFailureLog.AppendLine("Action=PreservedError");
                    continue;
                }

                // Deletion needs both Warning severity and a listed id; if DeleteWarning throws,
                // the outcome is logged as SuppressFailed and the warning stays in the batch.
                if (sev == FailureSeverity.Warning && IsKnownSafeWarning(fid))
                {
                    // Preserve warning in log, then delete quietly if supported.
                    try
                    {
                        failuresAccessor.DeleteWarning(m);
                        preFailureLog.AppendLine("Action=SuppressedAndLogged");
                    }
                    catch
                    {
                        preFailureLog.AppendLine("Action=SuppressFailed");
                    }

                    continue;
                }

                // Also reached by any severity that is neither Error nor Warning, which is
                // labelled as an unknown warning too.
                preFailureLog.AppendLine("Action=PreservedUnknownWarning");
            }

            // Written once, after the loop, so one call produces one timestamped block in the
            // file.
            DurableFailureLogger(preFailureLog.ToString());

            // NEVER return RollBack. NEVER return ProceedWithRollBack.
            return FailureProcessingResult.Continue;
        }

        /// <summary>
        /// True only for JoiningDisjoint and JoiningDisjointWarn; a null id or an exception while
        /// comparing gives false, which keeps the warning.
        /// </summary>
        private static bool IsKnownSafeWarning(FailureDefinitionId fid)
        {
            if (fid == null)
            {
                return false;
            }

            try
            {
                if (fid == global::Autodesk.Revit.DB.BuiltInFailures.JoinElementsFailures.JoiningDisjoint)
                {
                    return true;
                }

                if (fid == global::Autodesk.Revit.DB.BuiltInFailures.JoinElementsFailures.JoiningDisjointWarn)
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Appends to a fixed file in a RevitAIPlugin folder under the user's temp path and creates
        /// the folder on first use; any IO exception is swallowed, so a logging problem does not
        /// interrupt failure processing.
        /// </summary>
        private static void DurableFailureLogger(string message)
        {
            try
            {
                string dir = Path.Combine(Path.GetTempPath(), "RevitAIPlugin");
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                File.AppendAllText(Path.Combine(dir, "GalroLiaFailuresPreprocessor.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + message + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Reads the options, sets this preprocessor on them, and writes them back to the
        /// transaction; a null transaction or a throwing call leaves the transaction as it was.
        /// </summary>
        public static void AttachTo(Transaction t)
        {
            if (t == null)
            {
                return;
            }

            try
            {
                FailureHandlingOptions opts = t.GetFailureHandlingOptions();
                opts.SetFailuresPreprocessor(Instance);
                t.SetFailureHandlingOptions(opts);
            }
            catch
            {
                // Ignore if options not available.
            }
        }
    }
}
