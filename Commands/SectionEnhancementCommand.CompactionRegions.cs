/*
 * Finds where floor solids cross a section view and draws two stacked compaction hatch bands under
 * a floor's underside. Horizontal probe lines at a world Z are laid in the section plane and
 * intersected with solids, and the parts inside are turned into spans along the view's right axis,
 * measured from the section origin. The underside elevation comes from floor solids whose bounding
 * boxes reach the view plane, or else from the element's bounding box. Each band is a filled
 * region whose type is found by name or duplicated, then restyled with a drafting hatch, a grey
 * foreground and no background. Audit helpers write key=value lines in millimetres to a
 * StringBuilder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SectionSpan = RevitAIPlugin.Commands.SectionEnhancementCommand.StationInterval;
using SectionAxes = RevitAIPlugin.Commands.SectionEnhancementCommand.ViewAxes;

namespace RevitAIPlugin.Commands
{
	public partial class SectionEnhancementCommand : IExternalCommand
    {
		/// <summary>
		/// Runs the same probe as TryGetSolidSectionRightSegments, but pads a caller-given world
		/// box by GroundCandidateVerticalBandMm and records both unbounded and bounded intersection
		/// counts for the audit. Outputs start empty or zero and stay that way on null inputs or a
		/// thrown intersection. boundedCount counts every bounded segment, while segs drops those
		/// shorter than minSeg, so ProductionSegmentCount can be lower than BoundedIntersectCount.
		/// </summary>
		private void AppendAndTryFloorProbe(Solid solid, XYZ origin, XYZ right, XYZ up, XYZ viewDir, XYZ worldMin, XYZ worldMax, double worldZ, double minSeg, int probeIndex, StringBuilder audit, out List<SectionSpan> segs, out int unboundCount, out int boundedCount)
		{
			segs = new List<SectionSpan>();
			unboundCount = 0;
			boundedCount = 0;
			if (solid == null || origin == null || right == null || up == null)
			{
				return;
			}
			// Moves from the origin along up until the world Z equals worldZ. With origin.Z = 5,
			// up.Z = 0.5 and worldZ = 8, t = 6. When up is nearly horizontal the raw Z difference
			// is used as t instead.
			double denomZ = up.Z;
			double t;
			if (Math.Abs(denomZ) < 1E-06)
			{
				t = worldZ - origin.Z;
			}
			else
			{
				t = (worldZ - origin.Z) / denomZ;
			}
			// Point on the probe line; the probe runs through it along right.
			XYZ wLinePt = origin + up * t;
			double uMinBox;
			double uMaxBox;
			// worldMin and worldMax are already world coordinates, so the identity transform is
			// passed and the eight box corners are projected onto right.
			ProjectBoxCornersOnAxis(Transform.Identity, worldMin, worldMax, origin, right, out uMinBox, out uMaxBox);
			// The projected range is kept ordered so that uMinBox <= uMaxBox.
			if (uMaxBox < uMinBox)
			{
				double swapTmp = uMinBox;
				uMinBox = uMaxBox;
				uMaxBox = swapTmp;
			}
			// Pads both ends so the probe starts and ends outside the box. With uMinBox = -2 and
			// uMaxBox = 10 the probe runs from u = -2 - pad to u = 10 + pad.
			double pad = MmToFeet(GroundCandidateVerticalBandMm);
			XYZ probeStart = wLinePt + right * (uMinBox - pad);
			XYZ probeEnd = wLinePt + right * (uMaxBox + pad);
			// Signed distances of the probe ends from the section plane along viewDir, used only
			// in the audit; 0 when viewDir is null.
			double sgnStart = ((viewDir != null) ? ((probeStart - origin).DotProduct(viewDir)) : 0);
			double sgnEnd = ((viewDir != null) ? ((probeEnd - origin).DotProduct(viewDir)) : 0);
			// Axis-aligned overlap test, with a 1E-06 tolerance, between the probe segment's
			// extent and the given box. It is written to the audit only.
			bool overlapsBox = Math.Min(probeStart.X, probeEnd.X) <= worldMax.X + 1E-06 && Math.Max(probeStart.X, probeEnd.X) >= worldMin.X - 1E-06 && Math.Min(probeStart.Y, probeEnd.Y) <= worldMax.Y + 1E-06 && Math.Max(probeStart.Y, probeEnd.Y) >= worldMin.Y - 1E-06 && Math.Min(probeStart.Z, probeEnd.Z) <= worldMax.Z + 1E-06 && Math.Max(probeStart.Z, probeEnd.Z) >= worldMin.Z - 1E-06;
			// The unbounded line only supplies a count. Any exception leaves unboundCount at 0 and
			// does not stop the bounded probe.
			try
			{
				Line probeUn = Line.CreateUnbound(wLinePt, right);
				SolidCurveIntersectionOptions optU = new SolidCurveIntersectionOptions();
				optU.ResultType = SolidCurveIntersectionMode.CurveSegmentsInside;
				SolidCurveIntersection uiU = solid.IntersectWithCurve(probeUn, optU);
				unboundCount = ((uiU != null) ? uiU.SegmentCount : 0);
			}
			catch
			{
			}
			// Runs the bounded probe separately so that a failure in the unbounded one does not
			// lose the segments.
			try
			{
				if (probeStart.DistanceTo(probeEnd) > 1E-06)
				{
					Line probeBd = Line.CreateBound(probeStart, probeEnd);
					SolidCurveIntersectionOptions optB = new SolidCurveIntersectionOptions();
					optB.ResultType = SolidCurveIntersectionMode.CurveSegmentsInside;
					SolidCurveIntersection uiB = solid.IntersectWithCurve(probeBd, optB);
					boundedCount = ((uiB != null) ? uiB.SegmentCount : 0);
					if (uiB != null)
					{
						for (int s = 0; s < uiB.SegmentCount; s++)
						{
							Curve c = uiB.GetCurveSegment(s);
							if (!(c == null))
							{
								XYZ q0 = c.GetEndPoint(0);
								XYZ q1 = c.GetEndPoint(1);
								// Converts both segment ends to right-axis coordinates from the
								// section origin and orders them, so a span is valid whichever way
								// the curve runs.
								double ua = Math.Min((q0 - origin).DotProduct(right), (q1 - origin).DotProduct(right));
								double ub = Math.Max((q0 - origin).DotProduct(right), (q1 - origin).DotProduct(right));
								if (!(ub - ua < minSeg))
								{
									segs.Add(new SectionSpan
									{
										Start = ua,
										End = ub
									});
									// Logs endpoints only for kept segments whose index is below
									// 4, keeping the audit short.
									if (audit != null && s < 4)
									{
										audit.AppendLine("  BoundedSeg[" + s + "] P0Mm=" + FormatCompactionXyzMm(q0) + " P1Mm=" + FormatCompactionXyzMm(q1));
									}
								}
							}
						}
					}
				}
			}
			catch
			{
			}
			// Written after both probes, so the counts reflect any exceptions that were swallowed.
			if (audit != null)
			{
				audit.AppendLine("FloorProbe[" + probeIndex + "]");
				audit.AppendLine("  IntendedZMm=" + FeetToMm(worldZ).ToString("0.###"));
				audit.AppendLine("  LineOriginFt=" + FormatCompactionXyzFt(wLinePt));
				audit.AppendLine("  LineOriginMm=" + FormatCompactionXyzMm(wLinePt));
				audit.AppendLine("  StartMm=" + FormatCompactionXyzMm(probeStart));
				audit.AppendLine("  EndMm=" + FormatCompactionXyzMm(probeEnd));
				audit.AppendLine("  StartZMm=" + FeetToMm(probeStart.Z).ToString("0.###"));
				audit.AppendLine("  EndZMm=" + FeetToMm(probeEnd.Z).ToString("0.###"));
				audit.AppendLine("  UStartMm=" + FeetToMm(uMinBox - pad).ToString("0.###"));
				audit.AppendLine("  UEndMm=" + FeetToMm(uMaxBox + pad).ToString("0.###"));
				audit.AppendLine("  StartSignedFromPlaneMm=" + FeetToMm(sgnStart).ToString("0.###"));
				audit.AppendLine("  EndSignedFromPlaneMm=" + FeetToMm(sgnEnd).ToString("0.###"));
				audit.AppendLine("  ProbeBBoxOverlapsSolidBBox=" + (overlapsBox ? "yes" : "no"));
				audit.AppendLine("  UnboundIntersectCount=" + unboundCount);
				audit.AppendLine("  BoundedIntersectCount=" + boundedCount);
				audit.AppendLine("  ProductionSegmentCount=" + segs.Count);
			}
		}
		/// <summary>
		/// Writes a diagnostic grouping of wall candidates into stations without changing the list.
		/// Each group starts at the first unused wall and takes later unused walls whose centre
		/// lies within the tolerance of that seed wall only, so membership does not chain through
		/// other members.
		/// </summary>
		private static void AppendProposedStationDiagnostics(StringBuilder audit, List<WallCandidate> walls)
		{
			if (audit == null || walls == null || walls.Count < 1)
			{
				return;
			}
			// used marks walls already placed, so each wall lands in exactly one group.
			List<List<int>> groups = new List<List<int>>();
			bool[] used = new bool[walls.Count];
			int i = 0;
			while (i < walls.Count)
			{
				if (used[i])
				{
					i++;
					continue;
				}
				List<int> grp = new List<int>();
				grp.Add(i);
				used[i] = true;
				// Only later indices are checked; earlier ones are either seeds or already used.
				for (int j = i + 1; j < walls.Count; j++)
				{
					if (used[j])
					{
						continue;
					}
					// Tolerance is the larger of 100 mm and 0.75 of the wider wall. Example:
					// centres 0 and 0.2 ft, widths 0.3 and 0.5 ft give tol = max(0.328, 0.375) =
					// 0.375, so they group.
					double dB = Math.Abs(walls[j].CentreU - walls[i].CentreU);
					double maxB = Math.Max(walls[i].Width, walls[j].Width);
					double tol = Math.Max(MmToFeetStatic(100), maxB * 0.75);
					if (dB <= tol)
					{
						grp.Add(j);
						used[j] = true;
					}
				}
				groups.Add(grp);
				i++;
			}
			// Counts groups holding at least one wall whose Kind is "GroundFoundation".
			int gfStations = 0;
			for (int g = 0; g < groups.Count; g++)
			{
				List<int> grp2 = groups[g];
				bool hasGf = false;
				double uMin = walls[grp2[0]].MinU;
				double uMax = walls[grp2[0]].MaxU;
				double sumB = 0;
				string ids = "";
				for (int k = 0; k < grp2.Count; k++)
				{
					WallCandidate w = walls[grp2[k]];
					if (w.MinU < uMin)
					{
						uMin = w.MinU;
					}
					if (w.MaxU > uMax)
					{
						uMax = w.MaxU;
					}
					sumB += w.CentreU;
					if (w.Kind == "GroundFoundation")
					{
						hasGf = true;
					}
					if (ids.Length > 0)
					{
						ids += ",";
					}
					ids += w.Id;
				}
				// Reported centre is the plain mean of member centres, not weighted by width.
				sumB /= grp2.Count;
				if (hasGf)
				{
					gfStations++;
				}
				audit.AppendLine("ProposedStation[" + g + "]");
				audit.AppendLine("  MemberIds=" + ids);
				audit.AppendLine("  MemberCount=" + grp2.Count);
				audit.AppendLine("  CentreUMm=" + FeetToMmStatic(sumB).ToString("0.###"));
				audit.AppendLine("  MinUMm=" + FeetToMmStatic(uMin).ToString("0.###"));
				audit.AppendLine("  MaxUMm=" + FeetToMmStatic(uMax).ToString("0.###"));
				audit.AppendLine("  HasProposedGroundFoundation=" + (hasGf ? "yes" : "no"));
			}
			audit.AppendLine("ProposedGroundFoundationStationCount=" + gfStations);
			// Always written as "no", since this method only reports the groups and does not apply
			// them.
			audit.AppendLine("ProposedStationGroupingApplied=no");
		}
		/// <summary>
		/// Null gives an empty string. Numbers use the current culture's number format.
		/// </summary>
		private static string FormatCompactionXyzFt(XYZ p)
		{
			if (p == null)
			{
				return "";
			}
			return p.X.ToString("0.######") + "," + p.Y.ToString("0.######") + "," + p.Z.ToString("0.######");
		}
		/// <summary>
		/// 304.8 mm per foot. For example, X = 1 ft prints as 304.8.
		/// </summary>
		private static string FormatCompactionXyzMm(XYZ p)
		{
			if (p == null)
			{
				return "";
			}
			return (p.X * 304.8).ToString("0.###") + "," + (p.Y * 304.8).ToString("0.###") + "," + (p.Z * 304.8).ToString("0.###");
		}
		/// <summary>
		/// Tests whether the solid's bounding box touches the section plane within planeTol, using
		/// the signed distances of its eight corners along viewDir. minZ and maxZ cover all eight
		/// corners whatever the result, but stay at their sentinels when there is no solid or box.
		/// </summary>
		private static bool SolidCornersNearSection(Solid solid, XYZ sectionOrigin, XYZ viewDir, double planeTol, out double minZ, out double maxZ)
		{
			minZ = double.MaxValue;
			maxZ = double.MinValue;
			if (solid == null)
			{
				return false;
			}
			BoundingBoxXYZ bbLoc = solid.GetBoundingBox();
			if (bbLoc == null)
			{
				return false;
			}
			// A box without a transform is treated as already in world coordinates.
			Transform tWorld = bbLoc.Transform ?? Transform.Identity;
			XYZ[] sampled = new XYZ[8]
			{
				tWorld.OfPoint(bbLoc.Min),
				tWorld.OfPoint(new XYZ(bbLoc.Min.X, bbLoc.Min.Y, bbLoc.Max.Z)),
				tWorld.OfPoint(new XYZ(bbLoc.Min.X, bbLoc.Max.Y, bbLoc.Min.Z)),
				tWorld.OfPoint(new XYZ(bbLoc.Min.X, bbLoc.Max.Y, bbLoc.Max.Z)),
				tWorld.OfPoint(new XYZ(bbLoc.Max.X, bbLoc.Min.Y, bbLoc.Min.Z)),
				tWorld.OfPoint(new XYZ(bbLoc.Max.X, bbLoc.Min.Y, bbLoc.Max.Z)),
				tWorld.OfPoint(new XYZ(bbLoc.Max.X, bbLoc.Max.Y, bbLoc.Min.Z)),
				tWorld.OfPoint(bbLoc.Max)
			};
			double minS = double.MaxValue;
			double maxS = double.MinValue;
			for (int i = 0; i < sampled.Length; i++)
			{
				double s = (sampled[i] - sectionOrigin).DotProduct(viewDir);
				if (s < minS)
				{
					minS = s;
				}
				if (s > maxS)
				{
					maxS = s;
				}
				if (sampled[i].Z < minZ)
				{
					minZ = sampled[i].Z;
				}
				if (sampled[i].Z > maxZ)
				{
					maxZ = sampled[i].Z;
				}
			}
			// True when the distance range overlaps [-planeTol, planeTol]. With tol 0.5, corners
			// from -1 to 3 pass, but corners from 2 to 5 fail.
			return minS <= planeTol && maxS >= 0 - planeTol;
		}
		/// <summary>
		/// Yes/no form of the segment probe with a 1E-06 minimum span, so any crossing of nonzero
		/// length counts.
		/// </summary>
		private static bool TryIntersectSolidAlongSectionRight(Solid solid, XYZ origin, XYZ right, XYZ up, double worldZ)
		{
			List<SectionSpan> tmp;
			return TryGetSolidSectionRightSegments(solid, origin, right, up, worldZ, 1E-06, out tmp) && tmp != null && tmp.Count > 0;
		}
		/// <summary>
		/// Intersects the solid with a bounded line at worldZ along right, padded 1 m past the
		/// solid's own projected bounding box, and returns the inside parts as ordered right-axis
		/// spans. Returns false on null input, a missing box, no hits, no span of at least minSeg,
		/// or any exception.
		/// </summary>
		private static bool TryGetSolidSectionRightSegments(Solid solid, XYZ origin, XYZ right, XYZ up, double worldZ, double minSeg, out List<SectionSpan> segs)
		{
			segs = new List<SectionSpan>();
			if (solid == null || origin == null || right == null || up == null)
			{
				return false;
			}
			try
			{
				BoundingBoxXYZ bb = solid.GetBoundingBox();
				if (bb == null)
				{
					return false;
				}
				// Uses the box's own transform so its corners are in world coordinates before
				// projection.
				Transform tW = bb.Transform ?? Transform.Identity;
				double denomZ = up.Z;
				double t;
				if (Math.Abs(denomZ) < 1E-06)
				{
					t = worldZ - origin.Z;
				}
				else
				{
					t = (worldZ - origin.Z) / denomZ;
				}
				XYZ wLinePt = origin + up * t;
				double uMin;
				double uMax;
				ProjectBoxCornersOnAxis(tW, bb.Min, bb.Max, origin, right, out uMin, out uMax);
				if (uMax < uMin)
				{
					double swapTmp = uMin;
					uMin = uMax;
					uMax = swapTmp;
				}
				// 1000 mm expressed in feet.
				double pad = 3.2808398950131235;
				XYZ pStart = wLinePt + right * (uMin - pad);
				XYZ pEnd = wLinePt + right * (uMax + pad);
				if (pStart.DistanceTo(pEnd) <= 1E-06)
				{
					return false;
				}
				Line bound = Line.CreateBound(pStart, pEnd);
				SolidCurveIntersectionOptions opt = new SolidCurveIntersectionOptions();
				opt.ResultType = SolidCurveIntersectionMode.CurveSegmentsInside;
				SolidCurveIntersection ui = solid.IntersectWithCurve(bound, opt);
				// CurveSegmentsInside returns only the parts of the line inside the solid.
				if (ui == null || ui.SegmentCount < 1)
				{
					return false;
				}
				for (int k = 0; k < ui.SegmentCount; k++)
				{
					Curve c = ui.GetCurveSegment(k);
					if (!(c == null))
					{
						XYZ q0 = c.GetEndPoint(0);
						XYZ q1 = c.GetEndPoint(1);
						// Spans are measured from origin, so they share a frame with spans from
						// other solids probed with the same axes.
						double u0 = (q0 - origin).DotProduct(right);
						double u1 = (q1 - origin).DotProduct(right);
						double a = Math.Min(u0, u1);
						double b = Math.Max(u0, u1);
						if (!(b - a < minSeg))
						{
							segs.Add(new SectionSpan
							{
								Start = a,
								End = b
							});
						}
					}
				}
				return segs.Count > 0;
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// Clips each slab span to the bay and keeps pieces at least minWidth and 50 mm wide, in
		/// input order and without merging. Example: bay 0–10 ft with slab -2–3 gives 0–3; slab
		/// 9.9–12 gives 0.1 ft (30.5 mm), which is dropped.
		/// </summary>
		private static List<SectionSpan> IntersectBayWithPhysicalSlab(double bayLeft, double bayRight, List<SectionSpan> slabSolids, double minWidth)
		{
			List<SectionSpan> result = new List<SectionSpan>();
			if (slabSolids == null)
			{
				return result;
			}
			for (int si = 0; si < slabSolids.Count; si++)
			{
				double l = Math.Max(bayLeft, slabSolids[si].Start);
				double r = Math.Min(bayRight, slabSolids[si].End);
				// A slab that misses the bay gives r < l, a negative width, which fails both
				// checks.
				if (!(r - l < minWidth) && !(r - l < MmToFeetStaticLocal(50)))
				{
					result.Add(new SectionSpan
					{
						Start = l,
						End = r
					});
				}
			}
			return result;
		}
		private static double MmToFeetStaticLocal(double mm)
		{
			return mm / 304.8;
		}
		/// <summary>
		/// Projects the eight corners of a box onto an axis. uMin and uMax start at the opposite
		/// extremes, so the first corner sets both.
		/// </summary>
		private static void ProjectBoxCornersOnAxis(Transform tW, XYZ mn, XYZ mx, XYZ origin, XYZ axis, out double uMin, out double uMax)
		{
			uMin = double.MaxValue;
			uMax = double.MinValue;
			for (int i = 0; i < 8; i++)
			{
				// Bits 0, 1 and 2 of i pick min or max for X, Y and Z, so i = 0..7 lists each
				// corner once.
				XYZ p = new XYZ(((i & 1) == 0) ? mn.X : mx.X, ((i & 2) == 0) ? mn.Y : mx.Y, ((i & 4) == 0) ? mn.Z : mx.Z);
				double u = (tW.OfPoint(p) - origin).DotProduct(axis);
				if (u < uMin)
				{
					uMin = u;
				}
				if (u > uMax)
				{
					uMax = u;
				}
			}
		}
		/// <summary>
		/// Solid bottom near the section comes first, then the element's bounding box minimum.
		/// source records which path was used, and false leaves undersideZ at 0.
		/// </summary>
		private bool TryGetFloorUndersideElevation(Document doc, View view, SectionAxes axes, Floor floor, out double undersideZ, out string source)
		{
			undersideZ = 0;
			source = "";
			if (floor == null)
			{
				return false;
			}
			double minZ;
			if (TryGetFloorSolidMinZAlongSection(doc, view, axes, floor, out minZ))
			{
				undersideZ = minZ;
				source = "SolidBottom";
				return true;
			}
			// get_BoundingBox(null) gives the model-space box, not one tied to a view.
			try
			{
				BoundingBoxXYZ bb = floor.get_BoundingBox(null);
				if (bb != null)
				{
					undersideZ = bb.Min.Z;
					source = "BBoxMinZ";
					return true;
				}
			}
			catch
			{
			}
			return false;
		}
		/// <summary>
		/// Returns the lowest bounding-box corner Z among the floor's non-empty solids whose boxes
		/// reach the view plane. This is a box bottom, not the exact lowest face point.
		/// </summary>
		private bool TryGetFloorSolidMinZAlongSection(Document doc, View view, SectionAxes axes, Floor floor, out double minZ)
		{
			minZ = double.MaxValue;
			if (floor == null || view == null || axes == null)
			{
				return false;
			}
			try
			{
				Options gOpt = new Options();
				gOpt.ComputeReferences = false;
				gOpt.IncludeNonVisibleObjects = false;
				GeometryElement geom = floor.get_Geometry(gOpt);
				if (geom == null)
				{
					return false;
				}
				// 150 mm tolerance on either side of the view plane when deciding whether a solid
				// is near the section.
				double slack = MmToFeet(150);
				XYZ nView = view.ViewDirection.Normalize();
				bool foundAny = false;
				foreach (GeometryObject go in geom)
				{
					Solid solid = go as Solid;
					// Skips non-solid geometry and solids with no faces or almost no volume, which
					// would give empty boxes.
					if (!(solid == null) && solid.Faces != null && solid.Faces.Size >= 1 && !(solid.Volume <= 1E-09))
					{
						BoundingBoxXYZ bbLoc = solid.GetBoundingBox();
						if (bbLoc != null)
						{
							Transform tW = bbLoc.Transform ?? Transform.Identity;
							XYZ[] sampled = new XYZ[8]
							{
								tW.OfPoint(bbLoc.Min),
								tW.OfPoint(new XYZ(bbLoc.Min.X, bbLoc.Min.Y, bbLoc.Max.Z)),
								tW.OfPoint(new XYZ(bbLoc.Min.X, bbLoc.Max.Y, bbLoc.Min.Z)),
								tW.OfPoint(new XYZ(bbLoc.Min.X, bbLoc.Max.Y, bbLoc.Max.Z)),
								tW.OfPoint(new XYZ(bbLoc.Max.X, bbLoc.Min.Y, bbLoc.Min.Z)),
								tW.OfPoint(new XYZ(bbLoc.Max.X, bbLoc.Min.Y, bbLoc.Max.Z)),
								tW.OfPoint(new XYZ(bbLoc.Max.X, bbLoc.Max.Y, bbLoc.Min.Z)),
								tW.OfPoint(bbLoc.Max)
							};
							double minSec = double.MaxValue;
							double maxSec = double.MinValue;
							double solidMinZ = double.MaxValue;
							for (int i = 0; i < sampled.Length; i++)
							{
								double s = (sampled[i] - view.Origin).DotProduct(nView);
								if (s < minSec)
								{
									minSec = s;
								}
								if (s > maxSec)
								{
									maxSec = s;
								}
								if (sampled[i].Z < solidMinZ)
								{
									solidMinZ = sampled[i].Z;
								}
							}
							// Same straddle test as SolidCornersNearSection, against view.Origin
							// and the normalized ViewDirection.
							if (minSec <= slack && maxSec >= 0 - slack)
							{
								if (solidMinZ < minZ)
								{
									minZ = solidMinZ;
								}
								foundAny = true;
							}
						}
					}
				}
				// foundAny stays false when no solid is near the plane, even if the floor has
				// geometry.
				return foundAny && minZ < double.MaxValue;
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// Draws two bands of SlabCompactionLayerMm each, stacked straight down from the underside,
		/// and returns how many were made (0 to 2). For a 150 mm layer with underside at 10 ft,
		/// up.Z = 1 and right.Z = 0, the bands run from 9.508 to 10 ft and from 9.016 to 9.508 ft.
		/// </summary>
		private int TryCreateCompactionLayerPair(Document doc, View view, SectionAxes axes, FilledRegionType frt, double u0, double u1, double undersideZ)
		{
			if (doc == null || view == null || axes == null || frt == null)
			{
				return 0;
			}
			// All three v values are taken at u0. If right has a Z component, the band edges are
			// level only at that end.
			double layerFt = MmToFeet(SlabCompactionLayerMm);
			double vTop = WorldZToSectionV(axes, u0, undersideZ);
			double vMid = WorldZToSectionV(axes, u0, undersideZ - layerFt);
			double vBot = WorldZToSectionV(axes, u0, undersideZ - layerFt * 2);
			int created = 0;
			// The upper band is made first. Each band is tried on its own, so one failure does not
			// stop the other.
			if (TryCreateCompactionFilledRegion(doc, view, axes, frt, u0, u1, vMid, vTop))
			{
				created++;
			}
			if (TryCreateCompactionFilledRegion(doc, view, axes, frt, u0, u1, vBot, vMid))
			{
				created++;
			}
			return created;
		}
		/// <summary>
		/// Solves Origin.Z + Right.Z·u + Up.Z·v = worldZ for v. Example: Origin.Z = 10, Right.Z =
		/// 0, Up.Z = 1 and worldZ = 12 give v = 2. Without axes it returns worldZ unchanged; with a
		/// level up axis it returns the plain Z difference.
		/// </summary>
		private static double WorldZToSectionV(SectionAxes axes, double u, double worldZ)
		{
			if (axes == null || axes.Up == null)
			{
				return worldZ;
			}
			double denomZ = axes.Up.Z;
			if (Math.Abs(denomZ) < 1E-06)
			{
				return worldZ - axes.Origin.Z;
			}
			return (worldZ - axes.Origin.Z - axes.Right.Z * u) / denomZ;
		}
		/// <summary>
		/// Draws one rectangle in section u/v coordinates as a filled region in the view and tags
		/// it with SlabCompactionCommentMarker. As with any Revit model change, it must run inside
		/// an open transaction.
		/// </summary>
		private bool TryCreateCompactionFilledRegion(Document doc, View view, SectionAxes axes, FilledRegionType frt, double u0, double u1, double v0, double v1)
		{
			// A zero-width or zero-height rectangle cannot form a closed loop, so it is refused.
			if (Math.Abs(u1 - u0) < 1E-06 || Math.Abs(v1 - v0) < 1E-06)
			{
				return false;
			}
			double uA = Math.Min(u0, u1);
			double uB = Math.Max(u0, u1);
			double vA = Math.Min(v0, v1);
			double vB = Math.Max(v0, v1);
			try
			{
				XYZ p1 = ToModelPoint(axes, uA, vA);
				XYZ p2 = ToModelPoint(axes, uB, vA);
				XYZ p3 = ToModelPoint(axes, uB, vB);
				XYZ p4 = ToModelPoint(axes, uA, vB);
				CurveLoop loop = new CurveLoop();
				loop.Append(Line.CreateBound(p1, p2));
				loop.Append(Line.CreateBound(p2, p3));
				loop.Append(Line.CreateBound(p3, p4));
				loop.Append(Line.CreateBound(p4, p1));
				List<CurveLoop> loops = new List<CurveLoop>();
				loops.Add(loop);
				// The four lines run p1→p2→p3→p4→p1 end to end, giving the one closed loop that
				// FilledRegion.Create needs.
				FilledRegion fr = FilledRegion.Create(doc, frt.Id, view.Id, loops);
				if (fr == null)
				{
					return false;
				}
				// The marker comment is set after creation. Its result is not checked, so a region
				// still counts as created if tagging fails.
				RevitAIPlugin.Shared.SiteGroundHelper.TrySetElementComment(fr, SlabCompactionCommentMarker);
				return true;
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// Returns the type named SlabCompactionRegionTypeName, restyled on every call, or makes
		/// one by duplicating another type. Returns null only when the document has no filled
		/// region types at all.
		/// </summary>
		private static FilledRegionType GetOrCreateSlabCompactionFilledRegionType(Document doc)
		{
			if (doc == null)
			{
				return null;
			}
			List<FilledRegionType> all = (from x in new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).OfType<FilledRegionType>()
				where x != null
				select x).ToList();
			// An existing type is restyled too, so the hatch, colour and empty background are
			// applied again each run.
			for (int ai = 0; ai < all.Count; ai++)
			{
				FilledRegionType h = all[ai];
				if (!(h == null) && RevitAIPlugin.Shared.GalroLiaNamedIdentities.NameEqualsAny(h.Name, SlabCompactionRegionTypeName))
				{
					ApplySlabCompactionVisualStyle(doc, h);
					return h;
				}
			}
			// Prefers a template that is none of the listed reserved type names.
			FilledRegionType template = null;
			for (int i = 0; i < all.Count; i++)
			{
				FilledRegionType t = all[i];
				if (t != null && t.Name != null && !RevitAIPlugin.Shared.GalroLiaNamedIdentities.NameEqualsAny(t.Name, "GALROLIA_SITE_GROUND_V1", "AI_SITE_GROUND_V1", "GALROLIA_SLAB_COMPACTION_V1"))
				{
					template = t;
					break;
				}
			}
			// If every type has a reserved name or a null name, the first type of all is used.
			if (template == null)
			{
				for (int j = 0; j < all.Count; j++)
				{
					FilledRegionType t2 = all[j];
					template = t2;
					break;
				}
			}
			if (template == null)
			{
				return null;
			}
			// If the duplicate cannot be cast, the template itself is returned unstyled.
			FilledRegionType nt = template.Duplicate(SlabCompactionRegionTypeName) as FilledRegionType;
			if (nt == null)
			{
				return template;
			}
			ApplySlabCompactionVisualStyle(doc, nt);
			return nt;
		}
		private static Color GetSlabCompactionHatchColor()
		{
			return new Color(SlabCompactionHatchGreyRgb, SlabCompactionHatchGreyRgb, SlabCompactionHatchGreyRgb);
		}
		/// <summary>
		/// Each property is set in its own try block, so one rejected setting does not stop the
		/// rest.
		/// </summary>
		private static void ApplySlabCompactionVisualStyle(Document doc, FilledRegionType t)
		{
			if (t == null || doc == null)
			{
				return;
			}
			FillPatternElement drafting = FindPreferredSlabCompactionDraftingPattern(doc);
			if (drafting != null)
			{
				// When no drafting pattern is found, the foreground pattern is left as it was.
				try
				{
					t.ForegroundPatternId = drafting.Id;
				}
				catch
				{
				}
			}
			Color striation = GetSlabCompactionHatchColor();
			try
			{
				t.ForegroundPatternColor = striation;
			}
			catch
			{
			}
			// InvalidElementId clears the background pattern, leaving only the foreground hatch.
			try
			{
				t.BackgroundPatternId = ElementId.InvalidElementId;
			}
			catch
			{
			}
		}
		/// <summary>
		/// Picks a drafting, non-solid-fill pattern, leaving out the site-ground type's foreground
		/// pattern and earth-like names. It then tries the preference names in order: for each,
		/// first an exact name match, then a name containing it. If nothing matches it returns the
		/// first candidate left, or null when none remain.
		/// </summary>
		private static FillPatternElement FindPreferredSlabCompactionDraftingPattern(Document doc)
		{
			if (doc == null)
			{
				return null;
			}
			// Invalid when no site-ground type exists, and then nothing is excluded by id.
			ElementId legacyFg = TryGetExistingSiteGroundForegroundPatternId(doc);
			List<FillPatternElement> safe = (from x in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).OfType<FillPatternElement>()
				where IsSafeSlabCompactionDraftingPattern(x)
				select x).ToList();
			List<FillPatternElement> filtered = new List<FillPatternElement>();
			for (int i = 0; i < safe.Count; i++)
			{
				FillPatternElement fp = safe[i];
				// A pattern is dropped by id only when the site-ground id is non-null, valid and
				// equal to it.
				if (!(fp == null) && (!(legacyFg != null) || !(legacyFg != ElementId.InvalidElementId) || !(fp.Id == legacyFg)) && !IsEarthLikeFillPatternName(fp.Name))
				{
					filtered.Add(fp);
				}
			}
			// Order matters. For example, "Diagonal crosshatch" is not matched by "Diagonal Up" or
			// "Diagonal Down", but it contains "Diagonal Cross", so it is returned before "Sand"
			// is tried.
			string[] prefs = new string[9] { "Diagonal Up", "Diagonal Down", "Diagonal Cross", "Diagonal", "ANSI31", "Gravel", "Sand", "Crosshatch", "Cross" };
			for (int k = 0; k < prefs.Length; k++)
			{
				string want = prefs[k];
				for (int j = 0; j < filtered.Count; j++)
				{
					if (string.Equals(filtered[j].Name ?? "", want, StringComparison.OrdinalIgnoreCase))
					{
						return filtered[j];
					}
				}
				for (int l = 0; l < filtered.Count; l++)
				{
					if ((filtered[l].Name ?? "").IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0)
					{
						return filtered[l];
					}
				}
			}
			if (filtered.Count <= 0)
			{
				return null;
			}
			return filtered[0];
		}
		/// <summary>
		/// Accepts only drafting-target patterns that are not solid fill. Any exception while
		/// reading the pattern counts as rejection.
		/// </summary>
		private static bool IsSafeSlabCompactionDraftingPattern(FillPatternElement e)
		{
			if (e == null)
			{
				return false;
			}
			try
			{
				FillPattern fp = e.GetFillPattern();
				if (fp == null || fp.Target != FillPatternTarget.Drafting)
				{
					return false;
				}
				if (fp.IsSolidFill)
				{
					return false;
				}
				return true;
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// Case-insensitive substring test, so "Compacted Earth" matches. Null or empty names do
		/// not.
		/// </summary>
		private static bool IsEarthLikeFillPatternName(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return false;
			}
			string[] bad = new string[4] { "Earth", "Soil", "Dirt", "Grass" };
			for (int i = 0; i < bad.Length; i++)
			{
				if (name.IndexOf(bad[i], StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Foreground pattern of the first filled region type matching either listed site-ground
		/// name. Invalid when there is none or on an exception.
		/// </summary>
		private static ElementId TryGetExistingSiteGroundForegroundPatternId(Document doc)
		{
			if (doc == null)
			{
				return ElementId.InvalidElementId;
			}
			try
			{
				List<FilledRegionType> all = (from x in new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).OfType<FilledRegionType>()
					where x != null
					select x).ToList();
				for (int i = 0; i < all.Count; i++)
				{
					FilledRegionType h = all[i];
					if (!(h == null) && h.Name != null && RevitAIPlugin.Shared.GalroLiaNamedIdentities.NameEqualsAny(h.Name, "GALROLIA_SITE_GROUND_V1", "AI_SITE_GROUND_V1"))
					{
						return h.ForegroundPatternId;
					}
				}
			}
			catch
			{
			}
			return ElementId.InvalidElementId;
        }
    }
}
