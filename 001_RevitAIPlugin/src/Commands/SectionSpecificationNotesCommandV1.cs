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
	[Transaction(TransactionMode.Manual)]
	[Regeneration(RegenerationOption.Manual)]
	public class SectionSpecificationNotesCommandV1 : IExternalCommand
	{
		private enum SpecKind
		{
			Roof = 1,
			UpperFloor = 2,
			GroundFloor = 3,
			Foundation = 4
		}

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

			public string HandoffAudit = "";
		}

		private const string TextTypeName = "GALROLIA Spec Notes V1 3.25mm";

		private const string TextTypeNameLegacy = "AI Spec Notes V1 3.25mm";

		private const string BubbleTextTypeName = "GALROLIA Spec Bubble Number V1";

		private const string BubbleTextTypeNameLegacy = "AI Spec Bubble Number V1";

		private const string MarkerDigitTextTypeName = "GALROLIA Spec Section Marker Digit V1";

		private const string MarkerDigitTextTypeNameLegacy = "AI Spec Section Marker Digit V1";

		private const double TextSizeFeet = 0.01066272965879265;

		private const double BubbleTextSizeFeet = 0.011942257217847769;

		private const double NoteWidthPaperMm = 65.0;

		private const double NoteGapFromCropPaperMm = 12.0;

		private const double BubbleToTextGapPaperMm = 3.0;

		private const double NoteColumnBubbleDiameterPaperMm = 4.0;

		private const double PickedMarkerDiameterPaperMm = 4.0;

		private const double VerticalBlockGapPaperMm = 8.0;

		private const double ArcMatchTolerancePaperMm = 1.5;

		private const double MarkerBubbleWidthPaperFeet = 0.055;

		private const string RoofGableOrHipText = "Roof covering on 50x50mm purlins @ 600mm c/c fixed to timber trusses.\r\nTimber trusses/rafters to specialist design and engineer's approval.\r\nCeiling finish and insulation to client's/specification requirements.";

		private const string RoofMonoText = "Roof covering on 50x50mm purlins @ 600mm c/c fixed to mono-pitch rafters/trusses.\r\nAll timber members to specialist/engineer's design.\r\nProvide insulation and ceiling finish as specified.";

		private const string SlabGroundConcreteText = "Floor finish on screed over reinforced concrete slab on DPM over compacted hardcore/fill.\r\nConcrete thickness and reinforcement to engineer's specification.";

		private const string SlabSuspendedConcreteText = "Reinforced concrete suspended slab with beams/supports as indicated.\r\nThickness, reinforcement and bearing to engineer's specification.";

		private const string SlabTimberFloorText = "Structural timber joists or engineered timber floor as indicated.\r\nFlooring, acoustic treatment and ceiling finish to client's/specification requirements.";

		private const string FoundationStripText = "Concrete strip footing under load-bearing walls.\r\nFooting size, founding depth and reinforcement to engineer's specification and soil conditions.";

		private const string FoundationPadText = "Isolated reinforced concrete pad footing centered below column/support.\r\nPad size, depth and reinforcement to engineer's specification.";

		private const string FoundationRaftText = "Reinforced concrete raft slab with thickened edge beams as indicated.\r\nConcrete thickness, reinforcement, DPM and sub-base to engineer's specification.";

		private static string LastFoundationNoteHandoffAudit = "";

		public static int LastOneClickNotesCreated
		{
			get; private set;
		}

		public static int LastOneClickNotesUpdated
		{
			get; private set;
		}

		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			if (!GalroLiaLicenseGate.EnsureLicensed(commandData))
			{
				message = "GalroLia is not licensed.";
				return Result.Cancelled;
			}
			return ExecuteLicensed(commandData, ref message, elements);
		}

		internal Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			Document document = RevitCommandUtils.GetUidoc(commandData).Document;
			View activeView = document.ActiveView;
			// Only true section views are accepted. Elevations are also ViewSection objects but
			// are rejected by the ViewType test.
			if (!(activeView is ViewSection viewSection) || activeView.ViewType != ViewType.Section)
			{
				TaskDialog.Show("Section Notes", "Open a section view and run this command again.");
				return Result.Failed;
			}
			GalroLiaOneClickContext.SetupChoices setupChoices = new GalroLiaOneClickContext.SetupChoices();
			setupChoices.SpecNotesEnabled = true;
			string report;
			Result x = ExecuteForOneClick(document, viewSection, setupChoices, out report);
			if (!GalroLiaOneClickContext.SilentExecution)
			{
				if (x == Result.Succeeded)
				{
					GalroLiaUi.ShowTransient("Section notes complete");
				}
				else if (x != Result.Cancelled)
				{
					// The report is preferred over the message, so the detailed failure reason is
					// shown.
					GalroLiaUi.ShowFailure("Section Notes", "Could not place specification notes.\n" + (!string.IsNullOrEmpty(report) ? report : (message ?? "")));
				}
			}
			return x;
		}

		private static string BuildSpecBlockText(SpecKind kind, string body)
		{
			return ((kind != SpecKind.Roof) ? ((kind != SpecKind.UpperFloor) ? ((kind != SpecKind.GroundFloor) ? "FOUNDATION CONSTRUCTION:" : "GROUND FLOOR / SLAB CONSTRUCTION:") : "UPPER FLOOR / SUSPENDED SLAB CONSTRUCTION:") : "ROOF CONSTRUCTION:") + "\r\n" + body;
		}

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

		private static double PaperMmToModelFeet(View view, double paperMm)
		{
			int num = 100;
			try
			{
				// The view scale is floored at 1 and defaults to 100 if it cannot be read. At
				// 1:50, for example, 12 paper mm becomes 12 × 50 / 304.8 ≈ 1.97 ft.
				num = Math.Max(1, view.Scale);
			}
			catch
			{
			}
			return paperMm * (double)num / 304.8;
		}

		private static void DeleteExistingAiSpecElementsForKinds(Document doc, View view, List<SpecEntry> entries, ElementId bodyTypeId, ElementId bubbleTypeId, ElementId markerDigitTypeId, double noteColumnBubbleRadius, double pickedMarkerRadius, double arcTolModel, ref int replacedBlocks, ref int replacedMarkers)
		{
			if (entries == null || entries.Count == 0)
			{
				return;
			}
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
			List<TextNote> list = (from h in new FilteredElementCollector(doc, view.Id).OfClass(typeof(TextNote)).WhereElementIsNotElementType().Cast<TextNote>()
				where h != null
				select h).ToList();
			List<ElementId> list2 = new List<ElementId>();
			List<XYZ> list3 = new List<XYZ>();
			List<double> list4 = new List<double>();
			foreach (TextNote item2 in list)
			{
				ElementId val2 = item2.GetTypeId();
				string text = item2.Text ?? string.Empty;
				if (val2 == bodyTypeId)
				{
					foreach (SpecKind item3 in kinds)
					{
						string headingNeedle = GetHeadingNeedle(item3);
						if (text.IndexOf(headingNeedle, StringComparison.OrdinalIgnoreCase) >= 0)
						{
							list2.Add(item2.Id);
							replacedBlocks++;
							break;
						}
					}
					// Any note of either floor kind also matches the shared "FLOOR / SLAB
					// CONSTRUCTION:" suffix, so a block whose heading was for the other floor kind
					// is also replaced. The Contains check keeps a block already matched above
					// from being counted twice.
					if ((kinds.Contains(SpecKind.GroundFloor) || kinds.Contains(SpecKind.UpperFloor)) && text.IndexOf("FLOOR / SLAB CONSTRUCTION:", StringComparison.OrdinalIgnoreCase) >= 0 && !list2.Contains(item2.Id))
					{
						list2.Add(item2.Id);
						replacedBlocks++;
					}
				}
				else if (val2 == bubbleTypeId || val2 == markerDigitTypeId)
				{
					string text2 = (text ?? string.Empty).Trim();
					// Old digits are mapped to a kind by the numbers just assigned in this run,
					// not by the numbers they were drawn with. A digit belonging to a kind that is
					// not being replaced is left in place.
					if (!TryMatchDisplayDigit(text2, entries, out var kind) || !kinds.Contains(kind))
					{
						continue;
					}
					XYZ textNoteCenter = GetTextNoteCenter(item2, view);
					if (textNoteCenter != null)
					{
						list3.Add(textNoteCenter);
						// The radius is chosen by digit type so the circle match below uses the
						// size that kind of bubble was drawn with.
						list4.Add((val2 == bubbleTypeId) ? noteColumnBubbleRadius : pickedMarkerRadius);
					}
					list2.Add(item2.Id);
					if (val2 == markerDigitTypeId)
					{
						replacedMarkers++;
					}
				}
			}
			if (list3.Count > 0)
			{
				List<DetailCurve> list5 = new FilteredElementCollector(doc, view.Id).OfClass(typeof(CurveElement)).WhereElementIsNotElementType()
					.OfType<DetailCurve>()
					.ToList();
				for (int i = 0; i < list3.Count; i++)
				{
					XYZ center = list3[i];
					double radius = list4[i];
					foreach (DetailCurve item4 in list5)
					{
						if (item4 == null || list2.Contains(item4.Id) || !(item4.Location is LocationCurve locationCurve) || locationCurve.Curve == null || !(locationCurve.Curve is Arc arc) || !arc.IsBound || Math.Abs(arc.Length - Math.PI * 2.0 * arc.Radius) > Math.Max(0.01, arc.Radius * 0.15) || center.DistanceTo(arc.Center) > arcTolModel || Math.Abs(arc.Radius - radius) > arcTolModel)
						{
							continue;
						}
						list2.Add(item4.Id);
					}
				}
			}
			if (list2.Count <= 0)
			{
				return;
			}
			try
			{
				doc.Delete(list2);
			}
			catch
			{
			}
		}

		private static bool TryMatchDisplayDigit(string digit, List<SpecEntry> entries, out SpecKind kind)
		{
			kind = SpecKind.Roof;
			int result;
			// Only positive integers can match a display number. Any other text never matches.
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

		private static void AssignSequentialDisplayNumbers(List<SpecEntry> entries)
		{
			if (entries == null)
			{
				return;
			}
			// Blank entries receive no number. Numbering follows the enum order Roof, UpperFloor,
			// GroundFloor, Foundation, not list order.
			List<SpecEntry> list = (from e in entries
				where e != null && !string.IsNullOrWhiteSpace(e.Body)
				orderby (int)e.Kind
				select e).ToList();
			for (int i = 0; i < list.Count; i++)
			{
				list[i].DisplayNumber = i + 1;
			}
		}

		private static XYZ GetTextNoteCenter(TextNote tn, View view)
		{
			if (tn == null)
			{
				return null;
			}
			try
			{
				// The text anchor is preferred because bubbles are created centred on their
				// anchor. The bounding-box centre is used only if the anchor is unavailable.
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

		private static void AlignSpecBlockToLeftOfCrop(Document doc, View view, XYZ origin, XYZ right, XYZ up, double uCropMin, double gapModel, TextNote body, TextNote bubbleNumber, DetailCurve bubbleCircle)
		{
			if (body == null)
			{
				return;
			}
			double num = uCropMin - gapModel;
			double boundingBoxMaxU = GetBoundingBoxMaxU(body.get_BoundingBox(view), origin, right);
			if (!double.IsNaN(boundingBoxMaxU))
			{
				// A positive overlap moves the block left and a negative one moves it right, so
				// the right edge always lands on the target line.
				double num2 = boundingBoxMaxU - num;
				// Shifts below 1e-9 ft are ignored, which avoids a needless move and regenerate.
				if (!(Math.Abs(num2) < 1E-09))
				{
					XYZ xYZ = right.Negate() * num2;
					MoveSpecBlock(doc, body, bubbleNumber, bubbleCircle, xYZ);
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

		private static void ResolveVerticalOverlapWithNoteAbove(Document doc, View view, XYZ origin, XYZ right, XYZ up, double previousBlockMinV, double verticalGapModel, TextNote body, TextNote bubbleNumber, DetailCurve bubbleCircle)
		{
			if (body != null && !double.IsNaN(previousBlockMinV))
			{
				GetSpecBlockVExtents(view, origin, up, body, bubbleNumber, bubbleCircle, out var _, out var maxV);
				if (!double.IsNaN(maxV))
				{
					double num = previousBlockMinV - verticalGapModel;
					// A block is moved down only when its top intrudes into the gap below the
					// previous block. The move distance is exactly the overlap.
					if (!(maxV <= num))
					{
						double num2 = maxV - num;
						XYZ xYZ = up.Negate() * num2;
						MoveSpecBlock(doc, body, bubbleNumber, bubbleCircle, xYZ);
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

		private static void GetSpecBlockVExtents(View view, XYZ origin, XYZ up, TextNote body, TextNote bubbleNumber, DetailCurve bubbleCircle, out double minV, out double maxV)
		{
			minV = double.MaxValue;
			maxV = double.MinValue;
			ExpandVExtents((body != null) ? body.get_BoundingBox(view) : null, origin, up, ref minV, ref maxV);
			ExpandVExtents((bubbleNumber != null) ? bubbleNumber.get_BoundingBox(view) : null, origin, up, ref minV, ref maxV);
			ExpandVExtents((bubbleCircle != null) ? bubbleCircle.get_BoundingBox(view) : null, origin, up, ref minV, ref maxV);
			// NaN signals that there was no box at all, so callers skip moving or stacking that
			// block.
			if (minV == double.MaxValue || maxV == double.MinValue)
			{
				minV = double.NaN;
				maxV = double.NaN;
			}
		}

		private static void ExpandVExtents(BoundingBoxXYZ bb, XYZ origin, XYZ up, ref double minV, ref double maxV)
		{
			if (bb == null)
			{
				return;
			}
			// A null box transform is treated as identity, so a box given in world coordinates
			// projects correctly.
			Transform val = bb.Transform ?? Transform.Identity;
			foreach (XYZ item in new XYZ[8]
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
				double num = (val.OfPoint(item) - origin).DotProduct(up);
				if (num < minV)
				{
					minV = num;
				}
				if (num > maxV)
				{
					maxV = num;
				}
			}
		}

		private static void MoveSpecBlock(Document doc, TextNote body, TextNote bubbleNumber, DetailCurve bubbleCircle, XYZ move)
		{
			// Zero-length moves are skipped. The body, digit and circle move together so the
			// bubble stays attached to its text.
			if (move == null || move.GetLength() < 1E-12)
			{
				return;
			}
			try
			{
				List<ElementId> list = new List<ElementId>();
				if (body != null)
				{
					list.Add(body.Id);
				}
				if (bubbleNumber != null)
				{
					list.Add(bubbleNumber.Id);
				}
				if (bubbleCircle != null)
				{
					list.Add(bubbleCircle.Id);
				}
				if (list.Count > 0)
				{
					ElementTransformUtils.MoveElements(doc, list, move);
				}
			}
			catch
			{
			}
		}

		private static DetailCurve TryCreateCircleDetailCurve(Document doc, View view, XYZ center, double radius, XYZ right, XYZ up, ElementId lineStyleId)
		{
			try
			{
				XYZ normalize = right.Normalize();
				XYZ normalize2 = up.Normalize();
				double num = 6.282185307179586;
				Arc arc = Arc.Create(center, radius, 0.0, num, normalize, normalize2);
				DetailCurve val = doc.Create.NewDetailCurve(view, arc);
				if (val != null && lineStyleId != null && lineStyleId != ElementId.InvalidElementId)
				{
					try
					{
						GraphicsStyle val2 = doc.GetElement(lineStyleId) as GraphicsStyle;
						if (val2 != null)
						{
							val.LineStyle = val2;
						}
					}
					catch
					{
					}
				}
				return val;
			}
			catch
			{
			}
			return null;
		}

		private static TextNote TryCreateBubbleNumberText(Document doc, View view, XYZ center, string digit, ElementId bubbleTypeId, double widthPaper)
		{
			if (string.IsNullOrEmpty(digit))
			{
				return null;
			}
			try
			{
				TextNoteOptions val = new TextNoteOptions(bubbleTypeId);
				val.HorizontalAlignment = HorizontalTextAlignment.Center;
				val.VerticalAlignment = VerticalTextAlignment.Middle;
				val.Rotation = 0.0;
				return TextNote.Create(doc, view.Id, center, widthPaper, digit, val);
			}
			catch
			{
			}
			return null;
		}

		private static void TryMakeBoldishFont(TextNoteType t)
		{
			if (t == null)
			{
				return;
			}
			try
			{
				Parameter val2 = t.get_Parameter(BuiltInParameter.TEXT_FONT);
				if (val2 != null && !val2.IsReadOnly && val2.StorageType == StorageType.String)
				{
					string text = val2.AsString() ?? string.Empty;
					// A font already named with Black or Bold is kept. Any other font is replaced.
					if (text.IndexOf("Black", StringComparison.OrdinalIgnoreCase) < 0 && text.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) < 0)
					{
						val2.Set("Arial Black");
					}
				}
			}
			catch
			{
			}
		}

		private static ElementId ResolveMediumLineStyleIdForDetailCurves(Document doc)
		{
			// Preference order: exactly "Medium Lines", then any name containing "Medium", then
			// the first line style. InvalidElementId means the default style is kept.
			List<GraphicsStyle> list = (from e in new FilteredElementCollector(doc).OfClass(typeof(GraphicsStyle)).Cast<GraphicsStyle>()
				where e != null && e.Category != null && (e.Category.Name ?? string.Empty).IndexOf("Line", StringComparison.OrdinalIgnoreCase) >= 0
				select e).ToList();
			foreach (GraphicsStyle item in list)
			{
				if (string.Equals(item.Name ?? string.Empty, "Medium Lines", StringComparison.OrdinalIgnoreCase))
				{
					return item.Id;
				}
			}
			foreach (GraphicsStyle item2 in list)
			{
				if ((item2.Name ?? string.Empty).IndexOf("Medium", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return item2.Id;
				}
			}
			GraphicsStyle val = list.FirstOrDefault();
			if (val == null)
			{
				return ElementId.InvalidElementId;
			}
			return val.Id;
		}

		private static bool TryPickSpecificationEntries(out List<SpecEntry> entries)
		{
			entries = new List<SpecEntry>();
			// Dialog order is roof, foundation, upper floor, ground. Cancel at any step (null)
			// aborts everything, while "none" (empty) just omits that kind.
			string text = PickRoofBlock();
			if (text == null)
			{
				return false;
			}
			string text2 = PickFoundationBlock();
			if (text2 == null)
			{
				return false;
			}
			string text3 = PickUpperFloorBlock();
			if (text3 == null)
			{
				return false;
			}
			string text4 = PickGroundFloorBlock();
			if (text4 == null)
			{
				return false;
			}
			if (!string.IsNullOrEmpty(text))
			{
				entries.Add(new SpecEntry(SpecKind.Roof, text));
			}
			if (!string.IsNullOrEmpty(text3))
			{
				entries.Add(new SpecEntry(SpecKind.UpperFloor, text3));
			}
			if (!string.IsNullOrEmpty(text4))
			{
				entries.Add(new SpecEntry(SpecKind.GroundFloor, text4));
			}
			if (!string.IsNullOrEmpty(text2))
			{
				entries.Add(new SpecEntry(SpecKind.Foundation, text2));
			}
			return true;
		}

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
				// An existing sketch plane is kept. One is only created, in its own committed
				// transaction, when the view has none.
				if (view.SketchPlane != null)
				{
					return true;
				}
				using (Transaction val = new Transaction(doc, "Spec Notes — Ensure section work plane"))
				{
					val.Start();
					// The plane passes through the view origin with the view direction as its
					// normal, so picked points fall on the section plane.
					Plane val2 = Plane.CreateByNormalAndOrigin(view.ViewDirection, view.Origin);
					SketchPlane sketchPlane = SketchPlane.Create(doc, val2);
					view.SketchPlane = sketchPlane;
					try
					{
						doc.Regenerate();
					}
					catch
					{
					}
					val.Commit();
				}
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

		private static bool TryPickMarkerPoints(UIDocument uidoc, List<SpecEntry> entries, out Dictionary<SpecKind, XYZ> pickedByKind)
		{
			pickedByKind = new Dictionary<SpecKind, XYZ>();
			// An empty entry list succeeds with no picks. Esc makes the output null and returns
			// false.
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
				foreach (SpecEntry item in orderedEnumerable.ToList())
				{
					string promptText;
					if (item.Kind == SpecKind.Roof)
					{
						promptText = "Roof";
					}
					else if (item.Kind == SpecKind.UpperFloor)
					{
						promptText = "Upper floor / suspended slab";
					}
					else if (item.Kind == SpecKind.GroundFloor)
					{
						promptText = "Ground floor / slab";
					}
					else
					{
						promptText = "Foundation";
					}
					string promptText2 = "Pick location for marker " + item.DisplayNumber.ToString() + ": " + promptText;
					XYZ val = uidoc.Selection.PickPoint(promptText2);
					pickedByKind[item.Kind] = val;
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

		private static string PickRoofBlock()
		{
			TaskDialog val = new TaskDialog("Spec Notes — Roof");
			val.MainInstruction = "Roof type";
			val.MainContent = "Choose the roof specification note to add (or none).";
			val.CommonButtons = TaskDialogCommonButtons.Cancel;
			val.DefaultButton = TaskDialogResult.Cancel;
			TaskDialog val2 = val;
			val2.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Gable timber truss roof");
			val2.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Mono-pitch timber roof");
			val2.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Hip timber truss roof");
			val2.AddCommandLink(TaskDialogCommandLinkId.CommandLink4, "No roof note");
			TaskDialogResult val3 = val2.Show();
			if (val3 == TaskDialogResult.Cancel)
			{
				return null;
			}
			if (val3 == TaskDialogResult.CommandLink4)
			{
				return string.Empty;
			}
			if (val3 == TaskDialogResult.CommandLink1 || val3 == TaskDialogResult.CommandLink3)
			{
				return RoofGableOrHipText;
			}
			if (val3 == TaskDialogResult.CommandLink2)
			{
				return RoofMonoText;
			}
			return string.Empty;
		}

		private static string PickFoundationBlock()
		{
			TaskDialog val = new TaskDialog("Spec Notes — Foundation");
			val.MainInstruction = "Foundation type";
			val.MainContent = "Choose the foundation specification note to add (or none).";
			val.CommonButtons = TaskDialogCommonButtons.Cancel;
			val.DefaultButton = TaskDialogResult.Cancel;
			TaskDialog val2 = val;
			val2.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Strip foundation");
			val2.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Pad foundation");
			val2.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Raft foundation");
			val2.AddCommandLink(TaskDialogCommandLinkId.CommandLink4, "No foundation note");
			TaskDialogResult val3 = val2.Show();
			if (val3 == TaskDialogResult.Cancel)
			{
				return null;
			}
			if (val3 == TaskDialogResult.CommandLink4)
			{
				return string.Empty;
			}
			if (val3 == TaskDialogResult.CommandLink1)
			{
				return FoundationStripText;
			}
			if (val3 == TaskDialogResult.CommandLink2)
			{
				return FoundationPadText;
			}
			if (val3 == TaskDialogResult.CommandLink3)
			{
				return FoundationRaftText;
			}
			return string.Empty;
		}

		private static string PickGroundFloorBlock()
		{
			TaskDialog val = new TaskDialog("Spec Notes — Ground Floor / Ground Slab");
			val.MainInstruction = "Ground floor / ground slab";
			val.MainContent = "Choose the ground-bearing slab note (or none).";
			val.CommonButtons = TaskDialogCommonButtons.Cancel;
			val.DefaultButton = TaskDialogResult.Cancel;
			TaskDialog val2 = val;
			val2.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Ground concrete slab");
			val2.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "No ground-floor slab note");
			TaskDialogResult val3 = val2.Show();
			if (val3 == TaskDialogResult.Cancel)
			{
				return null;
			}
			if (val3 == TaskDialogResult.CommandLink2)
			{
				return string.Empty;
			}
			if (val3 == TaskDialogResult.CommandLink1)
			{
				return SlabGroundConcreteText;
			}
			return string.Empty;
		}

		private static string PickUpperFloorBlock()
		{
			TaskDialog val = new TaskDialog("Spec Notes — Upper Floor / Suspended Floor");
			val.MainInstruction = "Upper floor / suspended floor";
			val.MainContent = "Choose the typical Level 2+ / suspended floor construction note (or none).";
			val.CommonButtons = TaskDialogCommonButtons.Cancel;
			val.DefaultButton = TaskDialogResult.Cancel;
			TaskDialog val2 = val;
			val2.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Suspended concrete slab");
			val2.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Timber floor");
			val2.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "No upper-floor note");
			TaskDialogResult val3 = val2.Show();
			if (val3 == TaskDialogResult.Cancel)
			{
				return null;
			}
			if (val3 == TaskDialogResult.CommandLink3)
			{
				return string.Empty;
			}
			if (val3 == TaskDialogResult.CommandLink1)
			{
				return SlabSuspendedConcreteText;
			}
			if (val3 == TaskDialogResult.CommandLink2)
			{
				return SlabTimberFloorText;
			}
			return string.Empty;
		}

		private static TextNoteType GetOrCreateSpecTextType(Document doc, TextNoteType baseType, string typeName, double textSizeFeet, string legacyTypeName = null)
		{
			// An existing type under the new or legacy name is reused, and its size is reset each
			// run. Otherwise the type is duplicated from the default text type under the new name.
			if (GalroLiaNamedIdentities.FindTypeByNames<TextNoteType>(doc, new string[2] { typeName, legacyTypeName }) is TextNoteType textNoteType)
			{
				TrySetTextSize(textNoteType, textSizeFeet);
				return textNoteType;
			}
			ElementType val = baseType.Duplicate(typeName);
			if (!(val is TextNoteType textNoteType2))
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
				Parameter val2 = t.get_Parameter(BuiltInParameter.TEXT_SIZE);
				if (val2 != null && !val2.IsReadOnly)
				{
					val2.Set(textSizeFeet);
				}
			}
			catch
			{
			}
		}

		private static double ClampNoteWidth(Document doc, ElementId typeId, double requestedPaperFeet)
		{
			try
			{
				// The requested width is clamped to the limits for that type. If the query throws,
				// it falls back to at least 0.05 ft.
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
				foreach (XYZ item in new XYZ[8]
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
					// Crop box corners are in the box's own frame, so they are transformed to
					// world coordinates before being projected onto right and up.
					XYZ val = transform.OfPoint(item);
					double num = (val - origin).DotProduct(right);
					double num2 = (val - origin).DotProduct(up);
					if (num < uMin)
					{
						uMin = num;
					}
					if (num > uMax)
					{
						uMax = num;
					}
					if (num2 < vMin)
					{
						vMin = num2;
					}
					if (num2 > vMax)
					{
						vMax = num2;
					}
				}
				return;
			}
			// Without an active crop box, a ±20 m square around the view origin stands in for the
			// crop.
			double num3 = MmToFeet(20000.0);
			uMin = 0.0 - num3;
			uMax = num3;
			vMin = 0.0 - num3;
			vMax = num3;
		}

		private static XYZ UvToWorld(XYZ origin, XYZ right, XYZ up, double u, double v)
		{
			return origin + right * u + up * v;
		}

		private static double GetBubbleRadiusModelFeet(View view, double diameterPaperMm)
		{
			int num = 100;
			try
			{
				num = Math.Max(1, view.Scale);
			}
			catch
			{
			}
			// The radius is half the paper diameter times the scale. A 4 mm bubble at 1:100 gives
			// a 200 mm radius, about 0.656 ft.
			return MmToFeet(diameterPaperMm * 0.5 * (double)num);
		}

		private static List<XYZ> ResolveUpperFloorMarkerCenters(Document doc, View view, XYZ representativePick, ElementId resolvedUpperSlabId, ElementId selectedGroundSlabId, Level architecturalBaseLevel, out string report)
		{
			List<XYZ> list = new List<XYZ>();
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendLine("UPPER FLOOR SPEC MARKER REPLICATION");
			stringBuilder.AppendLine("-----------------------------------");
			stringBuilder.AppendLine("ArchitecturalBaseLevel=" + ((architecturalBaseLevel != null) ? (architecturalBaseLevel.Name ?? "") : ""));
			stringBuilder.AppendLine("ArchitecturalBaseElevationMm=" + ((architecturalBaseLevel != null) ? (architecturalBaseLevel.Elevation * 304.8).ToString("0.###") : ""));
			stringBuilder.AppendLine("resolvedUpperSlabId=" + ((resolvedUpperSlabId != null) ? GalroLiaElementIdCompat.GetValue(resolvedUpperSlabId).ToString() : "0"));
			stringBuilder.AppendLine("SelectedGroundSlabId=" + ((selectedGroundSlabId != null) ? GalroLiaElementIdCompat.GetValue(selectedGroundSlabId).ToString() : "0"));
			stringBuilder.AppendLine("representativePick=" + ((representativePick != null) ? (representativePick.X.ToString("0.###") + "," + representativePick.Y.ToString("0.###") + "," + representativePick.Z.ToString("0.###")) : "null"));
			ElementId val = ElementId.InvalidElementId;
			ElementId val2 = ElementId.InvalidElementId;
			List<ElementId> list2 = new List<ElementId>();
			int num = 0;
			bool flag = false;
			try
			{
				XYZ origin = view.Origin;
				XYZ val3 = view.RightDirection.Normalize();
				XYZ up = view.UpDirection.Normalize();
				double num2 = MmToFeet(75.0);
				Floor val4 = null;
				if (resolvedUpperSlabId != null && resolvedUpperSlabId != ElementId.InvalidElementId)
				{
					val4 = doc.GetElement(resolvedUpperSlabId) as Floor;
					// The resolved upper slab is rejected if it is the selected ground slab. This
					// keeps any ground floor from carrying the upper marker.
					if (val4 != null && (selectedGroundSlabId == null || selectedGroundSlabId == ElementId.InvalidElementId || val4.Id != selectedGroundSlabId))
					{
						flag = true;
					}
					else
					{
						val4 = null;
					}
				}
				if (val4 == null || val4.FloorType == null)
				{
					stringBuilder.AppendLine("representativeUpperFloorId=0");
					stringBuilder.AppendLine("UpperSlabMarkerFloorIds=");
					stringBuilder.AppendLine("GroundBaseFloorsRejected=0");
					stringBuilder.AppendLine("UpperSlabMarkerUsesAnyGroundFloor=no");
					stringBuilder.AppendLine("markersCreated=0");
					stringBuilder.AppendLine("fallbackSingleMarkerUsed=no");
					stringBuilder.AppendLine("UpperSlabAuthority=MissingResolvedUpperSlab");
					report = stringBuilder.ToString().TrimEnd(Array.Empty<char>());
					return list;
				}
				val = val4.Id;
				val2 = val4.FloorType.Id;
				List<Floor> list3 = (from e in new FilteredElementCollector(doc, view.Id).OfClass(typeof(Floor)).WhereElementIsNotElementType()
					.Cast<Floor>()
					where e != null
					select e).ToList();
				// The marker-point preference is: a point above the bounding-box centre, then the
				// box centre, then the caller's point.
				XYZ val6 = DeriveUpperFloorMarkerPoint(val4, view, origin, val3, up);
				if (val6 == null)
				{
					val6 = GetFloorCentrePoint(val4, view);
				}
				if (val6 == null)
				{
					val6 = representativePick;
				}
				if (val6 != null)
				{
					list.Add(val6);
					list2.Add(val4.Id);
				}
				for (int i = 0; i < list3.Count; i++)
				{
					Floor val7 = list3[i];
					string text = (val7.FloorType != null) ? (val7.FloorType.Name ?? "") : "";
					string role = ClassifyFloorStoreyRole(doc, val7, architecturalBaseLevel, out var floorLevel, out var floorLevelElevMm, out var rejectReason);
					bool isResolvedUpper = resolvedUpperSlabId != null && val7.Id == resolvedUpperSlabId;
					bool isSelectedGround = selectedGroundSlabId != null && selectedGroundSlabId != ElementId.InvalidElementId && val7.Id == selectedGroundSlabId;
					bool eligible = false;
					if (isResolvedUpper)
					{
						eligible = true;
						rejectReason = "";
						if (string.IsNullOrEmpty(role) || role == "Unknown")
						{
							role = "UpperSuspended";
						}
					}
					else if (isSelectedGround)
					{
						role = "GroundBase";
						rejectReason = "SelectedGroundSlabId";
						num++;
					}
					else if (string.Equals(role, "GroundBase", StringComparison.Ordinal))
					{
						rejectReason = "FloorAtOrBelowArchitecturalBaseLevel";
						num++;
					}
					else if (!string.Equals(role, "UpperSuspended", StringComparison.Ordinal))
					{
						if (string.IsNullOrEmpty(rejectReason))
						{
							rejectReason = "FloorRoleUnknown";
						}
					}
					else if (val7.FloorType == null || val7.FloorType.Id != val2)
					{
						rejectReason = "FloorTypeMismatch";
					}
					else if (!FloorIntersectsSectionCut(val7, view, num2))
					{
						rejectReason = "NoPhysicalSectionIntersection";
					}
					else
					{
						eligible = true;
						rejectReason = "";
					}
					stringBuilder.AppendLine("FloorId=" + GalroLiaElementIdCompat.GetValue(val7.Id).ToString());
					stringBuilder.AppendLine("FloorType=" + text);
					stringBuilder.AppendLine("FloorLevel=" + ((floorLevel != null) ? (floorLevel.Name ?? "") : ""));
					stringBuilder.AppendLine("FloorLevelElevationMm=" + floorLevelElevMm.ToString("0.###"));
					stringBuilder.AppendLine("ClassifiedRole=" + role);
					stringBuilder.AppendLine("EligibleForUpperMarker=" + (eligible ? "yes" : "no"));
					stringBuilder.AppendLine("RejectReason=" + rejectReason);
					// A floor already holding a marker is skipped, so the representative slab is
					// never marked twice.
					if (!eligible || list2.Contains(val7.Id))
					{
						continue;
					}
					XYZ floorCentrePoint2 = GetFloorCentrePoint(val7, view);
					XYZ xYZ2 = DeriveUpperFloorMarkerPoint(val7, view, origin, val3, up);
					if (xYZ2 == null)
					{
						xYZ2 = floorCentrePoint2;
					}
					if (xYZ2 != null)
					{
						list.Add(xYZ2);
						list2.Add(val7.Id);
					}
				}
			}
			catch
			{
				list.Clear();
				list2.Clear();
			}
			bool flag3 = false;
			if (selectedGroundSlabId != null && selectedGroundSlabId != ElementId.InvalidElementId)
			{
				foreach (ElementId item in list2)
				{
					if (item == selectedGroundSlabId)
					{
						flag3 = true;
						break;
					}
				}
			}
			stringBuilder.AppendLine("representativeUpperFloorId=" + GalroLiaElementIdCompat.GetValue(val).ToString());
			stringBuilder.AppendLine("representativeFloorTypeId=" + GalroLiaElementIdCompat.GetValue(val2).ToString());
			stringBuilder.AppendLine("UpperSlabMarkerFloorIds=" + string.Join(",", list2.Select((ElementId e) => GalroLiaElementIdCompat.GetValue(e).ToString())));
			stringBuilder.AppendLine("GroundBaseFloorsRejected=" + num.ToString());
			stringBuilder.AppendLine("UpperSlabMarkerUsesAnyGroundFloor=" + (flag3 ? "yes" : "no"));
			stringBuilder.AppendLine("markersCreated=" + list.Count.ToString());
			stringBuilder.AppendLine("UpperSlabAuthority=" + (flag ? "ResolvedUpperSlabTarget" : "None"));
			report = stringBuilder.ToString().TrimEnd(Array.Empty<char>());
			return list;
		}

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
			XYZ val = view.ViewDirection.Normalize();
			double num = double.MaxValue;
			double num2 = double.MinValue;
			XYZ[] array = new XYZ[8]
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
			foreach (XYZ val2 in array)
			{
				double num3 = (val2 - origin).DotProduct(val);
				if (num3 < num)
				{
					num = num3;
				}
				if (num3 > num2)
				{
					num2 = num3;
				}
			}
			// The bounding-box corners are projected onto the view direction. The floor counts as
			// cut only if that depth range reaches within tol of the plane from both sides.
			if (num > tol || num2 < 0.0 - tol)
			{
				return false;
			}
			return true;
		}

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
			double num = double.MaxValue;
			double num2 = double.MinValue;
			double num3 = double.MaxValue;
			double num4 = double.MinValue;
			XYZ[] array = new XYZ[8]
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
			foreach (XYZ val in array)
			{
				double num5 = (val - origin).DotProduct(right);
				double num6 = (val - origin).DotProduct(up);
				if (num5 < num)
				{
					num = num5;
				}
				if (num5 > num2)
				{
					num2 = num5;
				}
				if (num6 < num3)
				{
					num3 = num6;
				}
				if (num6 > num4)
				{
					num4 = num6;
				}
			}
			double num7 = 0.5 * (num + num2);
			// The marker is centred horizontally on the floor's extent and lifted 40 mm above its
			// vertical midpoint.
			double num8 = 0.5 * (num3 + num4) + MmToFeet(40.0);
			return origin + right * num7 + up * num8;
		}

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

		private static double GetBoundingBoxMaxU(BoundingBoxXYZ bb, XYZ origin, XYZ right)
		{
			if (bb == null)
			{
				return double.NaN;
			}
			Transform val = bb.Transform ?? Transform.Identity;
			XYZ[] array = new XYZ[8]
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
			double num = double.MinValue;
			XYZ[] array2 = array;
			foreach (XYZ val10 in array2)
			{
				double num2 = (val.OfPoint(val10) - origin).DotProduct(right);
				if (num2 > num)
				{
					num = num2;
				}
			}
			return num;
		}

		private static double MmToFeet(double mm)
		{
			return mm / 304.8;
		}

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
				// Notes turned off is reported as Cancelled, not Failed, so Execute shows no
				// failure dialog.
				return Result.Cancelled;
			}
			GalroLiaOneClickContext.AttachSetup(setup, view);
			try
			{
				Result result = ExecuteOneClickCore(doc, view, setup, stringBuilder);
				report = stringBuilder.ToString();
				return result;
			}
			finally
			{
				// The one-click context is always cleared, even if the core throws.
				GalroLiaOneClickContext.ClearActive();
			}
		}

		private Result ExecuteOneClickCore(Document doc, ViewSection view, GalroLiaOneClickContext.SetupChoices setup, StringBuilder sb)
		{
			List<SpecEntry> list = BuildEntriesFromSetup(setup);
			if (list == null || list.Count == 0)
			{
				sb.AppendLine("Result=Skipped");
				sb.AppendLine("FailureReason=NoNotesSelected");
				return Result.Cancelled;
			}
			Level architecturalBaseLevel;
			string method;
			string planSummary;
			bool num = TryResolveSpecNotesArchitecturalBaseLevel(doc, setup, out architecturalBaseLevel, out method, out planSummary);
			// Run mode is reported as OneClick when running silently or when floor plans were
			// selected.
			bool flag = GalroLiaOneClickContext.SilentExecution || (setup != null && setup.SelectedFloorPlanIds != null && setup.SelectedFloorPlanIds.Count > 0);
			sb.AppendLine("ExecutionMode=" + (flag ? "OneClick" : "Manual"));
			sb.AppendLine("PreviousGalroLiaCommandRequired=no");
			sb.AppendLine("FloorRoleResolutionSucceeded=" + (num ? "yes" : "no"));
			sb.AppendLine("ArchitecturalBaseLevel=" + ((architecturalBaseLevel != null) ? (architecturalBaseLevel.Name ?? "") : ""));
			sb.AppendLine("ArchitecturalBaseElevationMm=" + ((architecturalBaseLevel != null) ? (architecturalBaseLevel.Elevation * 304.8).ToString("0.###") : ""));
			sb.AppendLine("TargetLevelResolutionMethod=" + method);
			sb.AppendLine("SelectedArchitecturalFloorPlans=" + planSummary);
			sb.AppendLine();
			// This may remove the UpperFloor entry when no upper slab resolves, so every later
			// count and number depends on it running first.
			ApplyUpperSlabRoleEligibility(doc, view, list, sb, architecturalBaseLevel);
			// Numbers are assigned after the upper-floor filter has run, so a dropped upper-floor
			// note leaves no gap. For example, Roof, Ground and Foundation become 1, 2 and 3.
			AssignSequentialDisplayNumbers(list);
			AppendSpecNoteRoleNumbersAudit(list, sb);
			if (list.Count == 0)
			{
				sb.AppendLine("Result=Skipped");
				sb.AppendLine("FailureReason=NoEligibleNotesAfterRoleFilter");
				return Result.Cancelled;
			}
			ElementId defaultElementTypeId = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
			if (defaultElementTypeId == null || defaultElementTypeId == ElementId.InvalidElementId)
			{
				sb.AppendLine("Result=Failed");
				sb.AppendLine("FailureReason=NoDefaultTextNoteType");
				return Result.Failed;
			}
			TextNoteType val = doc.GetElement(defaultElementTypeId) as TextNoteType;
			if (val == null)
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
			Dictionary<SpecKind, XYZ> pickedMarkerByKind = BuildAutoMarkerPoints(doc, view, list, sb, architecturalBaseLevel);
			try
			{
				int created = 0;
				int replacedBlocks = 0;
				int markersPlaced = 0;
				int replacedMarkers = 0;
				string failureReason2 = "";
				using (Transaction val2 = new Transaction(doc, "GALROLIA Spec Notes"))
				{
					val2.Start();
					TextNoteType orCreateSpecTextType = GetOrCreateSpecTextType(doc, val, TextTypeName, TextSizeFeet, TextTypeNameLegacy);
					TextNoteType orCreateSpecTextType2 = GetOrCreateSpecTextType(doc, val, BubbleTextTypeName, BubbleTextSizeFeet, BubbleTextTypeNameLegacy);
					TextNoteType orCreateSpecTextType3 = GetOrCreateSpecTextType(doc, val, MarkerDigitTextTypeName, TextSizeFeet, MarkerDigitTextTypeNameLegacy);
					if (orCreateSpecTextType == null || orCreateSpecTextType2 == null || orCreateSpecTextType3 == null)
					{
						val2.RollBack();
						sb.AppendLine("Result=Failed");
						sb.AppendLine("FailureReason=TextTypeCreateFailed");
						return Result.Failed;
					}
					TryMakeBoldishFont(orCreateSpecTextType2);
					// Widths are paper-space feet; 65 mm of paper is about 0.213 ft.
					double num2 = ClampNoteWidth(doc, orCreateSpecTextType.Id, NoteWidthPaperMm / 304.8);
					double num3 = ClampNoteWidth(doc, orCreateSpecTextType2.Id, 0.12);
					double num4 = ClampNoteWidth(doc, orCreateSpecTextType3.Id, MarkerBubbleWidthPaperFeet);
					Level val3 = architecturalBaseLevel;
					XYZ origin = view.Origin;
					XYZ val4 = view.RightDirection.Normalize();
					XYZ val5 = view.UpDirection.Normalize();
					double uMin;
					double uMax;
					double vMin;
					double vMax;
					GetCropUvExtents(view, origin, val4, val5, out uMin, out uMax, out vMin, out vMax);
					double num5 = uMax - uMin;
					double num6 = vMax - vMin;
					// A crop under 50 mm of model size in either direction aborts the run with a
					// rollback, so nothing is deleted.
					if (num5 < MmToFeet(50.0) || num6 < MmToFeet(50.0))
					{
						val2.RollBack();
						sb.AppendLine("Result=Failed");
						sb.AppendLine("FailureReason=CropTooSmall");
						return Result.Failed;
					}
					double modelFeet = GetBubbleRadiusModelFeet(view, NoteColumnBubbleDiameterPaperMm);
					double modelFeet2 = GetBubbleRadiusModelFeet(view, PickedMarkerDiameterPaperMm);
					double modelFeet3 = PaperMmToModelFeet(view, NoteGapFromCropPaperMm);
					double modelFeet4 = PaperMmToModelFeet(view, NoteWidthPaperMm);
					double modelFeet5 = PaperMmToModelFeet(view, BubbleToTextGapPaperMm);
					double modelFeet6 = PaperMmToModelFeet(view, VerticalBlockGapPaperMm);
					double tol = PaperMmToModelFeet(view, ArcMatchTolerancePaperMm);
					// The left edge of the note column is the crop's left edge, minus the gap,
					// minus the note width. At scale 100, for example, 12 mm and 65 mm of paper
					// give 3.94 ft and 21.33 ft of model distance.
					double num7 = uMin - modelFeet3 - modelFeet4;
					// The bubble centre sits one bubble-to-text gap plus one radius further left,
					// so the circle's right edge just meets the text gap.
					double num8 = num7 - modelFeet5 - modelFeet;
					ElementId lineStyleId = ResolveMediumLineStyleIdForDetailCurves(doc);
					// Old blocks and markers must be deleted after the types are resolved and
					// before new ones are created. Otherwise the new digits and circles would
					// match the deletion filters and be removed in the same transaction.
					DeleteExistingAiSpecElementsForKinds(doc, view, list, orCreateSpecTextType.Id, orCreateSpecTextType2.Id, orCreateSpecTextType3.Id, modelFeet, modelFeet2, tol, ref replacedBlocks, ref replacedMarkers);
					List<SpecEntry> selectedEntries = (from e in list
						where e != null && !string.IsNullOrWhiteSpace(e.Body)
						orderby (int)e.Kind
						select e).ToList();
					double num9 = double.NaN;
					foreach (SpecEntry item in selectedEntries)
					{
						// If no display number has been assigned, the enum value (1 to 4) is used
						// as the digit.
						int num10 = (item.DisplayNumber > 0) ? item.DisplayNumber : (int)item.Kind;
						string value = BuildSpecBlockText(item.Kind, item.Body.Trim());
						// Each kind is given a default top position at a fixed fraction of the
						// crop height: 20%, 40%, 60% or 80% down from the top. The overlap pass
						// may push it lower.
						double blockTopV = GetBlockTopV(item.Kind, vMin, vMax, num6);
						// The bubble centre is dropped by one radius so the top of the circle
						// lines up with the top of the text block.
						double v = blockTopV - modelFeet;
						XYZ val6 = UvToWorld(origin, val4, val5, num8, v);
						DetailCurve bubbleCircle = TryCreateCircleDetailCurve(doc, view, val6, modelFeet, val4, val5, lineStyleId);
						TextNote val7 = TryCreateBubbleNumberText(doc, view, val6, num10.ToString(), orCreateSpecTextType2.Id, num3);
						XYZ move = UvToWorld(origin, val4, val5, num7, blockTopV);
						TextNoteOptions val8 = new TextNoteOptions(orCreateSpecTextType.Id);
						val8.HorizontalAlignment = HorizontalTextAlignment.Left;
						val8.VerticalAlignment = VerticalTextAlignment.Top;
						val8.Rotation = 0.0;
						TextNote val9 = TextNote.Create(doc, view.Id, move, num2, value, val8);
						if (val9 == null)
						{
							continue;
						}
						created++;
						// Regenerate before aligning, because the new note's bounding box is
						// needed to measure how far it overhangs the gap line.
						doc.Regenerate();
						// Blocks are first pushed horizontally so their right edge sits exactly
						// modelFeet3 left of the crop. Only then are they pushed down clear of the
						// block above.
						AlignSpecBlockToLeftOfCrop(doc, view, origin, val4, val5, uMin, modelFeet3, val9, val7, bubbleCircle);
						if (!double.IsNaN(num9))
						{
							ResolveVerticalOverlapWithNoteAbove(doc, view, origin, val4, val5, num9, modelFeet6, val9, val7, bubbleCircle);
						}
						// The lowest extent of this block, including its bubble, becomes the limit
						// that the next block must stay below. The entries are sorted by kind, so
						// blocks stack top-down from Roof to Foundation.
						GetSpecBlockVExtents(view, origin, val5, val9, val7, bubbleCircle, out var minV, out var _);
						if (!double.IsNaN(minV))
						{
							num9 = minV;
						}
					}
					foreach (SpecEntry item2 in selectedEntries)
					{
						XYZ value2;
						if (!pickedMarkerByKind.TryGetValue(item2.Kind, out value2))
						{
							continue;
						}
						int num11 = (item2.DisplayNumber > 0) ? item2.DisplayNumber : (int)item2.Kind;
						List<XYZ> list2 = new List<XYZ>();
						if (item2.Kind == SpecKind.UpperFloor)
						{
							// The selected ground slab is looked up for this section first,
							// falling back to the last selection, the same way as in eligibility
							// and target resolution. This keeps all three consistent.
							long num12 = OneClickGround.GetReusableManualGroundSlabElementId(GalroLiaElementIdCompat.GetValue(view.Id));
							if (num12 <= 0)
							{
								num12 = OneClickGround.GetLastConsumedResultId();
							}
							SectionTarget b = ResolveUpperSlabTarget(doc, view, num12, val3);
							ElementId val10 = ElementId.InvalidElementId;
							if (b != null && b.Passed && b.ElementIdValue > 0)
							{
								val10 = GalroLiaElementIdCompat.Create(b.ElementIdValue);
							}
							ElementId val11 = ((num12 > 0) ? GalroLiaElementIdCompat.Create(num12) : ElementId.InvalidElementId);
							string report;
							List<XYZ> list3 = ResolveUpperFloorMarkerCenters(doc, view, value2, val10, val11, val3, out report);
							if (!string.IsNullOrEmpty(report))
							{
								failureReason2 = report;
							}
							list2 = list3;
						}
						else
						{
							list2.Add(value2);
						}
						// If replication yields no centres, a single marker is placed at the
						// resolved target point, so an upper-floor note always gets at least one
						// marker.
						if (list2 == null || list2.Count == 0)
						{
							list2 = new List<XYZ>
							{
								value2
							};
						}
						for (int i = 0; i < list2.Count; i++)
						{
							XYZ val12 = list2[i];
							DetailCurve val13 = TryCreateCircleDetailCurve(doc, view, val12, modelFeet2, val4, val5, lineStyleId);
							TextNote val14 = TryCreateBubbleNumberText(doc, view, val12, num11.ToString(), orCreateSpecTextType3.Id, num4);
							// A marker counts as placed if either its circle or its digit was
							// created.
							if (val13 != null || val14 != null)
							{
								markersPlaced++;
							}
						}
					}
					val2.Commit();
				}
				if (!string.IsNullOrEmpty(failureReason2))
				{
					sb.AppendLine(failureReason2.TrimEnd(Array.Empty<char>()));
				}
				sb.AppendLine("Result=Succeeded");
				// Replaced blocks and markers are reported as reused and updated counts. No
				// existing element is actually edited.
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

		private static List<SpecEntry> BuildEntriesFromSetup(GalroLiaOneClickContext.SetupChoices setup)
		{
			List<SpecEntry> list = new List<SpecEntry>();
			if (setup == null)
			{
				return list;
			}
			string text = "";
			// Setup strings are matched case-insensitively. Unrecognised values add no note for
			// that kind.
			if (string.Equals(setup.SpecNoteRoof, "Mono", StringComparison.OrdinalIgnoreCase))
			{
				text = RoofMonoText;
			}
			else if (string.Equals(setup.SpecNoteRoof, "GableHip", StringComparison.OrdinalIgnoreCase) || string.Equals(setup.SpecNoteRoof, "Gable", StringComparison.OrdinalIgnoreCase) || string.Equals(setup.SpecNoteRoof, "Hip", StringComparison.OrdinalIgnoreCase))
			{
				text = RoofGableOrHipText;
			}
			string text2 = "";
			if (string.Equals(setup.SpecNoteFoundation, "Strip", StringComparison.OrdinalIgnoreCase))
			{
				text2 = FoundationStripText;
			}
			else if (string.Equals(setup.SpecNoteFoundation, "Pad", StringComparison.OrdinalIgnoreCase))
			{
				text2 = FoundationPadText;
			}
			else if (string.Equals(setup.SpecNoteFoundation, "Raft", StringComparison.OrdinalIgnoreCase))
			{
				text2 = FoundationRaftText;
			}
			string text3 = "";
			if (string.Equals(setup.SpecNoteGround, "Concrete", StringComparison.OrdinalIgnoreCase))
			{
				text3 = SlabGroundConcreteText;
			}
			string text4 = "";
			if (string.Equals(setup.SpecNoteUpper, "Suspended", StringComparison.OrdinalIgnoreCase))
			{
				text4 = SlabSuspendedConcreteText;
			}
			else if (string.Equals(setup.SpecNoteUpper, "Timber", StringComparison.OrdinalIgnoreCase))
			{
				text4 = SlabTimberFloorText;
			}
			if (!string.IsNullOrEmpty(text))
			{
				list.Add(new SpecEntry(SpecKind.Roof, text));
			}
			if (!string.IsNullOrEmpty(text4))
			{
				list.Add(new SpecEntry(SpecKind.UpperFloor, text4));
			}
			if (!string.IsNullOrEmpty(text3))
			{
				list.Add(new SpecEntry(SpecKind.GroundFloor, text3));
			}
			if (!string.IsNullOrEmpty(text2))
			{
				list.Add(new SpecEntry(SpecKind.Foundation, text2));
			}
			return list;
		}

		private static void ApplyUpperSlabRoleEligibility(Document doc, ViewSection view, List<SpecEntry> entries, StringBuilder sb, Level architecturalBaseLevel)
		{
			if (entries == null)
			{
				return;
			}
			long num = OneClickGround.GetReusableManualGroundSlabElementId((view != null) ? GalroLiaElementIdCompat.GetValue(view.Id) : 0);
			if (num <= 0)
			{
				num = OneClickGround.GetLastConsumedResultId();
			}
			SectionTarget b = ResolveUpperSlabTarget(doc, view, num, architecturalBaseLevel);
			bool flag = b != null && b.Passed && b.ElementIdValue > 0;
			List<long> list = new List<long>();
			if (flag)
			{
				list.Add(b.ElementIdValue);
			}
			// Without a passed upper slab target, every UpperFloor entry is removed, so that note
			// is dropped entirely.
			if (!flag)
			{
				for (int num2 = entries.Count - 1; num2 >= 0; num2--)
				{
					if (entries[num2] != null && entries[num2].Kind == SpecKind.UpperFloor)
					{
						entries.RemoveAt(num2);
					}
				}
			}
			List<string> list2 = new List<string>();
			if (entries.Any((SpecEntry e) => e != null && e.Kind == SpecKind.Roof))
			{
				list2.Add("Roof");
			}
			if (entries.Any((SpecEntry e) => e != null && e.Kind == SpecKind.UpperFloor))
			{
				list2.Add("UpperSlab");
			}
			if (entries.Any((SpecEntry e) => e != null && e.Kind == SpecKind.GroundFloor))
			{
				list2.Add("GroundSlab");
			}
			if (entries.Any((SpecEntry e) => e != null && e.Kind == SpecKind.Foundation))
			{
				list2.Add("Foundation");
			}
			if (sb != null)
			{
				sb.AppendLine("SPEC NOTE ROLE ELIGIBILITY");
				sb.AppendLine("--------------------------");
				sb.AppendLine("Section=" + ((view != null) ? (view.Name ?? "") : ""));
				sb.AppendLine("GroundSlabId=" + num.ToString());
				sb.AppendLine("UpperSlabCandidateCount=" + list.Count.ToString());
				sb.AppendLine("UpperSlabIds=" + string.Join(",", list.Select((long x) => x.ToString()).ToArray()));
				sb.AppendLine("HasUpperSuspendedSlab=" + (flag ? "yes" : "no"));
				sb.AppendLine("RequestedRoles=" + string.Join(",", list2.ToArray()));
				sb.AppendLine("FinalNoteCount=" + entries.Count((SpecEntry e) => e != null).ToString());
			}
		}

		private static bool TryResolveSpecNotesArchitecturalBaseLevel(Document doc, GalroLiaOneClickContext.SetupChoices setup, out Level baseLevel, out string method, out string planSummary)
		{
			baseLevel = null;
			method = "";
			planSummary = "";
			if (doc == null)
			{
				return false;
			}
			List<ViewPlan> list = new List<ViewPlan>();
			if (setup != null && setup.SelectedFloorPlanIds != null)
			{
				for (int i = 0; i < setup.SelectedFloorPlanIds.Count; i++)
				{
					if (doc.GetElement(setup.SelectedFloorPlanIds[i]) is ViewPlan viewPlan && !viewPlan.IsTemplate && !GalroLiaOneClickPreflight.IsSitePlanView(viewPlan))
					{
						list.Add(viewPlan);
					}
				}
			}
			string text;
			// Selected floor plans (excluding templates and site plans) take priority. The manual
			// lowest-level rule is used only when that fails.
			if (list.Count > 0 && FoundationModelCommand.TryResolveOneClickFoundationTargetBaseLevel(doc, list, out baseLevel, out planSummary, out text) && baseLevel != null)
			{
				method = "OneClickLowestSelectedArchitecturalLevel";
				return true;
			}
			if (FoundationModelCommand.TryResolveManualFoundationTargetBaseLevel(doc, out baseLevel, out planSummary, out text) && baseLevel != null)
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

		private static string ClassifyFloorStoreyRole(Document doc, Floor floor, Level architecturalBaseLevel, out Level floorLevel, out double floorLevelElevMm, out string rejectReason)
		{
			floorLevel = null;
			floorLevelElevMm = 0.0;
			rejectReason = "";
			// Without a base level every floor is Unknown, so upper and automatic ground targets
			// cannot resolve.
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
			double num = architecturalBaseLevel.Elevation * 304.8;
			// A floor counts as upper only if its host level is more than 50 mm above the base
			// level. A level at exactly base or base + 50 mm is treated as GroundBase.
			if (floorLevelElevMm > num + 50.0)
			{
				rejectReason = "";
				return "UpperSuspended";
			}
			rejectReason = "FloorAtOrBelowArchitecturalBaseLevel";
			return "GroundBase";
		}

		private static void AppendSpecNoteRoleNumbersAudit(List<SpecEntry> entries, StringBuilder sb)
		{
			if (sb == null || entries == null)
			{
				return;
			}
			bool flag = false;
			bool flag2 = false;
			bool flag3 = false;
			bool flag4 = false;
			int num = 0;
			int num2 = 0;
			int num3 = 0;
			int num4 = 0;
			foreach (SpecEntry entry in entries)
			{
				if (entry == null)
				{
					continue;
				}
				if (entry.Kind == SpecKind.Roof)
				{
					flag2 = true;
					num = entry.DisplayNumber;
				}
				else if (entry.Kind == SpecKind.UpperFloor)
				{
					flag = true;
					num2 = entry.DisplayNumber;
				}
				else if (entry.Kind == SpecKind.GroundFloor)
				{
					flag3 = true;
					num3 = entry.DisplayNumber;
				}
				else if (entry.Kind == SpecKind.Foundation)
				{
					flag4 = true;
					num4 = entry.DisplayNumber;
				}
			}
			if (flag2)
			{
				sb.AppendLine("Role=Roof");
				sb.AppendLine("Number=" + num.ToString());
			}
			// UpperSlab is always logged with an Included flag, because it is the one role that
			// can be filtered out.
			sb.AppendLine("Role=UpperSlab");
			sb.AppendLine("Included=" + (flag ? "yes" : "no"));
			if (flag)
			{
				sb.AppendLine("Number=" + num2.ToString());
			}
			if (flag3)
			{
				sb.AppendLine("Role=GroundSlab");
				sb.AppendLine("Number=" + num3.ToString());
			}
			if (flag4)
			{
				sb.AppendLine("Role=Foundation");
				sb.AppendLine("Number=" + num4.ToString());
			}
			List<int> list = (from e in entries
				where e != null && e.DisplayNumber > 0
				orderby e.DisplayNumber
				select e.DisplayNumber).ToList();
			// Checks that the numbers run 1..n without gaps. An empty list counts as sequential.
			bool num5 = true;
			for (int i = 0; i < list.Count; i++)
			{
				if (list[i] != i + 1)
				{
					num5 = false;
					break;
				}
			}
			sb.AppendLine("NumberingSequential=" + (num5 ? "yes" : "no"));
		}

		private static Dictionary<SpecKind, XYZ> BuildAutoMarkerPoints(Document doc, ViewSection view, List<SpecEntry> entries, StringBuilder audit, Level architecturalBaseLevel)
		{
			Dictionary<SpecKind, XYZ> dictionary = new Dictionary<SpecKind, XYZ>();
			if (doc == null || view == null || entries == null)
			{
				return dictionary;
			}
			if (audit != null)
			{
				audit.AppendLine("SPEC NOTE TARGET AUDIT");
				audit.AppendLine("----------------------");
				audit.AppendLine("Section=" + view.Name);
			}
			long num = OneClickGround.GetReusableManualGroundSlabElementId(GalroLiaElementIdCompat.GetValue(view.Id));
			if (num <= 0)
			{
				num = OneClickGround.GetLastConsumedResultId();
			}
			foreach (SpecEntry item in entries)
			{
				if (item == null || string.IsNullOrWhiteSpace(item.Body))
				{
					continue;
				}
				SectionTarget b = null;
				if (item.Kind == SpecKind.Roof)
				{
					b = ResolveRoofTarget(doc, view);
				}
				else if (item.Kind == SpecKind.UpperFloor)
				{
					b = ResolveUpperSlabTarget(doc, view, num, architecturalBaseLevel);
				}
				else if (item.Kind == SpecKind.GroundFloor)
				{
					b = ResolveGroundSlabTarget(doc, view, num, architecturalBaseLevel);
				}
				else if (item.Kind == SpecKind.Foundation)
				{
					b = ResolveFoundationTarget(doc, view);
				}
				AppendSpecNoteTargetAudit(audit, item, num, b);
				// A resolved foundation carries its own handoff audit. Otherwise the parked static
				// text is written once and reset, so it cannot leak into a later run.
				if (b != null && item.Kind == SpecKind.Foundation && !string.IsNullOrEmpty(b.HandoffAudit))
				{
					audit.AppendLine(b.HandoffAudit);
				}
				else if (item.Kind == SpecKind.Foundation && !string.IsNullOrEmpty(LastFoundationNoteHandoffAudit))
				{
					audit.AppendLine(LastFoundationNoteHandoffAudit);
					LastFoundationNoteHandoffAudit = "";
				}
				// Only passed targets get an automatic marker point. Kinds with no entry here get
				// a note block but no section marker.
				if (b != null && b.Point != null && b.Passed)
				{
					dictionary[item.Kind] = b.Point;
				}
			}
			return dictionary;
		}

		private static void AppendSpecNoteTargetAudit(StringBuilder audit, SpecEntry entry, long selectedGroundId, SectionTarget hit)
		{
			if (audit == null || entry == null)
			{
				return;
			}
			int num = (entry.DisplayNumber > 0) ? entry.DisplayNumber : (int)entry.Kind;
			string text = "Unknown";
			if (entry.Kind == SpecKind.Roof)
			{
				text = "Roof";
			}
			else if (entry.Kind == SpecKind.UpperFloor)
			{
				text = "UpperSlab";
			}
			else if (entry.Kind == SpecKind.GroundFloor)
			{
				text = "GroundSlab";
			}
			else if (entry.Kind == SpecKind.Foundation)
			{
				text = "Foundation";
			}
			audit.AppendLine("Note=" + num.ToString());
			audit.AppendLine("Role=" + text);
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
				// For these kinds, "actual target" simply mirrors Passed.
				audit.AppendLine("TargetIsActualRoof=" + ((hit != null && hit.Passed) ? "yes" : "no"));
			}
			if (entry.Kind == SpecKind.UpperFloor)
			{
				audit.AppendLine("TargetIsUpperSlab=" + ((hit != null && hit.Passed) ? "yes" : "no"));
			}
			if (entry.Kind == SpecKind.GroundFloor)
			{
				// A match needs a positive selected id equal to the target's id.
				audit.AppendLine("TargetMatchesGroundSlabSelection=" + ((hit != null && hit.ElementIdValue == selectedGroundId && selectedGroundId > 0) ? "yes" : "no"));
			}
			if (entry.Kind == SpecKind.Foundation)
			{
				audit.AppendLine("VisibleInSection=" + ((hit != null && hit.VisibleInSection) ? "yes" : "no"));
			}
			audit.AppendLine("CommonMiddleWallFallbackUsed=no");
			audit.AppendLine("Passed=" + ((hit != null && hit.Passed) ? "yes" : "no"));
		}

		private static SectionTarget ResolveRoofTarget(Document doc, ViewSection view)
		{
			SectionTarget b = null;
			double num = double.MaxValue;
			foreach (Element item in new FilteredElementCollector(doc).OfClass(typeof(RoofBase)).WhereElementIsNotElementType())
			{
				if (!(item is RoofBase element))
				{
					continue;
				}
				if (!TryElementSectionHitPoint(doc, view, element, out var point, out var uStation))
				{
					continue;
				}
				// Roofs are compared by leftmost cut station, and the first hit always wins over
				// an empty result.
				if (b != null && !(uStation < num))
				{
					continue;
				}
				num = uStation;
				SectionTarget b2 = new SectionTarget();
				b2.Point = point;
				b2.ElementIdValue = GalroLiaElementIdCompat.GetValue(element.Id);
				b2.Category = "Roofs";
				b2.PhysicalIntersection = true;
				b2.Passed = true;
				b2.Role = "Roof";
				b = b2;
			}
			return b;
		}

		private static SectionTarget ResolveUpperSlabTarget(Document doc, ViewSection view, long selectedGroundId, Level architecturalBaseLevel)
		{
			if (architecturalBaseLevel == null)
			{
				return null;
			}
			Floor val = ((selectedGroundId > 0) ? (doc.GetElement(GalroLiaElementIdCompat.Create(selectedGroundId)) as Floor) : null);
			double num = double.MinValue;
			if (val != null)
			{
				BoundingBoxXYZ boundingBoxXYZ = null;
				try
				{
					boundingBoxXYZ = val.get_BoundingBox(null);
				}
				catch
				{
				}
				if (boundingBoxXYZ != null)
				{
					num = boundingBoxXYZ.Max.Z;
				}
			}
			SectionTarget b = null;
			double num2 = double.MaxValue;
			foreach (Floor item in new FilteredElementCollector(doc).OfClass(typeof(Floor)).WhereElementIsNotElementType()
				.Cast<Floor>())
			{
				// Candidates exclude the selected ground slab itself and any floor not classified
				// as UpperSuspended. This means no upper target can resolve without a base level.
				if (item == null || (selectedGroundId > 0 && GalroLiaElementIdCompat.GetValue(item.Id) == selectedGroundId) || !string.Equals(ClassifyFloorStoreyRole(doc, item, architecturalBaseLevel, out var _, out var _, out var _), "UpperSuspended", StringComparison.Ordinal))
				{
					continue;
				}
				BoundingBoxXYZ boundingBoxXYZ2 = null;
				try
				{
					boundingBoxXYZ2 = item.get_BoundingBox(null);
				}
				catch
				{
				}
				// The ground slab's top plus 80 mm is the floor an upper slab must clear. This
				// stops a slab at ground height from being taken as the upper slab.
				if (boundingBoxXYZ2 == null || (num > double.MinValue && boundingBoxXYZ2.Min.Z < num + MmToFeet(80.0)) || !TryElementSectionHitPoint(doc, view, item, out var point, out var _))
				{
					continue;
				}
				// Among the candidates, the one with the lowest underside wins, which is the first
				// suspended storey above ground.
				if (b != null && !(boundingBoxXYZ2.Min.Z < num2))
				{
					continue;
				}
				num2 = boundingBoxXYZ2.Min.Z;
				SectionTarget b2 = new SectionTarget();
				b2.Point = point;
				b2.ElementIdValue = GalroLiaElementIdCompat.GetValue(item.Id);
				b2.Category = "Floor";
				b2.PhysicalIntersection = true;
				b2.Passed = true;
				b2.Role = "UpperSlab";
				b = b2;
			}
			return b;
		}

		private static SectionTarget ResolveGroundSlabTarget(Document doc, ViewSection view, long selectedGroundId, Level architecturalBaseLevel)
		{
			if (selectedGroundId > 0)
			{
				if (!(doc.GetElement(GalroLiaElementIdCompat.Create(selectedGroundId)) is Floor floor))
				{
					return null;
				}
				XYZ point;
				double uStation;
				bool flag = TryElementSectionHitPoint(doc, view, floor, out point, out uStation);
				// The selected ground slab is used even if the probe misses it. Its bounding-box
				// centre is projected onto the section plane and PhysicalIntersection is reported
				// as false.
				if (!flag || point == null)
				{
					XYZ floorCentrePoint = GetFloorCentrePoint(floor, view);
					if (floorCentrePoint == null)
					{
						return null;
					}
					point = ProjectPointToSectionPlane(view, floorCentrePoint);
					flag = false;
				}
				SectionTarget b = new SectionTarget();
				b.Point = point;
				b.ElementIdValue = selectedGroundId;
				b.Category = "Floor";
				b.PhysicalIntersection = flag;
				b.Passed = point != null;
				b.Role = "GroundSlab";
				return b;
			}
			if (architecturalBaseLevel == null)
			{
				return null;
			}
			SectionTarget b2 = null;
			double num = double.MaxValue;
			foreach (Floor item in new FilteredElementCollector(doc).OfClass(typeof(Floor)).WhereElementIsNotElementType()
				.Cast<Floor>())
			{
				if (item != null && string.Equals(ClassifyFloorStoreyRole(doc, item, architecturalBaseLevel, out var _, out var _, out var _), "GroundBase", StringComparison.Ordinal) && TryElementSectionHitPoint(doc, view, item, out var point2, out var uStation2))
				{
					// With no selected ground slab, the leftmost cut GroundBase floor is used.
					if (b2 != null && !(uStation2 < num))
					{
						continue;
					}
					num = uStation2;
					SectionTarget b3 = new SectionTarget();
					b3.Point = point2;
					b3.ElementIdValue = GalroLiaElementIdCompat.GetValue(item.Id);
					b3.Category = "Floor";
					b3.PhysicalIntersection = true;
					b3.Passed = true;
					b3.Role = "GroundSlab";
					b2 = b3;
				}
			}
			return b2;
		}

		private static SectionTarget ResolveFoundationTarget(Document doc, ViewSection view)
		{
			SectionTarget b = null;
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
			XYZ val = view.RightDirection.Normalize();
			double num = double.MaxValue;
			long num2 = 0L;
			bool flag = false;
			bool flag2 = false;
			XYZ val2 = null;
			if (preservedCutSystemsForSection != null)
			{
				for (int i = 0; i < preservedCutSystemsForSection.Count; i++)
				{
					GalroLiaFoundationSectionVisibility.PreservedCutFoundationRecord record = preservedCutSystemsForSection[i];
					// Only foundations that the visibility record marks as visible after cutting
					// are candidates. Records whose element is not a WallFoundation are logged but
					// skipped.
					if (record == null || record.WallFoundationId <= 0 || !record.FootingVisibleAfter)
					{
						continue;
					}
					if (!(doc.GetElement(GalroLiaElementIdCompat.Create(record.WallFoundationId)) is WallFoundation val3))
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
					bool flag3 = TryElementSectionHitPoint(doc, view, val3, out point, out uStation);
					bool flag4 = false;
					if (!flag3 || point == null)
					{
						BoundingBoxXYZ boundingBoxXYZ = null;
						try
						{
							boundingBoxXYZ = val3.get_BoundingBox(view);
						}
						catch
						{
						}
						if (boundingBoxXYZ == null)
						{
							try
							{
								boundingBoxXYZ = val3.get_BoundingBox(null);
							}
							catch
							{
							}
						}
						if (boundingBoxXYZ != null)
						{
							XYZ val4 = (boundingBoxXYZ.Min + boundingBoxXYZ.Max) * 0.5;
							// Bounding-box fallback: the point is placed a quarter of the box
							// height below its top, then projected onto the cut plane.
							val4 = new XYZ(val4.X, val4.Y, boundingBoxXYZ.Max.Z - 0.25 * (boundingBoxXYZ.Max.Z - boundingBoxXYZ.Min.Z));
							point = ProjectPointToSectionPlane(view, val4);
							uStation = (point - origin).DotProduct(val);
							flag3 = true;
							flag4 = true;
						}
					}
					stringBuilder.AppendLine("SourceWallId=" + record.SourceWallId.ToString());
					stringBuilder.AppendLine("WallFoundationId=" + record.WallFoundationId.ToString());
					stringBuilder.AppendLine("FootingVisibleAfter=" + (record.FootingVisibleAfter ? "yes" : "no"));
					stringBuilder.AppendLine("FootingSectionU=" + (flag3 ? (uStation * 304.8).ToString("0.###") : ""));
					stringBuilder.AppendLine("CandidateForNote4=" + ((flag3 && point != null) ? "yes" : "no"));
					if (!flag3 || point == null)
					{
						continue;
					}
					// The leftmost footing wins, matching the logged SelectionReason.
					if (b != null && !(uStation < num))
					{
						continue;
					}
					num = uStation;
					num2 = record.WallFoundationId;
					flag = !flag4;
					flag2 = flag4;
					val2 = point;
					SectionTarget b3 = new SectionTarget();
					b3.Point = point;
					b3.ElementIdValue = record.WallFoundationId;
					b3.Category = "Structural Foundations";
					b3.PhysicalIntersection = true;
					b3.SourceWallId = record.SourceWallId;
					b3.VisibleInSection = true;
					b3.Passed = true;
					b3.Role = "Foundation";
					b = b3;
				}
			}
			stringBuilder.AppendLine("SelectedWallFoundationId=" + num2.ToString());
			stringBuilder.AppendLine("SelectionReason=LeftmostVisibleCutFooting");
			stringBuilder.AppendLine("SolidIntersectionSucceeded=" + (flag ? "yes" : "no"));
			stringBuilder.AppendLine("BBoxFallbackUsed=" + (flag2 ? "yes" : "no"));
			if (val2 != null)
			{
				stringBuilder.AppendLine("TargetPointXYZ=" + val2.X.ToString("0.###") + "," + val2.Y.ToString("0.###") + "," + val2.Z.ToString("0.###"));
			}
			else
			{
				stringBuilder.AppendLine("TargetPointXYZ=");
			}
			stringBuilder.AppendLine("TargetResolved=" + ((b != null && b.Passed) ? "yes" : "no"));
			if (b != null)
			{
				b.HandoffAudit = stringBuilder.ToString().TrimEnd(Array.Empty<char>());
			}
			else
			{
				// With no target, the handoff audit is parked in a static so that
				// BuildAutoMarkerPoints can still print it. It is cleared there once written.
				LastFoundationNoteHandoffAudit = stringBuilder.ToString().TrimEnd(Array.Empty<char>());
			}
			return b;
		}

		private static bool TryElementSectionHitPoint(Document doc, View view, Element element, out XYZ point, out double uStation)
		{
			point = null;
			uStation = 0.0;
			if (doc == null || view == null || element == null)
			{
				return false;
			}
			XYZ origin = view.Origin;
			XYZ val = view.RightDirection.Normalize();
			XYZ val2 = view.ViewDirection.Normalize();
			BoundingBoxXYZ val3 = null;
			try
			{
				val3 = element.get_BoundingBox(null);
			}
			catch
			{
			}
			if (val3 == null)
			{
				return false;
			}
			// The probe line runs at the element's mid-height and spans 80 m on each side of the
			// view origin along the view's right direction. It is flattened into the section
			// plane, so only geometry that the cut plane actually passes through is hit.
			double num = 0.5 * (val3.Min.Z + val3.Max.Z);
			Line val4 = null;
			try
			{
				XYZ val5 = origin + val * -MmToFeet(80000.0);
				XYZ val6 = origin + val * MmToFeet(80000.0);
				val5 = new XYZ(val5.X, val5.Y, num);
				val6 = new XYZ(val6.X, val6.Y, num);
				val5 -= val2 * (val5 - origin).DotProduct(val2);
				val6 -= val2 * (val6 - origin).DotProduct(val2);
				// A line shorter than 10 mm cannot be created as a bound line, so the element is
				// treated as not cut.
				if (val5.DistanceTo(val6) > MmToFeet(10.0))
				{
					val4 = Line.CreateBound(val5, val6);
				}
			}
			catch
			{
				return false;
			}
			if (val4 == null)
			{
				return false;
			}
			List<Solid> list = CollectElementSolids(element);
			SolidCurveIntersectionOptions val7 = new SolidCurveIntersectionOptions();
			double num2 = double.MaxValue;
			double num3 = double.MinValue;
			XYZ val8 = null;
			int num4 = 0;
			for (int i = 0; i < list.Count; i++)
			{
				Solid val9 = list[i];
				if (val9 == null || val9.Volume <= 1E-12)
				{
					continue;
				}
				try
				{
					SolidCurveIntersection val10 = val9.IntersectWithCurve(val4, val7);
					if (val10 == null)
					{
						continue;
					}
					for (int j = 0; j < val10.SegmentCount; j++)
					{
						Curve curveSegment = val10.GetCurveSegment(j);
						if (curveSegment == null || !curveSegment.IsBound)
						{
							continue;
						}
						num4++;
						XYZ endPoint = curveSegment.GetEndPoint(0);
						XYZ endPoint2 = curveSegment.GetEndPoint(1);
						double num5 = (endPoint - origin).DotProduct(val);
						double num6 = (endPoint2 - origin).DotProduct(val);
						if (num5 < num2)
						{
							num2 = num5;
						}
						if (num5 > num3)
						{
							num3 = num5;
						}
						if (num6 < num2)
						{
							num2 = num6;
						}
						if (num6 > num3)
						{
							num3 = num6;
						}
						if (val8 == null)
						{
							val8 = endPoint;
						}
					}
				}
				catch
				{
				}
			}
			if (num4 == 0 || val8 == null)
			{
				return false;
			}
			// uStation is the leftmost hit along the view's right direction. Callers use it to
			// prefer the leftmost element.
			uStation = num2;
			try
			{
				double num7 = 0.15;
				point = val8;
				// The marker is placed 15% of the way into the cut span from its left end, at
				// mid-height. For example, a span from u=2 to u=12 puts it at u=3.5.
				XYZ val11 = origin + val * (num2 + num7 * Math.Max(0.0, num3 - num2));
				val11 = new XYZ(val11.X, val11.Y, num);
				val11 -= val2 * (val11 - origin).DotProduct(val2);
				point = val11;
			}
			catch
			{
				// If building the inset point throws, the first raw segment end point is used
				// instead.
				point = val8;
			}
			return point != null;
		}

		private static List<Solid> CollectElementSolids(Element element)
		{
			List<Solid> list = new List<Solid>();
			if (element == null)
			{
				return list;
			}
			try
			{
				Options val = new Options();
				val.ComputeReferences = false;
				val.IncludeNonVisibleObjects = false;
				GeometryElement val2 = element.get_Geometry(val);
				if (val2 == null)
				{
					return list;
				}
				foreach (GeometryObject item in val2)
				{
					Solid val3 = item as Solid;
					// Empty solids are dropped. Instance geometry is expanded one level so family
					// content is also probed.
					if (val3 != null && val3.Volume > 1E-12)
					{
						list.Add(val3);
					}
					GeometryInstance val4 = item as GeometryInstance;
					if (val4 != null)
					{
						GeometryElement instanceGeometry = val4.GetInstanceGeometry();
						if (instanceGeometry != null)
						{
							foreach (GeometryObject item2 in instanceGeometry)
							{
								if (item2 is Solid val5 && val5.Volume > 1E-12)
								{
									list.Add(val5);
								}
							}
						}
					}
				}
			}
			catch
			{
			}
			return list;
		}

		private static XYZ ProjectPointToSectionPlane(View view, XYZ world)
		{
			if (view == null || world == null)
			{
				return world;
			}
			try
			{
				XYZ val = view.ViewDirection.Normalize();
				double num = (world - view.Origin).DotProduct(val);
				// Removes the component along the view direction, putting the point on the plane
				// through the view origin.
				return world - val * num;
			}
			catch
			{
				return world;
			}
		}
	}
}
