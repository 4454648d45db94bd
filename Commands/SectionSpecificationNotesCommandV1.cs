/*
 * Places numbered construction specification notes (roof, upper floor, ground floor, foundation)
 * in a Revit section view. Each note is a text block in a column left of the crop region with a
 * circled number beside it, and the same number is circled again on the cut element the note
 * describes. Execute checks the license and ExecuteLicensed checks the view before handing off to
 * ExecuteForOneClick and ExecuteOneClickCore. The core builds entries from the setup choices,
 * drops the upper-floor entry when no upper slab resolves, numbers the remaining entries 1..n in
 * kind order and finds a target point for each kind. Then, in one transaction, it deletes earlier
 * blocks and bubbles of those kinds and creates new ones. Roof, ground and foundation targets take
 * the leftmost cut element, the upper slab the lowest one, and a text report, two static counters
 * and one static audit string carry results out of each run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using RevitAIPlugin.Shared.Licensing;

namespace RevitAIPlugin.Commands
{
	/// <summary>
	/// Manual transaction mode lets the command open its own transactions: one to give the section
	/// a work plane and one for all note edits.
	/// </summary>
	[Transaction(TransactionMode.Manual)]
	[Regeneration(RegenerationOption.Manual)]
	public class SectionSpecificationNotesCommandV1 : IExternalCommand
	{
		/// <summary>
		/// The numeric values set the top-to-bottom order of blocks, prompts and numbering, and
		/// serve as the bubble number whenever DisplayNumber is still 0.
		/// </summary>
		private enum SpecKind
		{
			Roof = 1,
			UpperFloor = 2,
			GroundFloor = 3,
			Foundation = 4
		}

		/// <summary>
		/// One requested note. Kind and body are fixed when it is created; DisplayNumber stays 0
		/// until AssignSequentialDisplayNumbers fills it, and deletion matching reads it, so
		/// numbering must come first.
		/// </summary>
		private sealed class SpecEntry
		{
			private readonly SpecKind kind;

			private readonly string body;

			private int displayNumber;

			public SpecEntry(SpecKind kind, string body)
			{
				this.kind = kind;
				this.body = body;
			}

			public SpecKind Kind
			{
				get { return kind; }
			}

			public string Body
			{
				get { return body; }
			}

			public int DisplayNumber
			{
				get { return displayNumber; }
				set { displayNumber = value; }
			}
		}

		/// <summary>
		/// Where a note's marker goes. Point is the marker position, Passed says the target may be
		/// used, ElementIdValue identifies the element, and the remaining fields feed only the
		/// audit report.
		/// </summary>
		private sealed class SectionTarget
		{
			public XYZ Point;

			public long ElementIdValue;

			public string Category = "";

			public bool PhysicalIntersection;

			public long SourceWallId;

			public bool VisibleInSection;

			public bool Passed;

			public string Role = "";

			/// <summary>
			/// Foundation audit text. BuildAutoMarkerPoints copies it into the report.
			/// </summary>
			public string HandoffAudit = "";
		}

		/// <summary>
		/// Names of the three text types this command owns. Lookup also accepts the legacy name
		/// beside each one. Old blocks and bubbles are found by these types' ids, so renaming a
		/// type would stop earlier notes from being replaced.
		/// </summary>
		private const string TextTypeName = "GALROLIA Spec Notes V1 3.25mm";

		private const string TextTypeNameLegacy = "AI Spec Notes V1 3.25mm";

		private const string BubbleTextTypeName = "GALROLIA Spec Bubble Number V1";

		private const string BubbleTextTypeNameLegacy = "AI Spec Bubble Number V1";

		private const string MarkerDigitTextTypeName = "GALROLIA Spec Section Marker Digit V1";

		private const string MarkerDigitTextTypeNameLegacy = "AI Spec Section Marker Digit V1";

		/// <summary>
		/// Text heights in feet, written to TEXT_SIZE of the body and marker-digit types (first)
		/// and of the column bubble type (second).
		/// </summary>
		private const double TextSizeFeet = 0.01066272965879265;

		private const double BubbleTextSizeFeet = 0.011942257217847769;

		/// <summary>
		/// Layout sizes as measured on the printed sheet, in millimetres. PaperMmToModelFeet and
		/// GetBubbleRadiusModelFeet multiply them by the view scale to get model feet.
		/// </summary>
		private const double NoteWidthPaperMm = 65.0;

		private const double NoteGapFromCropPaperMm = 12.0;

		private const double BubbleToTextGapPaperMm = 3.0;

		private const double NoteColumnBubbleDiameterPaperMm = 4.0;

		private const double PickedMarkerDiameterPaperMm = 4.0;

		private const double VerticalBlockGapPaperMm = 8.0;

		/// <summary>
		/// Tolerance, on paper, for matching an old bubble circle's centre and radius when it is
		/// deleted.
		/// </summary>
		private const double ArcMatchTolerancePaperMm = 1.5;

		/// <summary>
		/// Width of the marker digit text in paper feet. It is not scaled by the view and is only
		/// clamped by ClampNoteWidth.
		/// </summary>
		private const double MarkerBubbleWidthPaperFeet = 0.055;

		/// <summary>
		/// Body texts use CRLF between lines; BuildSpecBlockText puts a heading line in front of
		/// them.
		/// </summary>
		private const string RoofGableOrHipText = "Roof covering on 50x50mm purlins @ 600mm c/c fixed to timber trusses.\r\nTimber trusses/rafters to specialist design and engineer's approval.\r\nCeiling finish and insulation to client's/specification requirements.";

		private const string RoofMonoText = "Roof covering on 50x50mm purlins @ 600mm c/c fixed to mono-pitch rafters/trusses.\r\nAll timber members to specialist/engineer's design.\r\nProvide insulation and ceiling finish as specified.";

		private const string SlabGroundConcreteText = "Floor finish on screed over reinforced concrete slab on DPM over compacted hardcore/fill.\r\nConcrete thickness and reinforcement to engineer's specification.";

		private const string SlabSuspendedConcreteText = "Reinforced concrete suspended slab with beams/supports as indicated.\r\nThickness, reinforcement and bearing to engineer's specification.";

		private const string SlabTimberFloorText = "Structural timber joists or engineered timber floor as indicated.\r\nFlooring, acoustic treatment and ceiling finish to client's/specification requirements.";

		private const string FoundationStripText = "Concrete strip footing under load-bearing walls.\r\nFooting size, founding depth and reinforcement to engineer's specification and soil conditions.";

		private const string FoundationPadText = "Isolated reinforced concrete pad footing centered below column/support.\r\nPad size, depth and reinforcement to engineer's specification.";

		private const string FoundationRaftText = "Reinforced concrete raft slab with thickened edge beams as indicated.\r\nConcrete thickness, reinforcement, DPM and sub-base to engineer's specification.";

		/// <summary>
		/// Holds the foundation audit when ResolveFoundationTarget finds no target, because then
		/// there is no SectionTarget to carry it. BuildAutoMarkerPoints prints it once and then
		/// clears it.
		/// </summary>
		private static string LastFoundationNoteHandoffAudit = "";

		/// <summary>
		/// Created and updated counts from the last ExecuteForOneClick run. Both are reset to 0 at
		/// the start of each run and set only on success, so a failed run reads 0.
		/// </summary>
		public static int LastOneClickNotesCreated
		{
			get; private set;
		}

		public static int LastOneClickNotesUpdated
		{
			get; private set;
		}

		/// <summary>
		/// Returns Cancelled with a message when the license gate refuses; otherwise it runs the
		/// licensed path unchanged.
		/// </summary>
		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			if (!GalroLiaLicenseGate.EnsureLicensed(commandData))
			{
				message = "GalroLia is not licensed.";
				return Result.Cancelled;
			}
			return ExecuteLicensed(commandData, ref message, elements);
		}

		/// <summary>
		/// Interactive wrapper around ExecuteForOneClick: it checks the view, builds a setup, and
		/// turns the result into a transient toast or a failure dialog unless execution is silent.
		/// </summary>
		internal Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			Document document = RevitCommandUtils.GetUidoc(commandData).Document;
			View activeView = document.ActiveView;
			// Only a true section is accepted. The ViewType test also turns away other ViewSection
			// views whose type is not Section, such as elevations.
			if (!(activeView is ViewSection viewSection) || activeView.ViewType != ViewType.Section)
			{
				TaskDialog.Show("Section Notes", "Open a section view and run this command again.");
				return Result.Failed;
			}
			// Only SpecNotesEnabled is set here. Which notes are made depends on the SpecNote*
			// choices, which keep whatever SetupChoices holds by default.
			GalroLiaOneClickContext.SetupChoices setupChoices = new GalroLiaOneClickContext.SetupChoices();
			setupChoices.SpecNotesEnabled = true;
			string report;
			Result result = ExecuteForOneClick(document, viewSection, setupChoices, out report);
			// No UI is shown in silent runs. A Cancelled result (nothing selected or nothing
			// eligible) shows nothing either.
			if (!GalroLiaOneClickContext.SilentExecution)
			{
				if (result == Result.Succeeded)
				{
					GalroLiaUi.ShowTransient("Section notes complete");
				}
				else if (result != Result.Cancelled)
				{
					// The step-by-step report is preferred over message, because it names the
					// failure reason.
					GalroLiaUi.ShowFailure("Section Notes", "Could not place specification notes.\n" + (!string.IsNullOrEmpty(report) ? report : (message ?? "")));
				}
			}
			return result;
		}

		/// <summary>
		/// Heading by kind, then CRLF and the body; Foundation, for example, yields "FOUNDATION
		/// CONSTRUCTION:" followed by the body lines. These headings must stay identical to
		/// GetHeadingNeedle, which finds earlier blocks by them.
		/// </summary>
		private static string BuildSpecBlockText(SpecKind kind, string body)
		{
			return ((kind != SpecKind.Roof) ? ((kind != SpecKind.UpperFloor) ? ((kind != SpecKind.GroundFloor) ? "FOUNDATION CONSTRUCTION:" : "GROUND FLOOR / SLAB CONSTRUCTION:") : "UPPER FLOOR / SUSPENDED SLAB CONSTRUCTION:") : "ROOF CONSTRUCTION:") + "\r\n" + body;
		}

		/// <summary>
		/// Heading used to recognise an existing block of a kind. Every kind other than Roof,
		/// UpperFloor and GroundFloor maps to the foundation heading.
		/// </summary>
		private static string GetHeadingNeedle(SpecKind kind)
		{
			if (kind == SpecKind.Roof)
			{
				return "ROOF CONSTRUCTION:";
			}
			if (kind == SpecKind.UpperFloor)
			{
				return "UPPER FLOOR / SUSPENDED SLAB CONSTRUCTION:";
			}
			if (kind != SpecKind.GroundFloor)
			{
				return "FOUNDATION CONSTRUCTION:";
			}
			return "GROUND FLOOR / SLAB CONSTRUCTION:";
		}

		/// <summary>
		/// Paper length to model feet: paperMm × scale / 304.8. At 1:100 the 12 mm crop gap is 1200
		/// / 304.8 ≈ 3.94 ft. When Scale cannot be read, 1:100 is assumed, and Max(1, …) turns a
		/// zero or negative scale into 1.
		/// </summary>
		private static double PaperMmToModelFeet(View view, double paperMm)
		{
			int scale = 100;
			try
			{
				scale = Math.Max(1, view.Scale);
			}
			catch
			{
			}
			return paperMm * scale / 304.8;
		}

		/// <summary>
		/// Removes this command's earlier output for the kinds about to be recreated, so a rerun
		/// replaces notes instead of stacking them. Body blocks are matched by text type and
		/// heading; number texts by type and digit; circles by being near-full arcs centred on a
		/// removed number with the matching radius. replacedBlocks counts deleted body blocks and
		/// replacedMarkers counts deleted marker digits; column bubble numbers and circles are not
		/// counted.
		/// </summary>
		private static void DeleteExistingAiSpecElementsForKinds(Document doc, View view, List<SpecEntry> entries, ElementId bodyTypeId, ElementId bubbleTypeId, ElementId markerDigitTypeId, double noteColumnBubbleRadius, double pickedMarkerRadius, double arcTolModel, ref int replacedBlocks, ref int replacedMarkers)
		{
			if (entries == null || entries.Count == 0)
			{
				return;
			}
			// Only kinds with a non-blank body are included, so an entry with empty text never
			// causes a deletion.
			HashSet<SpecKind> kinds = new HashSet<SpecKind>();
			foreach (SpecEntry entry in entries)
			{
				if (entry != null && !string.IsNullOrWhiteSpace(entry.Body))
				{
					kinds.Add(entry.Kind);
				}
			}
			if (kinds.Count == 0)
			{
				return;
			}
			// Only text notes owned by this view are scanned; notes in other views are untouched.
			List<TextNote> textNotes = (from h in new FilteredElementCollector(doc, view.Id).OfClass(typeof(TextNote)).WhereElementIsNotElementType().Cast<TextNote>()
				where h != null
				select h).ToList();
			List<ElementId> deleteIds = new List<ElementId>();
			List<XYZ> bubbleCenters = new List<XYZ>();
			List<double> bubbleRadii = new List<double>();
			foreach (TextNote note in textNotes)
			{
				ElementId typeId = note.GetTypeId();
				string text = note.Text ?? string.Empty;
				if (typeId == bodyTypeId)
				{
					// The break stops one block from being added twice when more than one heading
					// matches.
					foreach (SpecKind specKind in kinds)
					{
						string headingNeedle = GetHeadingNeedle(specKind);
						if (text.IndexOf(headingNeedle, StringComparison.OrdinalIgnoreCase) >= 0)
						{
							deleteIds.Add(note.Id);
							replacedBlocks++;
							break;
						}
					}
					// Extra match on the fragment "FLOOR / SLAB CONSTRUCTION:". The ground-floor
					// heading contains it but the upper-floor heading does not, so when either
					// floor kind is requested any ground-floor-style block is removed. The
					// Contains check keeps it from being counted twice.
					if ((kinds.Contains(SpecKind.GroundFloor) || kinds.Contains(SpecKind.UpperFloor)) && text.IndexOf("FLOOR / SLAB CONSTRUCTION:", StringComparison.OrdinalIgnoreCase) >= 0 && !deleteIds.Contains(note.Id))
					{
						deleteIds.Add(note.Id);
						replacedBlocks++;
					}
				}
				else if (typeId == bubbleTypeId || typeId == markerDigitTypeId)
				{
					// Digits are mapped to kinds through the new DisplayNumber values, so an old
					// bubble goes when its number now belongs to a requested kind. With Roof = 1
					// and GroundFloor = 2, texts "1" and "2" are removed and a leftover "3" stays.
					string digit = (text ?? string.Empty).Trim();
					if (!TryMatchDisplayDigit(digit, entries, out var kind) || !kinds.Contains(kind))
					{
						continue;
					}
					// Centre and radius are saved so the circle around this number can be found
					// below. Column bubbles and marker bubbles use different radii.
					XYZ textNoteCenter = GetTextNoteCenter(note, view);
					if (textNoteCenter != null)
					{
						bubbleCenters.Add(textNoteCenter);
						bubbleRadii.Add((typeId == bubbleTypeId) ? noteColumnBubbleRadius : pickedMarkerRadius);
					}
					// The text is deleted even when no centre was found; only its circle is then
					// left unmatched.
					deleteIds.Add(note.Id);
					if (typeId == markerDigitTypeId)
					{
						replacedMarkers++;
					}
				}
			}
			if (bubbleCenters.Count > 0)
			{
				List<DetailCurve> detailCurves = new FilteredElementCollector(doc, view.Id).OfClass(typeof(CurveElement)).WhereElementIsNotElementType()
					.OfType<DetailCurve>()
					.ToList();
				for (int i = 0; i < bubbleCenters.Count; i++)
				{
					XYZ center = bubbleCenters[i];
					double radius = bubbleRadii[i];
					foreach (DetailCurve detailCurve in detailCurves)
					{
						// An arc qualifies when it is bound, its length is within max(0.01 ft, 15%
						// of its radius) of 2πr (so only near-full circles pass), and both its
						// centre and its radius lie within arcTolModel of a removed number.
						// Example: at 1:100 the 1.5 mm tolerance is 0.49 ft.
						if (detailCurve == null || deleteIds.Contains(detailCurve.Id) || !(detailCurve.Location is LocationCurve locationCurve) || locationCurve.Curve == null || !(locationCurve.Curve is Arc arc) || !arc.IsBound || Math.Abs(arc.Length - Math.PI * 2.0 * arc.Radius) > Math.Max(0.01, arc.Radius * 0.15) || center.DistanceTo(arc.Center) > arcTolModel || Math.Abs(arc.Radius - radius) > arcTolModel)
						{
							continue;
						}
						deleteIds.Add(detailCurve.Id);
					}
				}
			}
			if (deleteIds.Count <= 0)
			{
				return;
			}
			// A failed delete is ignored and creation still goes ahead.
			try
			{
				doc.Delete(deleteIds);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Finds the kind whose current DisplayNumber equals the parsed digit. Text that is not
		/// numeric, or is below 1, fails. kind is Roof when the result is false, so callers must
		/// check the return value.
		/// </summary>
		private static bool TryMatchDisplayDigit(string digit, List<SpecEntry> entries, out SpecKind kind)
		{
			kind = SpecKind.Roof;
			int result;
			if (!int.TryParse(digit, out result) || result < 1)
			{
				return false;
			}
			if (entries == null)
			{
				return false;
			}
			for (int i = 0; i < entries.Count; i++)
			{
				SpecEntry entry = entries[i];
				if (entry != null && !string.IsNullOrWhiteSpace(entry.Body) && entry.DisplayNumber == result)
				{
					kind = entry.Kind;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Numbers the non-blank entries 1..n in kind order, whatever their order in the list;
		/// blank entries keep their old number. It runs after ApplyUpperSlabRoleEligibility, so
		/// removed kinds leave no gap: Roof, GroundFloor and Foundation become 1, 2, 3.
		/// </summary>
		private static void AssignSequentialDisplayNumbers(List<SpecEntry> entries)
		{
			if (entries == null)
			{
				return;
			}
			List<SpecEntry> numbered = (from e in entries
				where e != null && !string.IsNullOrWhiteSpace(e.Body)
				orderby (int)e.Kind
				select e).ToList();
			for (int i = 0; i < numbered.Count; i++)
			{
				numbered[i].DisplayNumber = i + 1;
			}
		}

		/// <summary>
		/// Uses the insertion point Coord first and the bounding-box centre only if Coord cannot be
		/// read. Returns null when neither works.
		/// </summary>
		private static XYZ GetTextNoteCenter(TextNote tn, View view)
		{
			if (tn == null)
			{
				return null;
			}
			try
			{
				XYZ coord = tn.Coord;
				if (coord != null)
				{
					return coord;
				}
			}
			catch
			{
			}
			try
			{
				BoundingBoxXYZ boundingBox = tn.get_BoundingBox(view);
				if (boundingBox != null)
				{
					return (boundingBox.Min + boundingBox.Max) * 0.5;
				}
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Shifts the whole block (body, number and circle together) along the view's right axis
		/// until the body's right edge sits at uMin − gapModel. The shift can go left or right.
		/// Example: a target of −3.94 ft and a body edge at −2.0 ft give an overlap of 1.94, so the
		/// block moves 1.94 ft left. Nothing moves when the body has no bounding box.
		/// </summary>
		private static void AlignSpecBlockToLeftOfCrop(Document doc, View view, XYZ origin, XYZ right, XYZ up, double uCropMin, double gapModel, TextNote body, TextNote bubbleNumber, DetailCurve bubbleCircle)
		{
			if (body == null)
			{
				return;
			}
			double targetRightU = uCropMin - gapModel;
			double boundingBoxMaxU = GetBoundingBoxMaxU(body.get_BoundingBox(view), origin, right);
			if (!double.IsNaN(boundingBoxMaxU))
			{
				double overlap = boundingBoxMaxU - targetRightU;
				if (!(Math.Abs(overlap) < 1E-09))
				{
					XYZ move = right.Negate() * overlap;
					MoveSpecBlock(doc, body, bubbleNumber, bubbleCircle, move);
					// Regenerates so later bounding-box reads see the moved position.
					try
					{
						doc.Regenerate();
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// Pushes the block down, never up, until its top is at least verticalGapModel below
		/// previousBlockMinV. At 1:100 the 8 mm gap is 2.62 ft. If the block above ends at v = 5.0
		/// the limit is 2.38, so a block whose top is at 3.0 moves down 0.62 ft.
		/// </summary>
		private static void ResolveVerticalOverlapWithNoteAbove(Document doc, View view, XYZ origin, XYZ right, XYZ up, double previousBlockMinV, double verticalGapModel, TextNote body, TextNote bubbleNumber, DetailCurve bubbleCircle)
		{
			if (body != null && !double.IsNaN(previousBlockMinV))
			{
				GetSpecBlockVExtents(view, origin, up, body, bubbleNumber, bubbleCircle, out var _, out var maxV);
				if (!double.IsNaN(maxV))
				{
					double limitV = previousBlockMinV - verticalGapModel;
					if (!(maxV <= limitV))
					{
						double overlap = maxV - limitV;
						XYZ move = up.Negate() * overlap;
						MoveSpecBlock(doc, body, bubbleNumber, bubbleCircle, move);
						try
						{
							doc.Regenerate();
						}
						catch
						{
						}
					}
				}
			}
		}

		/// <summary>
		/// Combined v range of the block's three parts. Both values are NaN when none of the parts
		/// has a bounding box, and callers treat that as unknown.
		/// </summary>
		private static void GetSpecBlockVExtents(View view, XYZ origin, XYZ up, TextNote body, TextNote bubbleNumber, DetailCurve bubbleCircle, out double minV, out double maxV)
		{
			minV = double.MaxValue;
			maxV = double.MinValue;
			ExpandVExtents((body != null) ? body.get_BoundingBox(view) : null, origin, up, ref minV, ref maxV);
			ExpandVExtents((bubbleNumber != null) ? bubbleNumber.get_BoundingBox(view) : null, origin, up, ref minV, ref maxV);
			ExpandVExtents((bubbleCircle != null) ? bubbleCircle.get_BoundingBox(view) : null, origin, up, ref minV, ref maxV);
			if (minV == double.MaxValue || maxV == double.MinValue)
			{
				minV = double.NaN;
				maxV = double.NaN;
			}
		}

		/// <summary>
		/// Widens minV and maxV with the eight box corners. Each corner first goes through the
		/// box's own transform, then is projected on up from origin.
		/// </summary>
		private static void ExpandVExtents(BoundingBoxXYZ bb, XYZ origin, XYZ up, ref double minV, ref double maxV)
		{
			if (bb == null)
			{
				return;
			}
			Transform transform = bb.Transform ?? Transform.Identity;
			foreach (XYZ corner in new XYZ[8]
			{
				new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z),
				new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
				new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
				new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z),
				new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z),
				new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
				new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z),
				new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z)
			})
			{
				double v = (transform.OfPoint(corner) - origin).DotProduct(up);
				if (v < minV)
				{
					minV = v;
				}
				if (v > maxV)
				{
					maxV = v;
				}
			}
		}

		/// <summary>
		/// Moves up to three elements as one set by the same vector. Moves shorter than 1e-12 ft
		/// are skipped, and API failures are ignored.
		/// </summary>
		private static void MoveSpecBlock(Document doc, TextNote body, TextNote bubbleNumber, DetailCurve bubbleCircle, XYZ move)
		{
			if (move == null || move.GetLength() < 1E-12)
			{
				return;
			}
			try
			{
				List<ElementId> ids = new List<ElementId>();
				if (body != null)
				{
					ids.Add(body.Id);
				}
				if (bubbleNumber != null)
				{
					ids.Add(bubbleNumber.Id);
				}
				if (bubbleCircle != null)
				{
					ids.Add(bubbleCircle.Id);
				}
				if (ids.Count > 0)
				{
					ElementTransformUtils.MoveElements(doc, ids, move);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Draws the circle as an arc in the view plane, with right and up as its axes, and applies
		/// the line style only when a valid id was resolved. Returns null on any failure, so the
		/// caller can still count a marker whose number text was made.
		/// </summary>
		private static DetailCurve TryCreateCircleDetailCurve(Document doc, View view, XYZ center, double radius, XYZ right, XYZ up, ElementId lineStyleId)
		{
			try
			{
				XYZ xAxis = right.Normalize();
				XYZ yAxis = up.Normalize();
				double endAngle = 6.282185307179586;
				Arc arc = Arc.Create(center, radius, 0.0, endAngle, xAxis, yAxis);
				DetailCurve detailCurve = doc.Create.NewDetailCurve(view, arc);
				if (detailCurve != null && lineStyleId != null && lineStyleId != ElementId.InvalidElementId)
				{
					try
					{
						GraphicsStyle lineStyle = doc.GetElement(lineStyleId) as GraphicsStyle;
						if (lineStyle != null)
						{
							detailCurve.LineStyle = lineStyle;
						}
					}
					catch
					{
					}
				}
				return detailCurve;
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Text centred horizontally and vertically on the bubble centre. widthPaper is the note
		/// width in paper feet. An empty digit or a failed creation returns null.
		/// </summary>
		private static TextNote TryCreateBubbleNumberText(Document doc, View view, XYZ center, string digit, ElementId bubbleTypeId, double widthPaper)
		{
			if (string.IsNullOrEmpty(digit))
			{
				return null;
			}
			try
			{
				TextNoteOptions options = new TextNoteOptions(bubbleTypeId);
				options.HorizontalAlignment = HorizontalTextAlignment.Center;
				options.VerticalAlignment = VerticalTextAlignment.Middle;
				options.Rotation = 0.0;
				return TextNote.Create(doc, view.Id, center, widthPaper, digit, options);
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// Sets the bubble type's font to Arial Black unless the font name already contains "Black"
		/// or "Bold", so a repeat run leaves it unchanged. Read-only or non-string font parameters
		/// are left alone.
		/// </summary>
		private static void TryMakeBoldishFont(TextNoteType t)
		{
			if (t == null)
			{
				return;
			}
			try
			{
				Parameter fontParam = t.get_Parameter(BuiltInParameter.TEXT_FONT);
				if (fontParam != null && !fontParam.IsReadOnly && fontParam.StorageType == StorageType.String)
				{
					string font = fontParam.AsString() ?? string.Empty;
					if (font.IndexOf("Black", StringComparison.OrdinalIgnoreCase) < 0 && font.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) < 0)
					{
						fontParam.Set("Arial Black");
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Searches graphics styles whose category name contains "Line". It takes the first exact
		/// "Medium Lines" match, then any name containing "Medium", then the first style found. It
		/// returns InvalidElementId when none exists, and TryCreateCircleDetailCurve then keeps the
		/// default style.
		/// </summary>
		private static ElementId ResolveMediumLineStyleIdForDetailCurves(Document doc)
		{
			List<GraphicsStyle> lineStyles = (from e in new FilteredElementCollector(doc).OfClass(typeof(GraphicsStyle)).Cast<GraphicsStyle>()
				where e != null && e.Category != null && (e.Category.Name ?? string.Empty).IndexOf("Line", StringComparison.OrdinalIgnoreCase) >= 0
				select e).ToList();
			foreach (GraphicsStyle style in lineStyles)
			{
				if (string.Equals(style.Name ?? string.Empty, "Medium Lines", StringComparison.OrdinalIgnoreCase))
				{
					return style.Id;
				}
			}
			foreach (GraphicsStyle style in lineStyles)
			{
				if ((style.Name ?? string.Empty).IndexOf("Medium", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return style.Id;
				}
			}
			GraphicsStyle first = lineStyles.FirstOrDefault();
			if (first == null)
			{
				return ElementId.InvalidElementId;
			}
			return first.Id;
		}

		/// <summary>
		/// Interactive choice of notes through four dialogs, shown in the order roof, foundation,
		/// upper floor, ground floor. A null result from any dialog means Cancel and ends with
		/// false; an empty string means "no note" and adds nothing. Entries are appended in kind
		/// order whatever the dialog order.
		/// </summary>
		private static bool TryPickSpecificationEntries(out List<SpecEntry> entries)
		{
			entries = new List<SpecEntry>();
			string roofText = PickRoofBlock();
			if (roofText == null)
			{
				return false;
			}
			string foundationText = PickFoundationBlock();
			if (foundationText == null)
			{
				return false;
			}
			string upperFloorText = PickUpperFloorBlock();
			if (upperFloorText == null)
			{
				return false;
			}
			string groundFloorText = PickGroundFloorBlock();
			if (groundFloorText == null)
			{
				return false;
			}
			if (!string.IsNullOrEmpty(roofText))
			{
				entries.Add(new SpecEntry(SpecKind.Roof, roofText));
			}
			if (!string.IsNullOrEmpty(upperFloorText))
			{
				entries.Add(new SpecEntry(SpecKind.UpperFloor, upperFloorText));
			}
			if (!string.IsNullOrEmpty(groundFloorText))
			{
				entries.Add(new SpecEntry(SpecKind.GroundFloor, groundFloorText));
			}
			if (!string.IsNullOrEmpty(foundationText))
			{
				entries.Add(new SpecEntry(SpecKind.Foundation, foundationText));
			}
			return true;
		}

		/// <summary>
		/// Gives the section a sketch plane through its origin, normal to its view direction, when
		/// it has none. It runs its own transaction, so it must be called while no other
		/// transaction is open; ExecuteOneClickCore calls it before starting its main transaction.
		/// </summary>
		private static bool EnsureSectionWorkPlaneForPicking(Document doc, ViewSection view, out string failureReason)
		{
			failureReason = string.Empty;
			if (doc == null || view == null)
			{
				failureReason = "Document or section view is null.";
				return false;
			}
			try
			{
				if (view.SketchPlane != null)
				{
					return true;
				}
				using (Transaction transaction = new Transaction(doc, "Spec Notes — Ensure section work plane"))
				{
					transaction.Start();
					Plane plane = Plane.CreateByNormalAndOrigin(view.ViewDirection, view.Origin);
					SketchPlane sketchPlane = SketchPlane.Create(doc, plane);
					view.SketchPlane = sketchPlane;
					try
					{
						doc.Regenerate();
					}
					catch
					{
					}
					transaction.Commit();
				}
				// Re-reads the property to confirm the assignment took effect after commit.
				if (view.SketchPlane == null)
				{
					failureReason = "SketchPlane remained unset after create.";
					return false;
				}
				return true;
			}
			catch (Exception ex)
			{
				failureReason = ex.GetType().Name + ": " + ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Asks for one point per non-blank entry in kind order, labelling each prompt with the
		/// entry's DisplayNumber, so numbering must be done first. Pressing Escape ends the whole
		/// pick with false and a null dictionary. An invalid-operation error shows the message and
		/// also returns false.
		/// </summary>
		private static bool TryPickMarkerPoints(UIDocument uidoc, List<SpecEntry> entries, out Dictionary<SpecKind, XYZ> pickedByKind)
		{
			pickedByKind = new Dictionary<SpecKind, XYZ>();
			if (entries == null || entries.Count == 0)
			{
				return true;
			}
			try
			{
				IOrderedEnumerable<SpecEntry> orderedEnumerable = from e in entries
					where e != null && !string.IsNullOrWhiteSpace(e.Body)
					orderby (int)e.Kind
					select e;
				foreach (SpecEntry entry in orderedEnumerable.ToList())
				{
					string promptText;
					if (entry.Kind == SpecKind.Roof)
					{
						promptText = "Roof";
					}
					else if (entry.Kind == SpecKind.UpperFloor)
					{
						promptText = "Upper floor / suspended slab";
					}
					else if (entry.Kind == SpecKind.GroundFloor)
					{
						promptText = "Ground floor / slab";
					}
					else
					{
						promptText = "Foundation";
					}
					string promptText2 = "Pick location for marker " + entry.DisplayNumber.ToString() + ": " + promptText;
					XYZ point = uidoc.Selection.PickPoint(promptText2);
					pickedByKind[entry.Kind] = point;
				}
				return true;
			}
			catch (Autodesk.Revit.Exceptions.OperationCanceledException)
			{
				pickedByKind = null;
				return false;
			}
			catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
			{
				pickedByKind = null;
				TaskDialog.Show("Spec Notes", "Could not pick a marker point in this section.\n" + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Gable and hip share one text. Any result that is not Cancel or a known link returns an
		/// empty string, meaning no roof note.
		/// </summary>
		private static string PickRoofBlock()
		{
			TaskDialog dialog = new TaskDialog("Spec Notes — Roof");
			dialog.MainInstruction = "Roof type";
			dialog.MainContent = "Choose the roof specification note to add (or none).";
			dialog.CommonButtons = TaskDialogCommonButtons.Cancel;
			dialog.DefaultButton = TaskDialogResult.Cancel;
			dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Gable timber truss roof");
			dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Mono-pitch timber roof");
			dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Hip timber truss roof");
			dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink4, "No roof note");
			TaskDialogResult choice = dialog.Show();
			if (choice == TaskDialogResult.Cancel)
			{
				return null;
			}
			if (choice == TaskDialogResult.CommandLink4)
			{
				return string.Empty;
			}
			if (choice == TaskDialogResult.CommandLink1 || choice == TaskDialogResult.CommandLink3)
			{
				return RoofGableOrHipText;
			}
			if (choice == TaskDialogResult.CommandLink2)
			{
				return RoofMonoText;
			}
			return string.Empty;
		}

		/// <summary>
		/// Cancel returns null to abort; "No foundation note" and unknown results return an empty
		/// string.
		/// </summary>
		private static string PickFoundationBlock()
		{
			TaskDialog dialog = new TaskDialog("Spec Notes — Foundation");
			dialog.MainInstruction = "Foundation type";
			dialog.MainContent = "Choose the foundation specification note to add (or none).";
			dialog.CommonButtons = TaskDialogCommonButtons.Cancel;
			dialog.DefaultButton = TaskDialogResult.Cancel;
			dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Strip foundation");
			dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Pad foundation");
			dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Raft foundation");
			dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink4, "No foundation note");
			TaskDialogResult choice = dialog.Show();
			if (choice == TaskDialogResult.Cancel)
			{
				return null;
			}
			if (choice == TaskDialogResult.CommandLink4)
			{
				return string.Empty;
			}
			if (choice == TaskDialogResult.CommandLink1)
			{
				return FoundationStripText;
			}
			if (choice == TaskDialogResult.CommandLink2)
			{
				return FoundationPadText;
			}
			if (choice == TaskDialogResult.CommandLink3)
			{
				return FoundationRaftText;
			}
			return string.Empty;
		}

		/// <summary>
		/// Only one ground option exists. Cancel returns null and everything else except the slab
		/// link returns empty.
		/// </summary>
		private static string PickGroundFloorBlock()
		{
			TaskDialog dialog = new TaskDialog("Spec Notes — Ground Floor / Ground Slab");
			dialog.MainInstruction = "Ground floor / ground slab";
			dialog.MainContent = "Choose the ground-bearing slab note (or none).";
			dialog.CommonButtons = TaskDialogCommonButtons.Cancel;
			dialog.DefaultButton = TaskDialogResult.Cancel;
			dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Ground concrete slab");
			dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "No ground-floor slab note");
			TaskDialogResult choice = dialog.Show();
			if (choice == TaskDialogResult.Cancel)
			{
				return null;
			}
			if (choice == TaskDialogResult.CommandLink2)
			{
				return string.Empty;
			}
			if (choice == TaskDialogResult.CommandLink1)
			{
				return SlabGroundConcreteText;
			}
			return string.Empty;
		}

		/// <summary>
		/// Cancel returns null. The two links map to the suspended concrete or timber text, and
		/// anything else returns empty.
		/// </summary>
		private static string PickUpperFloorBlock()
		{
			TaskDialog dialog = new TaskDialog("Spec Notes — Upper Floor / Suspended Floor");
			dialog.MainInstruction = "Upper floor / suspended floor";
			dialog.MainContent = "Choose the typical Level 2+ / suspended floor construction note (or none).";
			dialog.CommonButtons = TaskDialogCommonButtons.Cancel;
			dialog.DefaultButton = TaskDialogResult.Cancel;
			dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Suspended concrete slab");
			dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Timber floor");
			dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "No upper-floor note");
			TaskDialogResult choice = dialog.Show();
			if (choice == TaskDialogResult.Cancel)
			{
				return null;
			}
			if (choice == TaskDialogResult.CommandLink3)
			{
				return string.Empty;
			}
			if (choice == TaskDialogResult.CommandLink1)
			{
				return SlabSuspendedConcreteText;
			}
			if (choice == TaskDialogResult.CommandLink2)
			{
				return SlabTimberFloorText;
			}
			return string.Empty;
		}

		/// <summary>
		/// Finds the type by its current or legacy name and applies the size again, so a type
		/// edited by hand is reset. Otherwise it duplicates baseType under the current name. Both
		/// paths write to the document and need an open transaction. Returns null only when the
		/// duplicate is not a TextNoteType.
		/// </summary>
		private static TextNoteType GetOrCreateSpecTextType(Document doc, TextNoteType baseType, string typeName, double textSizeFeet, string legacyTypeName = null)
		{
			if (GalroLiaNamedIdentities.FindTypeByNames<TextNoteType>(doc, new string[2] { typeName, legacyTypeName }) is TextNoteType textNoteType)
			{
				TrySetTextSize(textNoteType, textSizeFeet);
				return textNoteType;
			}
			ElementType duplicate = baseType.Duplicate(typeName);
			if (!(duplicate is TextNoteType textNoteType2))
			{
				return null;
			}
			TrySetTextSize(textNoteType2, textSizeFeet);
			return textNoteType2;
		}

		private static void TrySetTextSize(TextNoteType t, double textSizeFeet)
		{
			if (t == null)
			{
				return;
			}
			try
			{
				Parameter sizeParam = t.get_Parameter(BuiltInParameter.TEXT_SIZE);
				if (sizeParam != null && !sizeParam.IsReadOnly)
				{
					sizeParam.Set(textSizeFeet);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Widths are in paper feet and are held within Revit's allowed range for the type. If the
		/// limits cannot be read, at least 0.05 ft is used. The 65 mm body width requests 65 /
		/// 304.8 ≈ 0.213 ft.
		/// </summary>
		private static double ClampNoteWidth(Document doc, ElementId typeId, double requestedPaperFeet)
		{
			try
			{
				double minimumAllowedWidth = TextElement.GetMinimumAllowedWidth(doc, typeId);
				double maximumAllowedWidth = TextElement.GetMaximumAllowedWidth(doc, typeId);
				if (requestedPaperFeet < minimumAllowedWidth)
				{
					return minimumAllowedWidth;
				}
				if (requestedPaperFeet > maximumAllowedWidth)
				{
					return maximumAllowedWidth;
				}
				return requestedPaperFeet;
			}
			catch
			{
				return Math.Max(requestedPaperFeet, 0.05);
			}
		}

		/// <summary>
		/// Projects the crop box's eight corners, after its transform, onto right and up from the
		/// view origin; depth is ignored. Without an active crop, a fixed square of ±20000 mm (≈
		/// ±65.6 ft) around the origin is used.
		/// </summary>
		private static void GetCropUvExtents(View view, XYZ origin, XYZ right, XYZ up, out double uMin, out double uMax, out double vMin, out double vMax)
		{
			if (view.CropBoxActive && view.CropBox != null)
			{
				BoundingBoxXYZ cropBox = view.CropBox;
				Transform transform = cropBox.Transform;
				double x = cropBox.Min.X;
				double y = cropBox.Min.Y;
				double z = cropBox.Min.Z;
				double x2 = cropBox.Max.X;
				double y2 = cropBox.Max.Y;
				double z2 = cropBox.Max.Z;
				uMin = double.MaxValue;
				uMax = double.MinValue;
				vMin = double.MaxValue;
				vMax = double.MinValue;
				foreach (XYZ corner in new XYZ[8]
				{
					new XYZ(x, y, z),
					new XYZ(x2, y, z),
					new XYZ(x2, y2, z),
					new XYZ(x, y2, z),
					new XYZ(x, y, z2),
					new XYZ(x2, y, z2),
					new XYZ(x2, y2, z2),
					new XYZ(x, y2, z2)
				})
				{
					XYZ world = transform.OfPoint(corner);
					double u = (world - origin).DotProduct(right);
					double v = (world - origin).DotProduct(up);
					if (u < uMin)
					{
						uMin = u;
					}
					if (u > uMax)
					{
						uMax = u;
					}
					if (v < vMin)
					{
						vMin = v;
					}
					if (v > vMax)
					{
						vMax = v;
					}
				}
				return;
			}
			double halfSize = MmToFeet(20000.0);
			uMin = 0.0 - halfSize;
			uMax = halfSize;
			vMin = 0.0 - halfSize;
			vMax = halfSize;
		}

		private static XYZ UvToWorld(XYZ origin, XYZ right, XYZ up, double u, double v)
		{
			return origin + right * u + up * v;
		}

		/// <summary>
		/// Returns the radius, not the diameter: 4 mm at 1:50 gives 2 × 50 = 100 mm ≈ 0.328 ft.
		/// 1:100 is assumed if Scale cannot be read.
		/// </summary>
		private static double GetBubbleRadiusModelFeet(View view, double diameterPaperMm)
		{
			int scale = 100;
			try
			{
				scale = Math.Max(1, view.Scale);
			}
			catch
			{
			}
			return MmToFeet(diameterPaperMm * 0.5 * scale);
		}

		/// <summary>
		/// Finds every marker position for the upper-floor note. The resolved upper slab is the
		/// representative, and each other floor visible in this view that is classed upper, has the
		/// same floor type and is cut by the section gets its own marker. Every floor considered is
		/// written to the report with its role and reject reason. An empty list tells the caller to
		/// fall back to one marker at the target point.
		/// </summary>
		private static List<XYZ> ResolveUpperFloorMarkerCenters(Document doc, View view, XYZ representativePick, ElementId resolvedUpperSlabId, ElementId selectedGroundSlabId, Level architecturalBaseLevel, out string report)
		{
			List<XYZ> centers = new List<XYZ>();
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendLine("UPPER FLOOR SPEC MARKER REPLICATION");
			stringBuilder.AppendLine("-----------------------------------");
			stringBuilder.AppendLine("ArchitecturalBaseLevel=" + ((architecturalBaseLevel != null) ? (architecturalBaseLevel.Name ?? "") : ""));
			stringBuilder.AppendLine("ArchitecturalBaseElevationMm=" + ((architecturalBaseLevel != null) ? (architecturalBaseLevel.Elevation * 304.8).ToString("0.###") : ""));
			stringBuilder.AppendLine("resolvedUpperSlabId=" + ((resolvedUpperSlabId != null) ? GalroLiaElementIdCompat.GetValue(resolvedUpperSlabId).ToString() : "0"));
			stringBuilder.AppendLine("SelectedGroundSlabId=" + ((selectedGroundSlabId != null) ? GalroLiaElementIdCompat.GetValue(selectedGroundSlabId).ToString() : "0"));
			stringBuilder.AppendLine("representativePick=" + ((representativePick != null) ? (representativePick.X.ToString("0.###") + "," + representativePick.Y.ToString("0.###") + "," + representativePick.Z.ToString("0.###")) : "null"));
			ElementId representativeFloorId = ElementId.InvalidElementId;
			ElementId representativeTypeId = ElementId.InvalidElementId;
			List<ElementId> markedFloorIds = new List<ElementId>();
			int groundBaseRejected = 0;
			bool resolvedUpperUsed = false;
			try
			{
				XYZ origin = view.Origin;
				XYZ right = view.RightDirection.Normalize();
				XYZ up = view.UpDirection.Normalize();
				double cutTol = MmToFeet(75.0);
				Floor representative = null;
				// A resolved slab that is also the selected ground slab is discarded, so the
				// ground slab never becomes the representative.
				if (resolvedUpperSlabId != null && resolvedUpperSlabId != ElementId.InvalidElementId)
				{
					representative = doc.GetElement(resolvedUpperSlabId) as Floor;
					if (representative != null && (selectedGroundSlabId == null || selectedGroundSlabId == ElementId.InvalidElementId || representative.Id != selectedGroundSlabId))
					{
						resolvedUpperUsed = true;
					}
					else
					{
						representative = null;
					}
				}
				// Without a representative, the report gets fixed zero lines and no centres are
				// returned.
				if (representative == null || representative.FloorType == null)
				{
					stringBuilder.AppendLine("representativeUpperFloorId=0");
					stringBuilder.AppendLine("UpperSlabMarkerFloorIds=");
					stringBuilder.AppendLine("GroundBaseFloorsRejected=0");
					stringBuilder.AppendLine("UpperSlabMarkerUsesAnyGroundFloor=no");
					stringBuilder.AppendLine("markersCreated=0");
					stringBuilder.AppendLine("fallbackSingleMarkerUsed=no");
					stringBuilder.AppendLine("UpperSlabAuthority=MissingResolvedUpperSlab");
					report = stringBuilder.ToString().TrimEnd(Array.Empty<char>());
					return centers;
				}
				representativeFloorId = representative.Id;
				representativeTypeId = representative.FloorType.Id;
				// Candidates are only the floors visible in this view, while the target resolvers
				// scan the whole document.
				List<Floor> floors = (from e in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Floor)).WhereElementIsNotElementType()
					.Cast<Floor>()
					where e != null
					select e).ToList();
				// Marker position falls back in order: the derived point above the floor's centre,
				// then the bounding-box centre, then the caller's target point.
				XYZ markerPoint = DeriveUpperFloorMarkerPoint(representative, view, origin, right, up);
				if (markerPoint == null)
				{
					markerPoint = GetFloorCentrePoint(representative, view);
				}
				if (markerPoint == null)
				{
					markerPoint = representativePick;
				}
				if (markerPoint != null)
				{
					centers.Add(markerPoint);
					markedFloorIds.Add(representative.Id);
				}
				// A floor qualifies if it is the resolved upper slab, or if it is classed
				// UpperSuspended, shares the representative's floor type and is cut by the section
				// within 75 mm (≈ 0.246 ft). The selected ground slab and GroundBase floors are
				// always rejected and counted.
				for (int i = 0; i < floors.Count; i++)
				{
					Floor floor = floors[i];
					string typeName = (floor.FloorType != null) ? (floor.FloorType.Name ?? "") : "";
					string role = ClassifyFloorStoreyRole(doc, floor, architecturalBaseLevel, out var floorLevel, out var floorLevelElevMm, out var rejectReason);
					bool isResolvedUpper = resolvedUpperSlabId != null && floor.Id == resolvedUpperSlabId;
					bool isSelectedGround = selectedGroundSlabId != null && selectedGroundSlabId != ElementId.InvalidElementId && floor.Id == selectedGroundSlabId;
					bool eligible = false;
					if (isResolvedUpper)
					{
						eligible = true;
						rejectReason = "";
						// The resolved slab is forced eligible. An Unknown role (for example, an
						// unresolved level) is relabelled for the report only.
						if (string.IsNullOrEmpty(role) || role == "Unknown")
						{
							role = "UpperSuspended";
						}
					}
					else if (isSelectedGround)
					{
						role = "GroundBase";
						rejectReason = "SelectedGroundSlabId";
						groundBaseRejected++;
					}
					else if (string.Equals(role, "GroundBase", StringComparison.Ordinal))
					{
						rejectReason = "FloorAtOrBelowArchitecturalBaseLevel";
						groundBaseRejected++;
					}
					else if (!string.Equals(role, "UpperSuspended", StringComparison.Ordinal))
					{
						if (string.IsNullOrEmpty(rejectReason))
						{
							rejectReason = "FloorRoleUnknown";
						}
					}
					else if (floor.FloorType == null || floor.FloorType.Id != representativeTypeId)
					{
						rejectReason = "FloorTypeMismatch";
					}
					else if (!FloorIntersectsSectionCut(floor, view, cutTol))
					{
						rejectReason = "NoPhysicalSectionIntersection";
					}
					else
					{
						eligible = true;
						rejectReason = "";
					}
					stringBuilder.AppendLine("FloorId=" + GalroLiaElementIdCompat.GetValue(floor.Id).ToString());
					stringBuilder.AppendLine("FloorType=" + typeName);
					stringBuilder.AppendLine("FloorLevel=" + ((floorLevel != null) ? (floorLevel.Name ?? "") : ""));
					stringBuilder.AppendLine("FloorLevelElevationMm=" + floorLevelElevMm.ToString("0.###"));
					stringBuilder.AppendLine("ClassifiedRole=" + role);
					stringBuilder.AppendLine("EligibleForUpperMarker=" + (eligible ? "yes" : "no"));
					stringBuilder.AppendLine("RejectReason=" + rejectReason);
					// markedFloorIds keeps the representative, which was added above, from getting
					// a second marker.
					if (!eligible || markedFloorIds.Contains(floor.Id))
					{
						continue;
					}
					XYZ floorCentre = GetFloorCentrePoint(floor, view);
					XYZ floorMarker = DeriveUpperFloorMarkerPoint(floor, view, origin, right, up);
					if (floorMarker == null)
					{
						floorMarker = floorCentre;
					}
					if (floorMarker != null)
					{
						centers.Add(floorMarker);
						markedFloorIds.Add(floor.Id);
					}
				}
			}
			catch
			{
				// Any exception drops every marker gathered so far. The summary lines below are
				// still written.
				centers.Clear();
				markedFloorIds.Clear();
			}
			bool usesGroundFloor = false;
			// Report flag: whether the selected ground slab ended up among the marked floors.
			if (selectedGroundSlabId != null && selectedGroundSlabId != ElementId.InvalidElementId)
			{
				foreach (ElementId id in markedFloorIds)
				{
					if (id == selectedGroundSlabId)
					{
						usesGroundFloor = true;
						break;
					}
				}
			}
			stringBuilder.AppendLine("representativeUpperFloorId=" + GalroLiaElementIdCompat.GetValue(representativeFloorId).ToString());
			stringBuilder.AppendLine("representativeFloorTypeId=" + GalroLiaElementIdCompat.GetValue(representativeTypeId).ToString());
			stringBuilder.AppendLine("UpperSlabMarkerFloorIds=" + string.Join(",", markedFloorIds.Select((ElementId e) => GalroLiaElementIdCompat.GetValue(e).ToString())));
			stringBuilder.AppendLine("GroundBaseFloorsRejected=" + groundBaseRejected.ToString());
			stringBuilder.AppendLine("UpperSlabMarkerUsesAnyGroundFloor=" + (usesGroundFloor ? "yes" : "no"));
			stringBuilder.AppendLine("markersCreated=" + centers.Count.ToString());
			stringBuilder.AppendLine("UpperSlabAuthority=" + (resolvedUpperUsed ? "ResolvedUpperSlabTarget" : "None"));
			report = stringBuilder.ToString().TrimEnd(Array.Empty<char>());
			return centers;
		}

		/// <summary>
		/// Centre of the floor's view bounding box, or of its model bounding box when the view
		/// gives none. Returns null on failure.
		/// </summary>
		private static XYZ GetFloorCentrePoint(Floor floor, View view)
		{
			if (floor == null)
			{
				return null;
			}
			try
			{
				BoundingBoxXYZ boundingBoxXYZ = floor.get_BoundingBox(view);
				if (boundingBoxXYZ == null)
				{
					boundingBoxXYZ = floor.get_BoundingBox(null);
				}
				if (boundingBoxXYZ == null)
				{
					return null;
				}
				return (boundingBoxXYZ.Min + boundingBoxXYZ.Max) * 0.5;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// True when the floor's model bounding box straddles the section plane along the view
		/// direction, give or take tol. With tol = 0.246 ft, depths 0.1..5.0 pass, because the
		/// minimum is within tol. A floor lying entirely 1.0..5.0 ft behind the plane fails.
		/// </summary>
		private static bool FloorIntersectsSectionCut(Floor floor, View view, double tol)
		{
			if (floor == null || view == null)
			{
				return false;
			}
			BoundingBoxXYZ boundingBox = null;
			try
			{
				boundingBox = floor.get_BoundingBox(null);
			}
			catch
			{
			}
			if (boundingBox == null)
			{
				return false;
			}
			XYZ origin = view.Origin;
			XYZ viewDir = view.ViewDirection.Normalize();
			double minDepth = double.MaxValue;
			double maxDepth = double.MinValue;
			XYZ[] corners = new XYZ[8]
			{
				new XYZ(boundingBox.Min.X, boundingBox.Min.Y, boundingBox.Min.Z),
				new XYZ(boundingBox.Min.X, boundingBox.Min.Y, boundingBox.Max.Z),
				new XYZ(boundingBox.Min.X, boundingBox.Max.Y, boundingBox.Min.Z),
				new XYZ(boundingBox.Min.X, boundingBox.Max.Y, boundingBox.Max.Z),
				new XYZ(boundingBox.Max.X, boundingBox.Min.Y, boundingBox.Min.Z),
				new XYZ(boundingBox.Max.X, boundingBox.Min.Y, boundingBox.Max.Z),
				new XYZ(boundingBox.Max.X, boundingBox.Max.Y, boundingBox.Min.Z),
				new XYZ(boundingBox.Max.X, boundingBox.Max.Y, boundingBox.Max.Z)
			};
			foreach (XYZ corner in corners)
			{
				double depth = (corner - origin).DotProduct(viewDir);
				if (depth < minDepth)
				{
					minDepth = depth;
				}
				if (depth > maxDepth)
				{
					maxDepth = depth;
				}
			}
			if (minDepth > tol || maxDepth < 0.0 - tol)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Projects the floor's bounding box onto right and up. The point is the centre in u and 40
		/// mm (≈ 0.131 ft, a model length that is not scaled) above the centre in v. It lies in the
		/// plane through the view origin. Example: u 10..30 and v 8..9 give u = 20 and v = 8.5 +
		/// 0.131 = 8.631.
		/// </summary>
		private static XYZ DeriveUpperFloorMarkerPoint(Floor floor, View view, XYZ origin, XYZ right, XYZ up)
		{
			BoundingBoxXYZ boundingBoxXYZ = null;
			try
			{
				boundingBoxXYZ = floor.get_BoundingBox(view);
			}
			catch
			{
			}
			if (boundingBoxXYZ == null)
			{
				try
				{
					boundingBoxXYZ = floor.get_BoundingBox(null);
				}
				catch
				{
				}
			}
			if (boundingBoxXYZ == null)
			{
				return null;
			}
			double minU = double.MaxValue;
			double maxU = double.MinValue;
			double minV = double.MaxValue;
			double maxV = double.MinValue;
			XYZ[] corners = new XYZ[8]
			{
				new XYZ(boundingBoxXYZ.Min.X, boundingBoxXYZ.Min.Y, boundingBoxXYZ.Min.Z),
				new XYZ(boundingBoxXYZ.Min.X, boundingBoxXYZ.Min.Y, boundingBoxXYZ.Max.Z),
				new XYZ(boundingBoxXYZ.Min.X, boundingBoxXYZ.Max.Y, boundingBoxXYZ.Min.Z),
				new XYZ(boundingBoxXYZ.Min.X, boundingBoxXYZ.Max.Y, boundingBoxXYZ.Max.Z),
				new XYZ(boundingBoxXYZ.Max.X, boundingBoxXYZ.Min.Y, boundingBoxXYZ.Min.Z),
				new XYZ(boundingBoxXYZ.Max.X, boundingBoxXYZ.Min.Y, boundingBoxXYZ.Max.Z),
				new XYZ(boundingBoxXYZ.Max.X, boundingBoxXYZ.Max.Y, boundingBoxXYZ.Min.Z),
				new XYZ(boundingBoxXYZ.Max.X, boundingBoxXYZ.Max.Y, boundingBoxXYZ.Max.Z)
			};
			foreach (XYZ corner in corners)
			{
				double u = (corner - origin).DotProduct(right);
				double v = (corner - origin).DotProduct(up);
				if (u < minU)
				{
					minU = u;
				}
				if (u > maxU)
				{
					maxU = u;
				}
				if (v < minV)
				{
					minV = v;
				}
				if (v > maxV)
				{
					maxV = v;
				}
			}
			double centreU = 0.5 * (minU + maxU);
			double markerV = 0.5 * (minV + maxV) + MmToFeet(40.0);
			return origin + right * centreU + up * markerV;
		}

		/// <summary>
		/// Block tops sit at fixed fractions of the crop height below its top edge. With vMax = 10
		/// and spanV = 20 they are 6 (roof), 2 (upper), −2 (ground) and −6 (foundation), so the
		/// blocks keep kind order before any overlap push.
		/// </summary>
		private static double GetBlockTopV(SpecKind kind, double vMin, double vMax, double spanV)
		{
			if (kind == SpecKind.Roof)
			{
				return vMax - 0.2 * spanV;
			}
			if (kind == SpecKind.UpperFloor)
			{
				return vMax - 0.4 * spanV;
			}
			if (kind == SpecKind.GroundFloor)
			{
				return vMax - 0.6 * spanV;
			}
			return vMax - 0.8 * spanV;
		}

		/// <summary>
		/// Largest u of the box's transformed corners. Returns NaN for a null box, and the caller
		/// then skips alignment.
		/// </summary>
		private static double GetBoundingBoxMaxU(BoundingBoxXYZ bb, XYZ origin, XYZ right)
		{
			if (bb == null)
			{
				return double.NaN;
			}
			Transform transform = bb.Transform ?? Transform.Identity;
			XYZ[] corners = new XYZ[8]
			{
				new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z),
				new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
				new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
				new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z),
				new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z),
				new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
				new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z),
				new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z)
			};
			double maxU = double.MinValue;
			foreach (XYZ corner in corners)
			{
				double u = (transform.OfPoint(corner) - origin).DotProduct(right);
				if (u > maxU)
				{
					maxU = u;
				}
			}
			return maxU;
		}

		private static double MmToFeet(double mm)
		{
			return mm / 304.8;
		}

		/// <summary>
		/// Public entry for one-click and manual runs. It resets the counters, writes the report
		/// header and fails without a document or view. It returns Cancelled when notes are not
		/// enabled, and otherwise runs the core with the setup attached.
		/// </summary>
		public Result ExecuteForOneClick(Document doc, ViewSection view, GalroLiaOneClickContext.SetupChoices setup, out string report)
		{
			report = "";
			LastOneClickNotesCreated = 0;
			LastOneClickNotesUpdated = 0;
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendLine("SPEC NOTES");
			stringBuilder.AppendLine("----------");
			stringBuilder.AppendLine("Requested=" + ((setup != null && setup.SpecNotesEnabled) ? "yes" : "no"));
			stringBuilder.AppendLine("Section=" + ((view != null) ? (view.Name ?? "") : ""));
			if (doc == null || view == null)
			{
				stringBuilder.AppendLine("Result=Failed");
				stringBuilder.AppendLine("FailureReason=NoDocumentOrView");
				report = stringBuilder.ToString();
				return Result.Failed;
			}
			if (setup == null || !setup.SpecNotesEnabled)
			{
				stringBuilder.AppendLine("Result=Skipped");
				report = stringBuilder.ToString();
				return Result.Cancelled;
			}
			// The setup is attached for the run and cleared in finally, so an exception cannot
			// leave it active.
			GalroLiaOneClickContext.AttachSetup(setup, view);
			try
			{
				Result result = ExecuteOneClickCore(doc, view, setup, stringBuilder);
				report = stringBuilder.ToString();
				return result;
			}
			finally
			{
				GalroLiaOneClickContext.ClearActive();
			}
		}

		/// <summary>
		/// Order matters here. Role filtering comes before numbering so numbers stay contiguous.
		/// The work plane is made before the main transaction opens. Old notes are deleted before
		/// new ones are created so the new ones are never matched for deletion.
		/// </summary>
		private Result ExecuteOneClickCore(Document doc, ViewSection view, GalroLiaOneClickContext.SetupChoices setup, StringBuilder sb)
		{
			List<SpecEntry> entries = BuildEntriesFromSetup(setup);
			if (entries == null || entries.Count == 0)
			{
				sb.AppendLine("Result=Skipped");
				sb.AppendLine("FailureReason=NoNotesSelected");
				return Result.Cancelled;
			}
			Level architecturalBaseLevel;
			string method;
			string planSummary;
			// The base level is also needed later. When it stays null no upper slab can resolve,
			// so the upper-floor entry is dropped.
			bool baseLevelResolved = TryResolveSpecNotesArchitecturalBaseLevel(doc, setup, out architecturalBaseLevel, out method, out planSummary);
			// Decides only the ExecutionMode line of the report.
			bool oneClickMode = GalroLiaOneClickContext.SilentExecution || (setup != null && setup.SelectedFloorPlanIds != null && setup.SelectedFloorPlanIds.Count > 0);
			sb.AppendLine("ExecutionMode=" + (oneClickMode ? "OneClick" : "Manual"));
			sb.AppendLine("PreviousGalroLiaCommandRequired=no");
			sb.AppendLine("FloorRoleResolutionSucceeded=" + (baseLevelResolved ? "yes" : "no"));
			sb.AppendLine("ArchitecturalBaseLevel=" + ((architecturalBaseLevel != null) ? (architecturalBaseLevel.Name ?? "") : ""));
			sb.AppendLine("ArchitecturalBaseElevationMm=" + ((architecturalBaseLevel != null) ? (architecturalBaseLevel.Elevation * 304.8).ToString("0.###") : ""));
			sb.AppendLine("TargetLevelResolutionMethod=" + method);
			sb.AppendLine("SelectedArchitecturalFloorPlans=" + planSummary);
			sb.AppendLine();
			ApplyUpperSlabRoleEligibility(doc, view, entries, sb, architecturalBaseLevel);
			AssignSequentialDisplayNumbers(entries);
			AppendSpecNoteRoleNumbersAudit(entries, sb);
			// The list can only become empty here by losing its upper-floor entry, the one kind
			// that ApplyUpperSlabRoleEligibility removes.
			if (entries.Count == 0)
			{
				sb.AppendLine("Result=Skipped");
				sb.AppendLine("FailureReason=NoEligibleNotesAfterRoleFilter");
				return Result.Cancelled;
			}
			// The default text type is the template duplicated into the three spec text types.
			ElementId defaultElementTypeId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
			if (defaultElementTypeId == null || defaultElementTypeId == ElementId.InvalidElementId)
			{
				sb.AppendLine("Result=Failed");
				sb.AppendLine("FailureReason=NoDefaultTextNoteType");
				return Result.Failed;
			}
			TextNoteType defaultTextType = doc.GetElement(defaultElementTypeId) as TextNoteType;
			if (defaultTextType == null)
			{
				sb.AppendLine("Result=Failed");
				sb.AppendLine("FailureReason=NoTextNoteType");
				return Result.Failed;
			}
			if (!EnsureSectionWorkPlaneForPicking(doc, view, out var failureReason))
			{
				sb.AppendLine("Result=Failed");
				sb.AppendLine("FailureReason=WorkPlane:" + failureReason);
				return Result.Failed;
			}
			// Kinds without a passed target get no key here. Their blocks are still written, but
			// no marker is placed for them.
			Dictionary<SpecKind, XYZ> pickedMarkerByKind = BuildAutoMarkerPoints(doc, view, entries, sb, architecturalBaseLevel);
			try
			{
				int created = 0;
				int replacedBlocks = 0;
				int markersPlaced = 0;
				int replacedMarkers = 0;
				string failureReason2 = "";
				// Everything from type creation to marker placement happens in this one
				// transaction. Early failures roll back explicitly. If an exception escapes, the
				// using block disposes the transaction while it is still open, which rolls it back
				// before the catch records the failure.
				using (Transaction transaction = new Transaction(doc, "GALROLIA Spec Notes"))
				{
					transaction.Start();
					TextNoteType bodyType = GetOrCreateSpecTextType(doc, defaultTextType, TextTypeName, TextSizeFeet, TextTypeNameLegacy);
					TextNoteType bubbleType = GetOrCreateSpecTextType(doc, defaultTextType, BubbleTextTypeName, BubbleTextSizeFeet, BubbleTextTypeNameLegacy);
					TextNoteType markerDigitType = GetOrCreateSpecTextType(doc, defaultTextType, MarkerDigitTextTypeName, TextSizeFeet, MarkerDigitTextTypeNameLegacy);
					if (bodyType == null || bubbleType == null || markerDigitType == null)
					{
						transaction.RollBack();
						sb.AppendLine("Result=Failed");
						sb.AppendLine("FailureReason=TextTypeCreateFailed");
						return Result.Failed;
					}
					TryMakeBoldishFont(bubbleType);
					// Paper widths: 0.213 ft for bodies, 0.12 ft for bubble numbers and 0.055 ft
					// for marker digits, each clamped to its type's range.
					double noteWidthPaper = ClampNoteWidth(doc, bodyType.Id, NoteWidthPaperMm / 304.8);
					double bubbleWidthPaper = ClampNoteWidth(doc, bubbleType.Id, 0.12);
					double markerWidthPaper = ClampNoteWidth(doc, markerDigitType.Id, MarkerBubbleWidthPaperFeet);
					XYZ origin = view.Origin;
					XYZ right = view.RightDirection.Normalize();
					XYZ up = view.UpDirection.Normalize();
					double uMin;
					double uMax;
					double vMin;
					double vMax;
					GetCropUvExtents(view, origin, right, up, out uMin, out uMax, out vMin, out vMax);
					double spanU = uMax - uMin;
					double spanV = vMax - vMin;
					// 50 mm here is a model length (≈ 0.164 ft), not a paper length.
					if (spanU < MmToFeet(50.0) || spanV < MmToFeet(50.0))
					{
						transaction.RollBack();
						sb.AppendLine("Result=Failed");
						sb.AppendLine("FailureReason=CropTooSmall");
						return Result.Failed;
					}
					double noteBubbleRadius = GetBubbleRadiusModelFeet(view, NoteColumnBubbleDiameterPaperMm);
					double markerBubbleRadius = GetBubbleRadiusModelFeet(view, PickedMarkerDiameterPaperMm);
					double noteGapModel = PaperMmToModelFeet(view, NoteGapFromCropPaperMm);
					double noteWidthModel = PaperMmToModelFeet(view, NoteWidthPaperMm);
					double bubbleGapModel = PaperMmToModelFeet(view, BubbleToTextGapPaperMm);
					double blockGapModel = PaperMmToModelFeet(view, VerticalBlockGapPaperMm);
					double tol = PaperMmToModelFeet(view, ArcMatchTolerancePaperMm);
					// Column position, left of the crop. At 1:100 with uMin = 0: gap 3.94 ft and
					// width 21.33 ft give noteLeftU = −25.26. Then 0.98 ft of bubble gap and a
					// 0.66 ft radius put bubbleU at about −26.90.
					double noteLeftU = uMin - noteGapModel - noteWidthModel;
					double bubbleU = noteLeftU - bubbleGapModel - noteBubbleRadius;
					ElementId lineStyleId = ResolveMediumLineStyleIdForDetailCurves(doc);
					DeleteExistingAiSpecElementsForKinds(doc, view, entries, bodyType.Id, bubbleType.Id, markerDigitType.Id, noteBubbleRadius, markerBubbleRadius, tol, ref replacedBlocks, ref replacedMarkers);
					List<SpecEntry> selectedEntries = (from e in entries
						where e != null && !string.IsNullOrWhiteSpace(e.Body)
						orderby (int)e.Kind
						select e).ToList();
					// NaN means there is no block above yet, so the first block is never pushed
					// down.
					double previousBlockMinV = double.NaN;
					foreach (SpecEntry entry in selectedEntries)
					{
						// AssignSequentialDisplayNumbers numbers every non-blank entry, so the
						// (int)Kind fallback covers only an entry that was never numbered.
						int number = (entry.DisplayNumber > 0) ? entry.DisplayNumber : (int)entry.Kind;
						string blockText = BuildSpecBlockText(entry.Kind, entry.Body.Trim());
						double blockTopV = GetBlockTopV(entry.Kind, vMin, vMax, spanV);
						// The bubble's top lines up with the block top, so its centre sits one
						// radius lower.
						double v = blockTopV - noteBubbleRadius;
						XYZ bubbleCenter = UvToWorld(origin, right, up, bubbleU, v);
						DetailCurve bubbleCircle = TryCreateCircleDetailCurve(doc, view, bubbleCenter, noteBubbleRadius, right, up, lineStyleId);
						TextNote bubbleNumber = TryCreateBubbleNumberText(doc, view, bubbleCenter, number.ToString(), bubbleType.Id, bubbleWidthPaper);
						XYZ notePoint = UvToWorld(origin, right, up, noteLeftU, blockTopV);
						TextNoteOptions options = new TextNoteOptions(bodyType.Id);
						options.HorizontalAlignment = HorizontalTextAlignment.Left;
						options.VerticalAlignment = VerticalTextAlignment.Top;
						options.Rotation = 0.0;
						TextNote body = TextNote.Create(doc, view.Id, notePoint, noteWidthPaper, blockText, options);
						if (body == null)
						{
							// A body that is not created is skipped without alignment, and
							// previousBlockMinV keeps the last block's value.
							continue;
						}
						created++;
						// Regenerates so the new body has a bounding box for the alignment below.
						doc.Regenerate();
						// Blocks are first pushed horizontally so their right edge sits exactly
						// noteGapModel left of the crop. Only then are they pushed down clear of the
						// block above.
						AlignSpecBlockToLeftOfCrop(doc, view, origin, right, up, uMin, noteGapModel, body, bubbleNumber, bubbleCircle);
						if (!double.IsNaN(previousBlockMinV))
						{
							ResolveVerticalOverlapWithNoteAbove(doc, view, origin, right, up, previousBlockMinV, blockGapModel, body, bubbleNumber, bubbleCircle);
						}
						// The lowest v of this block becomes the limit the next block must stay
						// below.
						GetSpecBlockVExtents(view, origin, up, body, bubbleNumber, bubbleCircle, out var minV, out var _);
						if (!double.IsNaN(minV))
						{
							previousBlockMinV = minV;
						}
					}
					// Second pass: the marker bubbles on the section itself, using the same
					// numbers as the column bubbles.
					foreach (SpecEntry entry in selectedEntries)
					{
						XYZ markerPoint;
						if (!pickedMarkerByKind.TryGetValue(entry.Kind, out markerPoint))
						{
							continue;
						}
						int number = (entry.DisplayNumber > 0) ? entry.DisplayNumber : (int)entry.Kind;
						List<XYZ> centers = new List<XYZ>();
						if (entry.Kind == SpecKind.UpperFloor)
						{
							// The ground slab id is the one reused for this view if there is one,
							// otherwise the last consumed result. ApplyUpperSlabRoleEligibility
							// and BuildAutoMarkerPoints do the same lookup, so all three agree.
							long groundSlabId = OneClickGround.GetReusableManualGroundSlabElementId(GalroLiaElementIdCompat.GetValue(view.Id));
							if (groundSlabId <= 0)
							{
								groundSlabId = OneClickGround.GetLastConsumedResultId();
							}
							SectionTarget target = ResolveUpperSlabTarget(doc, view, groundSlabId, architecturalBaseLevel);
							ElementId upperSlabId = ElementId.InvalidElementId;
							if (target != null && target.Passed && target.ElementIdValue > 0)
							{
								upperSlabId = GalroLiaElementIdCompat.Create(target.ElementIdValue);
							}
							ElementId groundSlabElementId = ((groundSlabId > 0) ? GalroLiaElementIdCompat.Create(groundSlabId) : ElementId.InvalidElementId);
							string report;
							List<XYZ> replicated = ResolveUpperFloorMarkerCenters(doc, view, markerPoint, upperSlabId, groundSlabElementId, architecturalBaseLevel, out report);
							if (!string.IsNullOrEmpty(report))
							{
								// The replication report is held and appended to the main report
								// after commit.
								failureReason2 = report;
							}
							centers = replicated;
						}
						else
						{
							centers.Add(markerPoint);
						}
						// When replication finds no centres, a single marker at the target point
						// is used.
						if (centers == null || centers.Count == 0)
						{
							centers = new List<XYZ>
							{
								markerPoint
							};
						}
						for (int i = 0; i < centers.Count; i++)
						{
							XYZ center = centers[i];
							DetailCurve circle = TryCreateCircleDetailCurve(doc, view, center, markerBubbleRadius, right, up, lineStyleId);
							TextNote digit = TryCreateBubbleNumberText(doc, view, center, number.ToString(), markerDigitType.Id, markerWidthPaper);
							// A marker counts when at least its circle or its digit was created.
							if (circle != null || digit != null)
							{
								markersPlaced++;
							}
						}
					}
					transaction.Commit();
				}
				if (!string.IsNullOrEmpty(failureReason2))
				{
					sb.AppendLine(failureReason2.TrimEnd(Array.Empty<char>()));
				}
				sb.AppendLine("Result=Succeeded");
				// Reported counts: replacedBlocks is deleted body blocks and replacedMarkers is
				// deleted marker digits. Their sum is reported as duplicates prevented.
				sb.AppendLine("ExistingNotesReused=" + replacedBlocks.ToString());
				sb.AppendLine("NotesCreated=" + created.ToString());
				sb.AppendLine("NotesUpdated=" + replacedMarkers.ToString());
				LastOneClickNotesCreated = created;
				LastOneClickNotesUpdated = replacedMarkers;
				sb.AppendLine("DuplicatesPrevented=" + (replacedBlocks + replacedMarkers).ToString());
				sb.AppendLine("FailureReason=");
				return Result.Succeeded;
			}
			catch (Exception ex)
			{
				sb.AppendLine("Result=Failed");
				sb.AppendLine("FailureReason=" + ex.Message);
				return Result.Failed;
			}
		}

		/// <summary>
		/// Maps the setup's string choices to body texts, ignoring case. Roof accepts "Mono",
		/// "GableHip", "Gable" and "Hip"; any unrecognised or empty choice adds no entry. Entries
		/// are added in kind order.
		/// </summary>
		private static List<SpecEntry> BuildEntriesFromSetup(GalroLiaOneClickContext.SetupChoices setup)
		{
			List<SpecEntry> entries = new List<SpecEntry>();
			if (setup == null)
			{
				return entries;
			}
			string roofText = "";
			if (string.Equals(setup.SpecNoteRoof, "Mono", StringComparison.OrdinalIgnoreCase))
			{
				roofText = RoofMonoText;
			}
			else if (string.Equals(setup.SpecNoteRoof, "GableHip", StringComparison.OrdinalIgnoreCase) || string.Equals(setup.SpecNoteRoof, "Gable", StringComparison.OrdinalIgnoreCase) || string.Equals(setup.SpecNoteRoof, "Hip", StringComparison.OrdinalIgnoreCase))
			{
				roofText = RoofGableOrHipText;
			}
			string foundationText = "";
			if (string.Equals(setup.SpecNoteFoundation, "Strip", StringComparison.OrdinalIgnoreCase))
			{
				foundationText = FoundationStripText;
			}
			else if (string.Equals(setup.SpecNoteFoundation, "Pad", StringComparison.OrdinalIgnoreCase))
			{
				foundationText = FoundationPadText;
			}
			else if (string.Equals(setup.SpecNoteFoundation, "Raft", StringComparison.OrdinalIgnoreCase))
			{
				foundationText = FoundationRaftText;
			}
			string groundFloorText = "";
			if (string.Equals(setup.SpecNoteGround, "Concrete", StringComparison.OrdinalIgnoreCase))
			{
				groundFloorText = SlabGroundConcreteText;
			}
			string upperFloorText = "";
			if (string.Equals(setup.SpecNoteUpper, "Suspended", StringComparison.OrdinalIgnoreCase))
			{
				upperFloorText = SlabSuspendedConcreteText;
			}
			else if (string.Equals(setup.SpecNoteUpper, "Timber", StringComparison.OrdinalIgnoreCase))
			{
				upperFloorText = SlabTimberFloorText;
			}
			if (!string.IsNullOrEmpty(roofText))
			{
				entries.Add(new SpecEntry(SpecKind.Roof, roofText));
			}
			if (!string.IsNullOrEmpty(upperFloorText))
			{
				entries.Add(new SpecEntry(SpecKind.UpperFloor, upperFloorText));
			}
			if (!string.IsNullOrEmpty(groundFloorText))
			{
				entries.Add(new SpecEntry(SpecKind.GroundFloor, groundFloorText));
			}
			if (!string.IsNullOrEmpty(foundationText))
			{
				entries.Add(new SpecEntry(SpecKind.Foundation, foundationText));
			}
			return entries;
		}

		/// <summary>
		/// Drops the UpperFloor entry when no upper slab target passes, then records the requested
		/// roles and final count. It must run before numbering so the numbers leave no gap.
		/// </summary>
		private static void ApplyUpperSlabRoleEligibility(Document doc, ViewSection view, List<SpecEntry> entries, StringBuilder sb, Level architecturalBaseLevel)
		{
			if (entries == null)
			{
				return;
			}
			long groundSlabId = OneClickGround.GetReusableManualGroundSlabElementId((view != null) ? GalroLiaElementIdCompat.GetValue(view.Id) : 0);
			if (groundSlabId <= 0)
			{
				groundSlabId = OneClickGround.GetLastConsumedResultId();
			}
			SectionTarget target = ResolveUpperSlabTarget(doc, view, groundSlabId, architecturalBaseLevel);
			bool hasUpperSlab = target != null && target.Passed && target.ElementIdValue > 0;
			List<long> upperSlabIds = new List<long>();
			if (hasUpperSlab)
			{
				upperSlabIds.Add(target.ElementIdValue);
			}
			if (!hasUpperSlab)
			{
				for (int i = entries.Count - 1; i >= 0; i--)
				{
					if (entries[i] != null && entries[i].Kind == SpecKind.UpperFloor)
					{
						entries.RemoveAt(i);
					}
				}
			}
			List<string> roles = new List<string>();
			if (entries.Any((SpecEntry e) => e != null && e.Kind == SpecKind.Roof))
			{
				roles.Add("Roof");
			}
			if (entries.Any((SpecEntry e) => e != null && e.Kind == SpecKind.UpperFloor))
			{
				roles.Add("UpperSlab");
			}
			if (entries.Any((SpecEntry e) => e != null && e.Kind == SpecKind.GroundFloor))
			{
				roles.Add("GroundSlab");
			}
			if (entries.Any((SpecEntry e) => e != null && e.Kind == SpecKind.Foundation))
			{
				roles.Add("Foundation");
			}
			if (sb != null)
			{
				sb.AppendLine("SPEC NOTE ROLE ELIGIBILITY");
				sb.AppendLine("--------------------------");
				sb.AppendLine("Section=" + ((view != null) ? (view.Name ?? "") : ""));
				sb.AppendLine("GroundSlabId=" + groundSlabId.ToString());
				sb.AppendLine("UpperSlabCandidateCount=" + upperSlabIds.Count.ToString());
				sb.AppendLine("UpperSlabIds=" + string.Join(",", upperSlabIds.Select((long x) => x.ToString()).ToArray()));
				sb.AppendLine("HasUpperSuspendedSlab=" + (hasUpperSlab ? "yes" : "no"));
				sb.AppendLine("RequestedRoles=" + string.Join(",", roles.ToArray()));
				sb.AppendLine("FinalNoteCount=" + entries.Count((SpecEntry e) => e != null).ToString());
			}
		}

		/// <summary>
		/// The base level comes from the one-click rule, using selected floor plans that are not
		/// templates or site plans, when any remain. Otherwise the manual rule is used. method
		/// names the rule that succeeded, and false leaves baseLevel null.
		/// </summary>
		private static bool TryResolveSpecNotesArchitecturalBaseLevel(Document doc, GalroLiaOneClickContext.SetupChoices setup, out Level baseLevel, out string method, out string planSummary)
		{
			baseLevel = null;
			method = "";
			planSummary = "";
			if (doc == null)
			{
				return false;
			}
			List<ViewPlan> plans = new List<ViewPlan>();
			if (setup != null && setup.SelectedFloorPlanIds != null)
			{
				for (int i = 0; i < setup.SelectedFloorPlanIds.Count; i++)
				{
					if (doc.GetElement(setup.SelectedFloorPlanIds[i]) is ViewPlan viewPlan && !viewPlan.IsTemplate && !GalroLiaOneClickPreflight.IsSitePlanView(viewPlan))
					{
						plans.Add(viewPlan);
					}
				}
			}
			string error;
			if (plans.Count > 0 && FoundationModelCommand.TryResolveOneClickFoundationTargetBaseLevel(doc, plans, out baseLevel, out planSummary, out error) && baseLevel != null)
			{
				method = "OneClickLowestSelectedArchitecturalLevel";
				return true;
			}
			if (FoundationModelCommand.TryResolveManualFoundationTargetBaseLevel(doc, out baseLevel, out planSummary, out error) && baseLevel != null)
			{
				method = "ManualLowestEligibleArchitecturalLevel";
				return true;
			}
			return false;
		}

		private static Level GetFloorHostLevel(Document doc, Floor floor)
		{
			if (doc == null || floor == null)
			{
				return null;
			}
			try
			{
				return doc.GetElement(floor.LevelId) as Level;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// A floor is UpperSuspended when its host level is more than 50 mm above the base level,
		/// and GroundBase otherwise. A missing base level or an unreadable host level gives Unknown
		/// with a reason. Example: base at 0 mm, a level at 3000 mm is upper and one at 30 mm is
		/// ground.
		/// </summary>
		private static string ClassifyFloorStoreyRole(Document doc, Floor floor, Level architecturalBaseLevel, out Level floorLevel, out double floorLevelElevMm, out string rejectReason)
		{
			floorLevel = null;
			floorLevelElevMm = 0.0;
			rejectReason = "";
			if (architecturalBaseLevel == null)
			{
				rejectReason = "ArchitecturalBaseLevelUnresolved";
				return "Unknown";
			}
			floorLevel = GetFloorHostLevel(doc, floor);
			if (floorLevel == null)
			{
				rejectReason = "FloorLevelUnresolved";
				return "Unknown";
			}
			floorLevelElevMm = floorLevel.Elevation * 304.8;
			double baseElevMm = architecturalBaseLevel.Elevation * 304.8;
			if (floorLevelElevMm > baseElevMm + 50.0)
			{
				rejectReason = "";
				return "UpperSuspended";
			}
			rejectReason = "FloorAtOrBelowArchitecturalBaseLevel";
			return "GroundBase";
		}

		/// <summary>
		/// Writes each present kind's role and number; UpperSlab is always written with Included
		/// yes or no. It then checks that the positive numbers, sorted, run 1, 2, 3…, so 1, 2, 4
		/// reports "no".
		/// </summary>
		private static void AppendSpecNoteRoleNumbersAudit(List<SpecEntry> entries, StringBuilder sb)
		{
			if (sb == null || entries == null)
			{
				return;
			}
			bool hasUpper = false;
			bool hasRoof = false;
			bool hasGround = false;
			bool hasFoundation = false;
			int roofNumber = 0;
			int upperNumber = 0;
			int groundNumber = 0;
			int foundationNumber = 0;
			foreach (SpecEntry entry in entries)
			{
				if (entry == null)
				{
					continue;
				}
				if (entry.Kind == SpecKind.Roof)
				{
					hasRoof = true;
					roofNumber = entry.DisplayNumber;
				}
				else if (entry.Kind == SpecKind.UpperFloor)
				{
					hasUpper = true;
					upperNumber = entry.DisplayNumber;
				}
				else if (entry.Kind == SpecKind.GroundFloor)
				{
					hasGround = true;
					groundNumber = entry.DisplayNumber;
				}
				else if (entry.Kind == SpecKind.Foundation)
				{
					hasFoundation = true;
					foundationNumber = entry.DisplayNumber;
				}
			}
			if (hasRoof)
			{
				sb.AppendLine("Role=Roof");
				sb.AppendLine("Number=" + roofNumber.ToString());
			}
			sb.AppendLine("Role=UpperSlab");
			sb.AppendLine("Included=" + (hasUpper ? "yes" : "no"));
			if (hasUpper)
			{
				sb.AppendLine("Number=" + upperNumber.ToString());
			}
			if (hasGround)
			{
				sb.AppendLine("Role=GroundSlab");
				sb.AppendLine("Number=" + groundNumber.ToString());
			}
			if (hasFoundation)
			{
				sb.AppendLine("Role=Foundation");
				sb.AppendLine("Number=" + foundationNumber.ToString());
			}
			List<int> numbers = (from e in entries
				where e != null && e.DisplayNumber > 0
				orderby e.DisplayNumber
				select e.DisplayNumber).ToList();
			bool sequential = true;
			for (int i = 0; i < numbers.Count; i++)
			{
				if (numbers[i] != i + 1)
				{
					sequential = false;
					break;
				}
			}
			sb.AppendLine("NumberingSequential=" + (sequential ? "yes" : "no"));
		}

		/// <summary>
		/// Resolves one target point per non-blank entry using the resolver for its kind, and
		/// audits each one. Only passed targets with a point get a dictionary entry. The ground
		/// slab id lookup matches the one in the marker loop.
		/// </summary>
		private static Dictionary<SpecKind, XYZ> BuildAutoMarkerPoints(Document doc, ViewSection view, List<SpecEntry> entries, StringBuilder audit, Level architecturalBaseLevel)
		{
			Dictionary<SpecKind, XYZ> points = new Dictionary<SpecKind, XYZ>();
			if (doc == null || view == null || entries == null)
			{
				return points;
			}
			if (audit != null)
			{
				audit.AppendLine("SPEC NOTE TARGET AUDIT");
				audit.AppendLine("----------------------");
				audit.AppendLine("Section=" + view.Name);
			}
			long groundSlabId = OneClickGround.GetReusableManualGroundSlabElementId(GalroLiaElementIdCompat.GetValue(view.Id));
			if (groundSlabId <= 0)
			{
				groundSlabId = OneClickGround.GetLastConsumedResultId();
			}
			foreach (SpecEntry entry in entries)
			{
				if (entry == null || string.IsNullOrWhiteSpace(entry.Body))
				{
					continue;
				}
				SectionTarget target = null;
				if (entry.Kind == SpecKind.Roof)
				{
					target = ResolveRoofTarget(doc, view);
				}
				else if (entry.Kind == SpecKind.UpperFloor)
				{
					target = ResolveUpperSlabTarget(doc, view, groundSlabId, architecturalBaseLevel);
				}
				else if (entry.Kind == SpecKind.GroundFloor)
				{
					target = ResolveGroundSlabTarget(doc, view, groundSlabId, architecturalBaseLevel);
				}
				else if (entry.Kind == SpecKind.Foundation)
				{
					target = ResolveFoundationTarget(doc, view);
				}
				AppendSpecNoteTargetAudit(audit, entry, groundSlabId, target);
				// Foundation audit comes from the target when there is one, otherwise from the
				// static text, which is cleared after printing so it cannot repeat on a later run.
				if (target != null && entry.Kind == SpecKind.Foundation && !string.IsNullOrEmpty(target.HandoffAudit))
				{
					audit.AppendLine(target.HandoffAudit);
				}
				else if (entry.Kind == SpecKind.Foundation && !string.IsNullOrEmpty(LastFoundationNoteHandoffAudit))
				{
					audit.AppendLine(LastFoundationNoteHandoffAudit);
					LastFoundationNoteHandoffAudit = "";
				}
				if (target != null && target.Point != null && target.Passed)
				{
					points[entry.Kind] = target.Point;
				}
			}
			return points;
		}

		/// <summary>
		/// Writes one audit block per note. The common lines come first, then lines only for the
		/// kind concerned, and finally Passed.
		/// </summary>
		private static void AppendSpecNoteTargetAudit(StringBuilder audit, SpecEntry entry, long selectedGroundId, SectionTarget hit)
		{
			if (audit == null || entry == null)
			{
				return;
			}
			int number = (entry.DisplayNumber > 0) ? entry.DisplayNumber : (int)entry.Kind;
			string role = "Unknown";
			if (entry.Kind == SpecKind.Roof)
			{
				role = "Roof";
			}
			else if (entry.Kind == SpecKind.UpperFloor)
			{
				role = "UpperSlab";
			}
			else if (entry.Kind == SpecKind.GroundFloor)
			{
				role = "GroundSlab";
			}
			else if (entry.Kind == SpecKind.Foundation)
			{
				role = "Foundation";
			}
			audit.AppendLine("Note=" + number.ToString());
			audit.AppendLine("Role=" + role);
			audit.AppendLine("TargetElementId=" + ((hit != null) ? hit.ElementIdValue.ToString() : ""));
			if (entry.Kind == SpecKind.GroundFloor)
			{
				audit.AppendLine("SelectedGroundSlabId=" + selectedGroundId.ToString());
			}
			if (entry.Kind == SpecKind.Foundation && hit != null)
			{
				audit.AppendLine("SourceWallId=" + hit.SourceWallId.ToString());
			}
			audit.AppendLine("TargetCategory=" + ((hit != null) ? (hit.Category ?? "") : ""));
			if (hit != null && hit.Point != null)
			{
				audit.AppendLine("TargetPointXYZ=" + hit.Point.X.ToString("0.###") + "," + hit.Point.Y.ToString("0.###") + "," + hit.Point.Z.ToString("0.###"));
			}
			else
			{
				audit.AppendLine("TargetPointXYZ=");
			}
			audit.AppendLine("PhysicalSectionIntersection=" + ((hit != null && hit.PhysicalIntersection) ? "yes" : "no"));
			if (entry.Kind == SpecKind.Roof)
			{
				audit.AppendLine("TargetIsActualRoof=" + ((hit != null && hit.Passed) ? "yes" : "no"));
			}
			if (entry.Kind == SpecKind.UpperFloor)
			{
				audit.AppendLine("TargetIsUpperSlab=" + ((hit != null && hit.Passed) ? "yes" : "no"));
			}
			if (entry.Kind == SpecKind.GroundFloor)
			{
				// Matches only when a ground slab was actually selected (id > 0) and the target is
				// that slab.
				audit.AppendLine("TargetMatchesGroundSlabSelection=" + ((hit != null && hit.ElementIdValue == selectedGroundId && selectedGroundId > 0) ? "yes" : "no"));
			}
			if (entry.Kind == SpecKind.Foundation)
			{
				audit.AppendLine("VisibleInSection=" + ((hit != null && hit.VisibleInSection) ? "yes" : "no"));
			}
			audit.AppendLine("CommonMiddleWallFallbackUsed=no");
			audit.AppendLine("Passed=" + ((hit != null && hit.Passed) ? "yes" : "no"));
		}

		/// <summary>
		/// Scans every roof in the document and keeps the one whose section cut begins furthest
		/// left (smallest u). On a tie the earlier roof wins, because only a strictly smaller u
		/// replaces it.
		/// </summary>
		private static SectionTarget ResolveRoofTarget(Document doc, ViewSection view)
		{
			SectionTarget best = null;
			double bestU = double.MaxValue;
			foreach (Element candidate in new FilteredElementCollector(doc).OfClass(typeof(RoofBase)).WhereElementIsNotElementType())
			{
				if (!(candidate is RoofBase element))
				{
					continue;
				}
				if (!TryElementSectionHitPoint(doc, view, element, out var point, out var uStation))
				{
					continue;
				}
				if (best != null && !(uStation < bestU))
				{
					continue;
				}
				bestU = uStation;
				SectionTarget target = new SectionTarget();
				target.Point = point;
				target.ElementIdValue = GalroLiaElementIdCompat.GetValue(element.Id);
				target.Category = "Roofs";
				target.PhysicalIntersection = true;
				target.Passed = true;
				target.Role = "Roof";
				best = target;
			}
			return best;
		}

		/// <summary>
		/// Among document floors classed UpperSuspended, excluding the selected ground slab, it
		/// keeps the one with the lowest bounding-box bottom that the section cuts. Returns null
		/// with no base level.
		/// </summary>
		private static SectionTarget ResolveUpperSlabTarget(Document doc, ViewSection view, long selectedGroundId, Level architecturalBaseLevel)
		{
			if (architecturalBaseLevel == null)
			{
				return null;
			}
			Floor groundSlab = ((selectedGroundId > 0) ? (doc.GetElement(GalroLiaElementIdCompat.Create(selectedGroundId)) as Floor) : null);
			double groundTopZ = double.MinValue;
			if (groundSlab != null)
			{
				BoundingBoxXYZ groundBox = null;
				try
				{
					groundBox = groundSlab.get_BoundingBox(null);
				}
				catch
				{
				}
				if (groundBox != null)
				{
					groundTopZ = groundBox.Max.Z;
				}
			}
			SectionTarget best = null;
			double bestMinZ = double.MaxValue;
			foreach (Floor floor in new FilteredElementCollector(doc).OfClass(typeof(Floor)).WhereElementIsNotElementType()
				.Cast<Floor>())
			{
				if (floor == null || (selectedGroundId > 0 && GalroLiaElementIdCompat.GetValue(floor.Id) == selectedGroundId) || !string.Equals(ClassifyFloorStoreyRole(doc, floor, architecturalBaseLevel, out var _, out var _, out var _), "UpperSuspended", StringComparison.Ordinal))
				{
					continue;
				}
				BoundingBoxXYZ box = null;
				try
				{
					box = floor.get_BoundingBox(null);
				}
				catch
				{
				}
				// When a ground slab is known, a floor whose bottom is less than 80 mm (≈ 0.262
				// ft) above the ground slab's top is skipped. With the ground top at 0.5 ft,
				// floors with bottoms below 0.762 ft are rejected.
				if (box == null || (groundTopZ > double.MinValue && box.Min.Z < groundTopZ + MmToFeet(80.0)) || !TryElementSectionHitPoint(doc, view, floor, out var point, out var _))
				{
					continue;
				}
				if (best != null && !(box.Min.Z < bestMinZ))
				{
					continue;
				}
				bestMinZ = box.Min.Z;
				SectionTarget target = new SectionTarget();
				target.Point = point;
				target.ElementIdValue = GalroLiaElementIdCompat.GetValue(floor.Id);
				target.Category = "Floor";
				target.PhysicalIntersection = true;
				target.Passed = true;
				target.Role = "UpperSlab";
				best = target;
			}
			return best;
		}

		private static SectionTarget ResolveGroundSlabTarget(Document doc, ViewSection view, long selectedGroundId, Level architecturalBaseLevel)
		{
			// With a selected ground slab, that slab is the target. When the section probe misses
			// it, its bounding-box centre projected onto the section plane is used, and Passed
			// stays true even though there is no physical intersection.
			if (selectedGroundId > 0)
			{
				if (!(doc.GetElement(GalroLiaElementIdCompat.Create(selectedGroundId)) is Floor floor))
				{
					return null;
				}
				XYZ point;
				double uStation;
				bool hit = TryElementSectionHitPoint(doc, view, floor, out point, out uStation);
				if (!hit || point == null)
				{
					XYZ floorCentrePoint = GetFloorCentrePoint(floor, view);
					if (floorCentrePoint == null)
					{
						return null;
					}
					point = ProjectPointToSectionPlane(view, floorCentrePoint);
					hit = false;
				}
				SectionTarget target = new SectionTarget();
				target.Point = point;
				target.ElementIdValue = selectedGroundId;
				target.Category = "Floor";
				target.PhysicalIntersection = hit;
				target.Passed = point != null;
				target.Role = "GroundSlab";
				return target;
			}
			// Without a selection, the leftmost GroundBase floor cut by the section is chosen, and
			// a missing base level gives null.
			if (architecturalBaseLevel == null)
			{
				return null;
			}
			SectionTarget best = null;
			double bestU = double.MaxValue;
			foreach (Floor candidate in new FilteredElementCollector(doc).OfClass(typeof(Floor)).WhereElementIsNotElementType()
				.Cast<Floor>())
			{
				if (candidate != null && string.Equals(ClassifyFloorStoreyRole(doc, candidate, architecturalBaseLevel, out var _, out var _, out var _), "GroundBase", StringComparison.Ordinal) && TryElementSectionHitPoint(doc, view, candidate, out var cutPoint, out var cutU))
				{
					if (best != null && !(cutU < bestU))
					{
						continue;
					}
					bestU = cutU;
					SectionTarget target = new SectionTarget();
					target.Point = cutPoint;
					target.ElementIdValue = GalroLiaElementIdCompat.GetValue(candidate.Id);
					target.Category = "Floor";
					target.PhysicalIntersection = true;
					target.Passed = true;
					target.Role = "GroundSlab";
					best = target;
				}
			}
			return best;
		}

		/// <summary>
		/// Chooses among the footings recorded as preserved and visible for this section, keeping
		/// the leftmost one. Each footing tries a solid cut first and falls back to a point from
		/// its bounding box. The handoff audit ends up on the target, or in the static field when
		/// nothing qualifies.
		/// </summary>
		private static SectionTarget ResolveFoundationTarget(Document doc, ViewSection view)
		{
			SectionTarget best = null;
			if (doc == null || view == null)
			{
				return null;
			}
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendLine("FOUNDATION NOTE TARGET HANDOFF");
			stringBuilder.AppendLine("------------------------------");
			stringBuilder.AppendLine("Section=" + view.Name);
			IList<GalroLiaFoundationSectionVisibility.PreservedCutFoundationRecord> preservedCutSystemsForSection = GalroLiaFoundationSectionVisibility.GetPreservedCutSystemsForSection(GalroLiaElementIdCompat.GetValue(view.Id));
			stringBuilder.AppendLine("PreservedFoundationCount=" + ((preservedCutSystemsForSection != null) ? preservedCutSystemsForSection.Count : 0).ToString());
			XYZ origin = view.Origin;
			XYZ right = view.RightDirection.Normalize();
			double bestU = double.MaxValue;
			long selectedFoundationId = 0L;
			bool solidHit = false;
			bool boxFallback = false;
			XYZ selectedPoint = null;
			if (preservedCutSystemsForSection != null)
			{
				for (int i = 0; i < preservedCutSystemsForSection.Count; i++)
				{
					GalroLiaFoundationSectionVisibility.PreservedCutFoundationRecord record = preservedCutSystemsForSection[i];
					if (record == null || record.WallFoundationId <= 0 || !record.FootingVisibleAfter)
					{
						continue;
					}
					// A recorded id that is no longer a wall foundation is logged as not a
					// candidate and skipped.
					if (!(doc.GetElement(GalroLiaElementIdCompat.Create(record.WallFoundationId)) is WallFoundation footing))
					{
						stringBuilder.AppendLine("SourceWallId=" + record.SourceWallId.ToString());
						stringBuilder.AppendLine("WallFoundationId=" + record.WallFoundationId.ToString());
						stringBuilder.AppendLine("FootingVisibleAfter=yes");
						stringBuilder.AppendLine("FootingSectionU=");
						stringBuilder.AppendLine("CandidateForNote4=no");
						continue;
					}
					XYZ point;
					double uStation;
					bool hit = TryElementSectionHitPoint(doc, view, footing, out point, out uStation);
					bool usedBox = false;
					if (!hit || point == null)
					{
						BoundingBoxXYZ box = null;
						try
						{
							box = footing.get_BoundingBox(view);
						}
						catch
						{
						}
						if (box == null)
						{
							try
							{
								box = footing.get_BoundingBox(null);
							}
							catch
							{
							}
						}
						if (box != null)
						{
							XYZ boxPoint = (box.Min + box.Max) * 0.5;
							// The fallback point is 25% of the box height below its top, at the
							// box centre in plan: a box with Z 0..2 gives Z = 1.5.
							boxPoint = new XYZ(boxPoint.X, boxPoint.Y, box.Max.Z - 0.25 * (box.Max.Z - box.Min.Z));
							point = ProjectPointToSectionPlane(view, boxPoint);
							// u of the fallback point, so it can be compared with solid hits for
							// the leftmost choice.
							uStation = (point - origin).DotProduct(right);
							hit = true;
							usedBox = true;
						}
					}
					stringBuilder.AppendLine("SourceWallId=" + record.SourceWallId.ToString());
					stringBuilder.AppendLine("WallFoundationId=" + record.WallFoundationId.ToString());
					stringBuilder.AppendLine("FootingVisibleAfter=" + (record.FootingVisibleAfter ? "yes" : "no"));
					stringBuilder.AppendLine("FootingSectionU=" + (hit ? (uStation * 304.8).ToString("0.###") : ""));
					stringBuilder.AppendLine("CandidateForNote4=" + ((hit && point != null) ? "yes" : "no"));
					if (!hit || point == null)
					{
						continue;
					}
					// Strictly smaller u wins, so on a tie the earlier record is kept.
					if (best != null && !(uStation < bestU))
					{
						continue;
					}
					bestU = uStation;
					selectedFoundationId = record.WallFoundationId;
					solidHit = !usedBox;
					boxFallback = usedBox;
					selectedPoint = point;
					SectionTarget target = new SectionTarget();
					target.Point = point;
					target.ElementIdValue = record.WallFoundationId;
					target.Category = "Structural Foundations";
					target.PhysicalIntersection = true;
					target.SourceWallId = record.SourceWallId;
					target.VisibleInSection = true;
					target.Passed = true;
					target.Role = "Foundation";
					best = target;
				}
			}
			stringBuilder.AppendLine("SelectedWallFoundationId=" + selectedFoundationId.ToString());
			stringBuilder.AppendLine("SelectionReason=LeftmostVisibleCutFooting");
			stringBuilder.AppendLine("SolidIntersectionSucceeded=" + (solidHit ? "yes" : "no"));
			stringBuilder.AppendLine("BBoxFallbackUsed=" + (boxFallback ? "yes" : "no"));
			if (selectedPoint != null)
			{
				stringBuilder.AppendLine("TargetPointXYZ=" + selectedPoint.X.ToString("0.###") + "," + selectedPoint.Y.ToString("0.###") + "," + selectedPoint.Z.ToString("0.###"));
			}
			else
			{
				stringBuilder.AppendLine("TargetPointXYZ=");
			}
			stringBuilder.AppendLine("TargetResolved=" + ((best != null && best.Passed) ? "yes" : "no"));
			if (best != null)
			{
				best.HandoffAudit = stringBuilder.ToString().TrimEnd(Array.Empty<char>());
			}
			else
			{
				LastFoundationNoteHandoffAudit = stringBuilder.ToString().TrimEnd(Array.Empty<char>());
			}
			return best;
		}

		/// <summary>
		/// Builds a probe line at the element's mid height, running along the view's right axis
		/// through the section plane, and intersects it with the element's solids. uStation is the
		/// smallest u of all hit segments; the point is set 15% of the hit span in from that left
		/// end. Returns false when the element has no box or solids, or when the probe meets
		/// nothing.
		/// </summary>
		private static bool TryElementSectionHitPoint(Document doc, View view, Element element, out XYZ point, out double uStation)
		{
			point = null;
			uStation = 0.0;
			if (doc == null || view == null || element == null)
			{
				return false;
			}
			XYZ origin = view.Origin;
			XYZ right = view.RightDirection.Normalize();
			XYZ viewDir = view.ViewDirection.Normalize();
			BoundingBoxXYZ box = null;
			try
			{
				box = element.get_BoundingBox(null);
			}
			catch
			{
			}
			if (box == null)
			{
				return false;
			}
			// The probe runs at the bounding box's mid height, so an element with no solid at that
			// height is missed.
			double midZ = 0.5 * (box.Min.Z + box.Max.Z);
			Line probe = null;
			try
			{
				// The probe spans ±80000 mm (≈ ±262 ft) along right from the view origin; elements
				// beyond that are not found.
				XYZ start = origin + right * -MmToFeet(80000.0);
				XYZ end = origin + right * MmToFeet(80000.0);
				start = new XYZ(start.X, start.Y, midZ);
				end = new XYZ(end.X, end.Y, midZ);
				// Removes each end's depth along the view direction so the probe lies in the
				// section plane.
				start -= viewDir * (start - origin).DotProduct(viewDir);
				end -= viewDir * (end - origin).DotProduct(viewDir);
				// Guards against a degenerate probe that would be too short to create a line.
				if (start.DistanceTo(end) > MmToFeet(10.0))
				{
					probe = Line.CreateBound(start, end);
				}
			}
			catch
			{
				return false;
			}
			if (probe == null)
			{
				return false;
			}
			List<Solid> solids = CollectElementSolids(element);
			SolidCurveIntersectionOptions options = new SolidCurveIntersectionOptions();
			double minU = double.MaxValue;
			double maxU = double.MinValue;
			XYZ firstHit = null;
			int segmentCount = 0;
			for (int i = 0; i < solids.Count; i++)
			{
				Solid solid = solids[i];
				if (solid == null || solid.Volume <= 1E-12)
				{
					continue;
				}
				try
				{
					SolidCurveIntersection intersection = solid.IntersectWithCurve(probe, options);
					if (intersection == null)
					{
						continue;
					}
					for (int j = 0; j < intersection.SegmentCount; j++)
					{
						Curve curveSegment = intersection.GetCurveSegment(j);
						if (curveSegment == null || !curveSegment.IsBound)
						{
							continue;
						}
						segmentCount++;
						XYZ endPoint = curveSegment.GetEndPoint(0);
						XYZ endPoint2 = curveSegment.GetEndPoint(1);
						double u0 = (endPoint - origin).DotProduct(right);
						double u1 = (endPoint2 - origin).DotProduct(right);
						if (u0 < minU)
						{
							minU = u0;
						}
						if (u0 > maxU)
						{
							maxU = u0;
						}
						if (u1 < minU)
						{
							minU = u1;
						}
						if (u1 > maxU)
						{
							maxU = u1;
						}
						if (firstHit == null)
						{
							firstHit = endPoint;
						}
					}
				}
				catch
				{
				}
			}
			if (segmentCount == 0 || firstHit == null)
			{
				return false;
			}
			// The leftmost hit defines the station used to rank candidates.
			uStation = minU;
			try
			{
				// Example: hits from u = 2 to u = 12 give a point at u = 2 + 0.15 × 10 = 3.5, at
				// mid height and projected into the section plane. If building it fails, the first
				// segment's start point is used instead.
				double inset = 0.15;
				point = firstHit;
				XYZ insetPoint = origin + right * (minU + inset * Math.Max(0.0, maxU - minU));
				insetPoint = new XYZ(insetPoint.X, insetPoint.Y, midZ);
				insetPoint -= viewDir * (insetPoint - origin).DotProduct(viewDir);
				point = insetPoint;
			}
			catch
			{
				point = firstHit;
			}
			return point != null;
		}

		/// <summary>
		/// Collects solids with positive volume, both at the top level and one level down inside
		/// geometry instances. Deeper nesting is not followed, and any failure returns what was
		/// collected so far.
		/// </summary>
		private static List<Solid> CollectElementSolids(Element element)
		{
			List<Solid> solids = new List<Solid>();
			if (element == null)
			{
				return solids;
			}
			try
			{
				Options options = new Options();
				options.ComputeReferences = false;
				options.IncludeNonVisibleObjects = false;
				GeometryElement geometry = element.get_Geometry(options);
				if (geometry == null)
				{
					return solids;
				}
				foreach (GeometryObject geometryObject in geometry)
				{
					Solid solid = geometryObject as Solid;
					if (solid != null && solid.Volume > 1E-12)
					{
						solids.Add(solid);
					}
					GeometryInstance instance = geometryObject as GeometryInstance;
					if (instance != null)
					{
						GeometryElement instanceGeometry = instance.GetInstanceGeometry();
						if (instanceGeometry != null)
						{
							foreach (GeometryObject nested in instanceGeometry)
							{
								if (nested is Solid nestedSolid && nestedSolid.Volume > 1E-12)
								{
									solids.Add(nestedSolid);
								}
							}
						}
					}
				}
			}
			catch
			{
			}
			return solids;
		}

		/// <summary>
		/// Removes the point's offset along the view direction from the view origin, putting it on
		/// the section plane. Null input, or a failure, returns the point unchanged.
		/// </summary>
		private static XYZ ProjectPointToSectionPlane(View view, XYZ world)
		{
			if (view == null || world == null)
			{
				return world;
			}
			try
			{
				XYZ viewDir = view.ViewDirection.Normalize();
				double depth = (world - view.Origin).DotProduct(viewDir);
				return world - viewDir * depth;
			}
			catch
			{
				return world;
			}
		}
	}
}
