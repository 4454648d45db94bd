/*
 * Finds the faces of a wall's own solid geometry that form the two side jambs of an opening in it,
 * and measures the opening between vertical edges on those faces.
 * TryResolveHostWallCutJambReferences gathers solids through CollectSolids, filters planar faces
 * by orientation, position along the axis, height overlap and area, groups them with ClusterFaces,
 * chooses one per side with PickBestFace, and locates an edge on each with
 * FindVerticalBoundaryEdge. TryFindVerticalBoundaryEdgeForReference reaches the same edge search
 * from an existing face reference by matching stable representations. ValidateRecoveredReferences,
 * ApplyBoundaryEdgeDiagnostics and ApplyApproximateFallback check recovered positions and write
 * results, or an approximate fallback, onto an opening punch candidate. Every station is the dot
 * product of a plan point with the given axis, so all positions are compared along that one axis.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAIPlugin.Commands
{
	public partial class FullStackDimensionCommandV2 : IExternalCommand
	{
		/// <summary>
		/// Walks geometry recursively and appends each solid that has faces and a volume above
		/// 1E-09, together with the transform that maps it to model coordinates; nested
		/// GeometryInstance objects are expanded. Null geometry or a null output list returns at
		/// once, and a null transform or seen set gets a default, so callers may pass either.
		/// </summary>
		private static void CollectSolids(GeometryElement geometry, Transform transform, List<Tuple<Solid, Transform>> solids, HashSet<long> seen)
		{
			if (geometry == null || solids == null)
			{
				return;
			}
			if (transform == null)
			{
				transform = Transform.Identity;
			}
			if (seen == null)
			{
				seen = new HashSet<long>();
			}
			foreach (GeometryObject gobj in geometry)
			{
				Solid solid;
				GeometryInstance geometryInstance;
				if ((solid = (gobj as Solid)) != null)
				{
					// Reading Faces or Volume can throw for some solids; any exception skips that
					// solid rather than ending the walk.
					try
					{
						if (solid.Faces == null || solid.Faces.Size == 0)
						{
							continue;
						}
						if (solid.Volume <= 1E-09)
						{
							continue;
						}
					}
					catch
					{
						continue;
					}
					// The key mixes the solid's and the transform's hash codes, so the same solid
					// reached again under the same transform is added once; the seen set is passed
					// through the recursion for that reason.
					int key = solid.GetHashCode() ^ ((transform != null) ? transform.GetHashCode() : 0);
					if (!seen.Add(key))
					{
						continue;
					}
					solids.Add(Tuple.Create(solid, transform));
				}
				else if ((geometryInstance = (gobj as GeometryInstance)) != null)
				{
					// instanceTransform composes the outer transform with the instance's own, and
					// falls back to the outer one if the multiplication throws.
					Transform instanceTransform = transform;
					try
					{
						if (geometryInstance.Transform != null)
						{
							instanceTransform = transform.Multiply(geometryInstance.Transform);
						}
					}
					catch
					{
						instanceTransform = transform;
					}
					GeometryElement geometryElement = null;
					try
					{
						geometryElement = geometryInstance.GetInstanceGeometry();
					}
					catch
					{
						geometryElement = null;
					}
					// Instance geometry is already placed in the parent's coordinates, so only the
					// outer transform is passed here; a null result makes this call return at
					// once.
					CollectSolids(geometryElement, transform, solids, seen);
					// Symbol geometry is read only when instance geometry was unavailable; it is
					// in the family's own coordinates and so needs the composed instanceTransform.
					if (geometryElement == null)
					{
						GeometryElement symbolGeometry = null;
						try
						{
							symbolGeometry = geometryInstance.GetSymbolGeometry();
						}
						catch
						{
							symbolGeometry = null;
						}
						CollectSolids(symbolGeometry, instanceTransform, solids, seen);
					}
				}
			}
		}

		/// <summary>
		/// Returns true with the two jamb face references and the plan midpoints of their chosen
		/// vertical edges, or false with failureReason set and every other output null. Counts
		/// gathered along the way go into diagnostics, which is created locally when null so the
		/// writes never fail. approxStart and approxEnd may come in either order.
		/// </summary>
		private static bool TryResolveHostWallCutJambReferences(Document doc, ViewPlan view, FamilyInstance opening, Wall wall, XYZ axis, double approxStart, double approxEnd, double approxWidth, bool allowInsideFaces, JambSearchDiagnostics diagnostics, out Reference startReference, out Reference endReference, out XYZ startPoint, out XYZ endPoint, out string failureReason)
		{
			startReference = null;
			endReference = null;
			startPoint = null;
			endPoint = null;
			failureReason = null;
			if (diagnostics == null)
			{
				diagnostics = new JambSearchDiagnostics();
			}
			// Most early failures share one generic reason; only the edge-search stage reports
			// more specific text.
			if (doc == null || wall == null || axis == null || opening == null)
			{
				failureReason = "could not resolve host wall cut jamb references";
				return false;
			}
			XYZ jambDirection;
			if (!GetParallelWallDirection(wall, axis, out jambDirection))
			{
				failureReason = "could not resolve host wall cut jamb references";
				return false;
			}
			double wallStart = 0.0;
			double wallEnd = 0.0;
			LocationCurve locationCurve = wall.Location as LocationCurve;
			Line wallLine = (locationCurve != null) ? (locationCurve.Curve as Line) : null;
			// The wall's extent along the axis is known only for a straight location curve;
			// otherwise both ends stay 0 and the end-cap filter below compares faces against
			// station 0.
			if (wallLine != null)
			{
				XYZ p0 = new XYZ(wallLine.GetEndPoint(0).X, wallLine.GetEndPoint(0).Y, 0.0);
				XYZ p1 = new XYZ(wallLine.GetEndPoint(1).X, wallLine.GetEndPoint(1).Y, 0.0);
				wallStart = Math.Min(p0.DotProduct(axis), p1.DotProduct(axis));
				wallEnd = Math.Max(p0.DotProduct(axis), p1.DotProduct(axis));
			}
			BoundingBoxXYZ openingBox = null;
			try
			{
				openingBox = (view != null) ? opening.get_BoundingBox(view) : opening.get_BoundingBox(null);
			}
			catch
			{
				openingBox = null;
			}
			// Without a usable bounding box the opening is taken to span Z 0 to 10, which the
			// vertical-overlap test then uses.
			double openingBottom = 0.0;
			double openingTop = 10.0;
			if (openingBox != null && openingBox.Min != null && openingBox.Max != null)
			{
				openingBottom = Math.Min(openingBox.Min.Z, openingBox.Max.Z);
				openingTop = Math.Max(openingBox.Min.Z, openingBox.Max.Z);
			}
			// ComputeReferences makes faces carry references that can be returned to callers;
			// IncludeNonVisibleObjects also returns geometry that is not visible.
			Options options = new Options();
			options.ComputeReferences = true;
			options.IncludeNonVisibleObjects = true;
			if (view != null)
			{
				options.View = view;
			}
			GeometryElement wallGeometry = null;
			try
			{
				wallGeometry = wall.get_Geometry(options);
			}
			catch
			{
				wallGeometry = null;
			}
			if (wallGeometry == null)
			{
				failureReason = "could not resolve host wall cut jamb references";
				return false;
			}
			List<Tuple<Solid, Transform>> solids = new List<Tuple<Solid, Transform>>();
			CollectSolids(wallGeometry, Transform.Identity, solids, new HashSet<long>());
			diagnostics.WallSolidCount = solids.Count;
			// The wall orientation, flattened to plan and normalized, is used to reject faces that
			// face the wall's sides; a zero-length or failing value leaves it null, and that test
			// is then skipped.
			XYZ wallOrientation = null;
			try
			{
				XYZ orientation = wall.Orientation;
				wallOrientation = new XYZ(orientation.X, orientation.Y, 0.0);
				if (wallOrientation.GetLength() > 1E-09)
				{
					wallOrientation = wallOrientation.Normalize();
				}
				else
				{
					wallOrientation = null;
				}
			}
			catch
			{
				wallOrientation = null;
			}
			// Cosine of 5 degrees, about 0.9962: a plan normal counts as parallel to a direction
			// when the absolute dot product is at least this.
			double parallelTolerance = Math.Cos(0.08726646259971647);
			double minOpening = Math.Min(approxStart, approxEnd);
			double maxOpening = Math.Max(approxStart, approxEnd);
			// Inside faces are allowed only for openings wider than OpeningWideDoorMinWidthFt.
			// Narrower openings would let a jamb's faces cluster with the opposite side.
			bool allowInside = allowInsideFaces && approxWidth > OpeningWideDoorMinWidthFt;
			List<JambFaceCandidateV4> candidates = new List<JambFaceCandidateV4>();
			int planarFaceCount = 0;
			for (int i = 0; i < solids.Count; i++)
			{
				Solid solid = solids[i].Item1;
				Transform solidTransform = solids[i].Item2 ?? Transform.Identity;
				if (solid.Faces == null)
				{
					continue;
				}
				// A candidate must be planar, carry a reference, be near vertical, face along the
				// jamb direction within 5 degrees either way, not face along the wall orientation,
				// sit near a target station, overlap the opening height and have enough area.
				foreach (Face face in solid.Faces)
				{
					PlanarFace planarFace = face as PlanarFace;
					if (planarFace == null)
					{
						continue;
					}
					planarFaceCount++;
					Reference faceReference = null;
					try
					{
						faceReference = planarFace.Reference;
					}
					catch
					{
						faceReference = null;
					}
					if (faceReference == null)
					{
						continue;
					}
					// Normals and origins are in the solid's coordinates and are mapped through
					// its transform; if that throws, the untransformed value is kept.
					XYZ normal = planarFace.FaceNormal;
					try
					{
						normal = solidTransform.OfVector(normal);
					}
					catch
					{
					}
					// A normal Z component above 0.3 means the face tilts more than about 17
					// degrees from vertical, which drops tops, bottoms and sloped faces.
					if (Math.Abs(normal.Z) > 0.3)
					{
						continue;
					}
					XYZ planNormal = new XYZ(normal.X, normal.Y, 0.0);
					if (planNormal.GetLength() < 1E-09)
					{
						continue;
					}
					planNormal = planNormal.Normalize();
					// The absolute value accepts normals pointing either way along the jamb
					// direction, so faces on both sides of a jamb pass.
					if (Math.Abs(planNormal.DotProduct(jambDirection)) < parallelTolerance)
					{
						continue;
					}
					if (wallOrientation != null && Math.Abs(planNormal.DotProduct(wallOrientation)) > parallelTolerance)
					{
						continue;
					}
					XYZ origin = planarFace.Origin;
					try
					{
						origin = solidTransform.OfPoint(origin);
					}
					catch
					{
					}
					// The station is the flattened origin projected on the axis; for a face whose
					// normal lies along the axis, any point of it gives nearly the same station.
					XYZ planOrigin = new XYZ(origin.X, origin.Y, 0.0);
					double position = planOrigin.DotProduct(axis);
					// Faces within OpeningJambTargetToleranceFt of the wall's own ends are wall end
					// caps, not opening jambs, so they are skipped.
					if (Math.Abs(position - wallStart) <= OpeningJambTargetToleranceFt || Math.Abs(position - wallEnd) <= OpeningJambTargetToleranceFt)
					{
						continue;
					}
					bool nearStart = !(Math.Abs(position - minOpening) > OpeningJambSearchToleranceFt);
					bool nearEnd = !(Math.Abs(position - maxOpening) > OpeningJambSearchToleranceFt);
					// inside admits faces anywhere between the two targets, padded by the search
					// tolerance, but only when inside faces are allowed.
					bool inside = allowInside && position >= minOpening - OpeningJambSearchToleranceFt && position <= maxOpening + OpeningJambSearchToleranceFt;
					if (!nearStart && !nearEnd && !inside)
					{
						continue;
					}
					double faceBottom;
					double faceTop;
					double faceArea;
					GetFaceZRangeAndArea(planarFace, solidTransform, out faceBottom, out faceTop, out faceArea);
					// Overlap is negative when the face lies wholly above or below the opening; a
					// gap of up to 0.1 ft is still accepted and stored as 0. For example, a face
					// spanning Z 3 to 8 against an opening from 0 to 7 gives 7 - 3 = 4.
					double verticalOverlap = Math.Min(faceTop, openingTop) - Math.Max(faceBottom, openingBottom);
					if (verticalOverlap < -0.1 || faceArea < 0.05)
					{
						continue;
					}
					JambFaceCandidateV4 candidate = new JambFaceCandidateV4();
					candidate.Face = planarFace;
					candidate.Transform = solidTransform;
					candidate.Reference = faceReference;
					candidate.Point = planOrigin;
					candidate.Station = position;
					// Dot and Station hold the same value; the start and end filters read Dot,
					// while clustering reads Station.
					candidate.Dot = position;
					candidate.Area = faceArea;
					candidate.VerticalOverlap = Math.Max(0.0, verticalOverlap);
					candidate.SolidVolume = solid.Volume;
					candidates.Add(candidate);
				}
			}
			diagnostics.WallPlanarFaceCount = planarFaceCount;
			diagnostics.VerticalJambCandidateCount = candidates.Count;
			// At least two faces are needed, one for each jamb.
			if (candidates.Count < 2)
			{
				failureReason = "could not resolve host wall cut jamb references";
				return false;
			}
			// Start and end sets may share faces when the opening is narrower than twice the
			// OpeningJambSearchToleranceFt tolerance, because each filter checks only its own
			// target.
			List<JambFaceCandidateV4> startFaces = candidates.Where(f => Math.Abs(f.Dot - minOpening) <= OpeningJambSearchToleranceFt).ToList();
			List<JambFaceCandidateV4> endFaces = candidates.Where(f => Math.Abs(f.Dot - maxOpening) <= OpeningJambSearchToleranceFt).ToList();
			// When inside faces are allowed and one side found nothing, all candidates are
			// clustered, and the lowest and highest station clusters become the start and end
			// sets; with fewer than two clusters, the sets stay as they were.
			if (allowInside && (startFaces.Count == 0 || endFaces.Count == 0))
			{
				List<JambFaceClusterV4> allClusters = ClusterFaces(candidates);
				if (allClusters.Count >= 2)
				{
					allClusters = allClusters.OrderBy(c => c.Station).ToList();
					startFaces = allClusters[0].Faces;
					endFaces = allClusters[allClusters.Count - 1].Faces;
				}
			}
			diagnostics.StartJambCandidateCount = startFaces.Count;
			diagnostics.EndJambCandidateCount = endFaces.Count;
			List<JambFaceClusterV4> startClusters = ClusterFaces(startFaces);
			List<JambFaceClusterV4> endClusters = ClusterFaces(endFaces);
			diagnostics.StartJambStationClusters = startClusters.Count;
			diagnostics.EndJambStationClusters = endClusters.Count;
			// Each side takes the cluster whose mean is nearest its own target, then one face from
			// that cluster.
			JambFaceCandidateV4 startFace = PickBestFace(startClusters, minOpening);
			JambFaceCandidateV4 endFace = PickBestFace(endClusters, maxOpening);
			if (startFace == null || endFace == null || startFace.Reference == null || endFace.Reference == null)
			{
				failureReason = "could not resolve host wall cut jamb references";
				return false;
			}
			// Rejects picks whose stations are too close to be two sides of an opening, such as
			// one face picked for both sides.
			if (Math.Abs(startFace.Station - endFace.Station) <= OpeningPunchMinWidthFt)
			{
				failureReason = "could not resolve host wall cut jamb references";
				return false;
			}
			string startKey = GetStableRepresentation(doc, startFace.Reference);
			string endKey = GetStableRepresentation(doc, endFace.Reference);
			// Identical non-empty stable representations mean both sides resolved to the same
			// face; an empty start key skips this test.
			if (!string.IsNullOrEmpty(startKey) && string.Equals(startKey, endKey, StringComparison.Ordinal))
			{
				failureReason = "could not resolve host wall cut jamb references";
				return false;
			}
			diagnostics.SelectedStartFaceArea = startFace.Area;
			diagnostics.SelectedEndFaceArea = endFace.Area;
			BoundaryStationResultV4 startEdge = FindVerticalBoundaryEdge(doc, startFace.Face, axis, minOpening, true, startFace.Transform);
			BoundaryStationResultV4 endEdge = FindVerticalBoundaryEdge(doc, endFace.Face, axis, maxOpening, false, endFace.Transform);
			diagnostics.StartBoundaryEdgeCount = (startEdge != null) ? startEdge.EdgeCount : 0;
			diagnostics.EndBoundaryEdgeCount = (endEdge != null) ? endEdge.EdgeCount : 0;
			// The first non-empty failure reason is reported, checking the start side before the
			// end side.
			if (startEdge == null || !startEdge.Found || endEdge == null || !endEdge.Found)
			{
				if (startEdge != null && !string.IsNullOrEmpty(startEdge.FailureReason))
				{
					failureReason = startEdge.FailureReason;
				}
				else if (endEdge != null && !string.IsNullOrEmpty(endEdge.FailureReason))
				{
					failureReason = endEdge.FailureReason;
				}
				else
				{
					failureReason = "no suitable vertical boundary edge";
				}
				return false;
			}
			// Width is measured between the chosen vertical edges, not between the faces, and must
			// not exceed the approximate width by more than OpeningDoorExactWidthOverApproxTolFt.
			double edgeStart = Math.Min(startEdge.Station, endEdge.Station);
			double edgeWidth = Math.Max(startEdge.Station, endEdge.Station) - edgeStart;
			if (edgeWidth <= OpeningPunchMinWidthFt)
			{
				failureReason = "could not resolve host wall cut jamb references";
				return false;
			}
			if (edgeWidth > approxWidth + OpeningDoorExactWidthOverApproxTolFt)
			{
				failureReason = "vertical boundary edges inconsistent with approximate opening";
				return false;
			}
			diagnostics.SelectedStartBoundaryEdgeStation = startEdge.Station;
			diagnostics.SelectedEndBoundaryEdgeStation = endEdge.Station;
			diagnostics.SelectedStartBoundaryEdgeLength = startEdge.EdgeLength;
			diagnostics.SelectedEndBoundaryEdgeLength = endEdge.EdgeLength;
			diagnostics.StartBoundaryStationDifference = Math.Abs(startEdge.Station - minOpening);
			diagnostics.EndBoundaryStationDifference = Math.Abs(endEdge.Station - maxOpening);
			// The returned references are the faces themselves, while the points are the chosen
			// edge midpoints flattened to Z 0.
			startReference = startFace.Reference;
			endReference = endFace.Reference;
			startPoint = FlattenToPlan(startEdge.Point);
			endPoint = FlattenToPlan(endEdge.Point);
			return true;
		}

		/// <summary>
		/// Drops Z so that returned points lie in plan; a null point is returned as null.
		/// </summary>
		private static XYZ FlattenToPlan(XYZ point)
		{
			if (point == null)
			{
				return null;
			}
			return new XYZ(point.X, point.Y, 0.0);
		}

		/// <summary>
		/// Collects straight edges of the face that are long enough and near vertical, then picks
		/// the one whose axis position is nearest the target, within
		/// OpeningBoundaryEdgeTargetTolFt. Ties within OpeningBoundaryEdgeTieTolFt go to the outer
		/// edge: the lower position for a start jamb, the higher for an end jamb. The result always
		/// starts as a failure and keeps the number of edges examined in EdgeCount.
		/// </summary>
		private static BoundaryStationResultV4 FindVerticalBoundaryEdge(Document doc, PlanarFace face, XYZ axis, double target, bool isStart, Transform transform)
		{
			BoundaryStationResultV4 result = new BoundaryStationResultV4();
			result.Found = false;
			result.FailureReason = "no suitable vertical boundary edge";
			result.EdgeSourceKind = null;
			result.EdgeCount = 0;
			if (face == null || axis == null)
			{
				return result;
			}
			// Edge endpoints are in face coordinates and are mapped through the solid's transform
			// before stations are taken, so they compare with the target on the same axis.
			Transform faceTransform = transform ?? Transform.Identity;
			IList<CurveLoop> loops = null;
			try
			{
				loops = face.GetEdgesAsCurveLoops();
			}
			catch
			{
				loops = null;
			}
			if (loops == null || loops.Count == 0)
			{
				return result;
			}
			List<Tuple<double, XYZ, double>> edges = new List<Tuple<double, XYZ, double>>();
			foreach (CurveLoop loop in loops)
			{
				if (loop == null)
				{
					continue;
				}
				// Only straight segments are considered; arcs and other curves in the loops are
				// skipped, and a failing endpoint transform skips only that edge.
				foreach (Curve curve in loop)
				{
					Line line = curve as Line;
					if (line == null)
					{
						continue;
					}
					XYZ start;
					XYZ end;
					try
					{
						start = faceTransform.OfPoint(line.GetEndPoint(0));
						end = faceTransform.OfPoint(line.GetEndPoint(1));
					}
					catch
					{
						continue;
					}
					XYZ direction = end - start;
					double length = direction.GetLength();
					// An edge is kept only if its direction is within the OpeningVerticalEdgeDotMin
					// cosine of vertical. For example, 0.99 allows edges up to about 8° off
					// vertical.
					if (length < OpeningVerticalEdgeMinLengthFt || Math.Abs(direction.Normalize().DotProduct(XYZ.BasisZ)) < OpeningVerticalEdgeDotMin)
					{
						continue;
					}
					// An edge's station is its midpoint projected on the axis; for a near-vertical
					// edge this is close to the station of either end.
					XYZ midpoint = (start + end) * 0.5;
					double position = midpoint.DotProduct(axis);
					edges.Add(Tuple.Create(position, midpoint, length));
				}
			}
			result.EdgeCount = edges.Count;
			if (edges.Count == 0)
			{
				return result;
			}
			Tuple<double, XYZ, double> best = null;
			double bestDistance = double.MaxValue;
			for (int i = 0; i < edges.Count; i++)
			{
				double distance = Math.Abs(edges[i].Item1 - target);
				if (distance > OpeningBoundaryEdgeTargetTolFt)
				{
					continue;
				}
				bool take = false;
				// A new edge replaces the best only when it is nearer by more than the tie
				// tolerance. Within the tie tolerance, the outer-side rule decides; otherwise the
				// edge is skipped. Because bestDistance takes the new edge's distance when it wins
				// a tie, the reference distance can shift as ties are taken.
				if (best == null || distance < bestDistance - OpeningBoundaryEdgeTieTolFt)
				{
					take = true;
				}
				else if (Math.Abs(distance - bestDistance) <= OpeningBoundaryEdgeTieTolFt)
				{
					if (isStart && edges[i].Item1 < best.Item1)
					{
						take = true;
					}
					else if (!isStart && edges[i].Item1 > best.Item1)
					{
						take = true;
					}
				}
				if (take)
				{
					best = edges[i];
					bestDistance = distance;
				}
			}
			if (best == null)
			{
				return result;
			}
			result.Found = true;
			result.Station = best.Item1;
			result.Point = best.Item2;
			result.EdgeLength = best.Item3;
			result.EdgeSourceKind = "vertical-boundary-edge";
			result.FailureReason = null;
			// The returned reference is the whole face's reference, not an edge reference;
			// EdgeSourceKind records that the station came from an edge.
			try
			{
				result.Reference = face.Reference;
			}
			catch
			{
				result.Reference = null;
			}
			result.LineRoleUsed = null;
			return result;
		}

		/// <summary>
		/// Finds, inside the element the reference points to, the planar face whose stable
		/// representation equals the reference's, and runs FindVerticalBoundaryEdge on it with that
		/// solid's transform. Returns false with the default failure result when the element, its
		/// geometry, a non-empty key or a matching face is missing; only the first matching face is
		/// tried.
		/// </summary>
		private static bool TryFindVerticalBoundaryEdgeForReference(Document doc, ViewPlan view, Reference reference, XYZ axis, double target, bool isStart, out BoundaryStationResultV4 result)
		{
			result = new BoundaryStationResultV4();
			result.Found = false;
			result.FailureReason = "no suitable vertical boundary edge";
			if (doc == null || reference == null || axis == null)
			{
				return false;
			}
			Element element = null;
			try
			{
				element = doc.GetElement(reference);
			}
			catch
			{
				element = null;
			}
			if (element == null)
			{
				return false;
			}
			// An empty key for the target could never match, so the search ends early.
			string referenceKey = GetStableRepresentation(doc, reference);
			if (string.IsNullOrEmpty(referenceKey))
			{
				return false;
			}
			Options options = new Options();
			options.ComputeReferences = true;
			options.IncludeNonVisibleObjects = true;
			if (view != null)
			{
				options.View = view;
			}
			GeometryElement geometry = null;
			try
			{
				geometry = element.get_Geometry(options);
			}
			catch
			{
				geometry = null;
			}
			if (geometry == null)
			{
				return false;
			}
			List<Tuple<Solid, Transform>> solids = new List<Tuple<Solid, Transform>>();
			CollectSolids(geometry, Transform.Identity, solids, new HashSet<long>());
			for (int i = 0; i < solids.Count; i++)
			{
				Solid solid = solids[i].Item1;
				Transform solidTransform = solids[i].Item2 ?? Transform.Identity;
				if (solid.Faces == null)
				{
					continue;
				}
				foreach (Face face in solid.Faces)
				{
					PlanarFace planarFace = face as PlanarFace;
					if (planarFace == null)
					{
						continue;
					}
					Reference faceReference = null;
					try
					{
						faceReference = planarFace.Reference;
					}
					catch
					{
						faceReference = null;
					}
					if (faceReference == null)
					{
						continue;
					}
					string faceKey = GetStableRepresentation(doc, faceReference);
					if (!string.IsNullOrEmpty(faceKey) && string.Equals(faceKey, referenceKey, StringComparison.Ordinal))
					{
						result = FindVerticalBoundaryEdge(doc, planarFace, axis, target, isStart, solidTransform);
						return result != null && result.Found;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Curtain openings must match the location-curve endpoints within
		/// OpeningBoundaryEdgeTargetTolFt at each end and
		/// CurtainWallExactWidthDifferenceToleranceFt in width. Other openings must be wider than
		/// OpeningPunchMinWidthFt, lie within OpeningDoorExactStationMatchTolFt at each end, and be
		/// no wider than the expected width plus OpeningDoorExactWidthOverApproxTolFt.
		/// </summary>
		private static bool ValidateRecoveredReferences(OpeningPunchCandidateV4 punch, double expectedStart, double expectedEnd, double actualStart, double actualEnd, out string failureReason)
		{
			failureReason = null;
			if (punch == null)
			{
				failureReason = "invalid punch";
				return false;
			}
			// Both ranges are normalized with Min and Max, so start and end may be given in either
			// order. For example, expected 6 and 2 with actual 2.05 and 6.02 give end differences
			// of 0.05 and 0.02, and widths of 4 and 3.97.
			double expectedMin = Math.Min(expectedStart, expectedEnd);
			double expectedMax = Math.Max(expectedStart, expectedEnd);
			double actualMin = Math.Min(actualStart, actualEnd);
			double actualMax = Math.Max(actualStart, actualEnd);
			double expectedWidth = expectedMax - expectedMin;
			double actualWidth = actualMax - actualMin;
			if (punch.Kind == OpeningPunchType.CurtainWall)
			{
				if (Math.Abs(actualMin - expectedMin) > OpeningBoundaryEdgeTargetTolFt || Math.Abs(actualMax - expectedMax) > OpeningBoundaryEdgeTargetTolFt)
				{
					failureReason = "recovered curtain references inconsistent with location-curve endpoints";
					return false;
				}
				if (Math.Abs(actualWidth - expectedWidth) > CurtainWallExactWidthDifferenceToleranceFt)
				{
					failureReason = "recovered curtain references inconsistent with location-curve endpoints";
					return false;
				}
				return true;
			}
			// A non-curtain opening may be narrower than expected by any amount that keeps both
			// ends within the station tolerance, but wider only by the over-approximation
			// tolerance.
			if (actualWidth <= OpeningPunchMinWidthFt)
			{
				failureReason = "vertical boundary edges inconsistent with approximate opening";
				return false;
			}
			if (Math.Abs(actualMin - expectedMin) > OpeningDoorExactStationMatchTolFt || Math.Abs(actualMax - expectedMax) > OpeningDoorExactStationMatchTolFt)
			{
				failureReason = "vertical boundary edges inconsistent with approximate opening";
				return false;
			}
			if (actualWidth > expectedWidth + OpeningDoorExactWidthOverApproxTolFt)
			{
				failureReason = "vertical boundary edges inconsistent with approximate opening";
				return false;
			}
			return true;
		}

		/// <summary>
		/// Copies each side's edge count, station, length and absolute distance from its expected
		/// station onto the punch. A null side leaves that side's fields unchanged, and a null
		/// punch does nothing.
		/// </summary>
		private static void ApplyBoundaryEdgeDiagnostics(OpeningPunchCandidateV4 punch, BoundaryStationResultV4 startEdge, BoundaryStationResultV4 endEdge, double expectedStart, double expectedEnd)
		{
			if (punch == null)
			{
				return;
			}
			if (startEdge != null)
			{
				punch.StartBoundaryEdgeCount = startEdge.EdgeCount;
				punch.SelectedStartBoundaryEdgeStation = startEdge.Station;
				punch.SelectedStartBoundaryEdgeLength = startEdge.EdgeLength;
				punch.StartBoundaryStationDifference = Math.Abs(startEdge.Station - expectedStart);
			}
			if (endEdge != null)
			{
				punch.EndBoundaryEdgeCount = endEdge.EdgeCount;
				punch.SelectedEndBoundaryEdgeStation = endEdge.Station;
				punch.SelectedEndBoundaryEdgeLength = endEdge.EdgeLength;
				punch.EndBoundaryStationDifference = Math.Abs(endEdge.Station - expectedEnd);
			}
		}

		/// <summary>
		/// Clears the resolved references and marks the punch as approximate, with the reason
		/// stored in both reason fields. The approximate start RawStart and end RawEnd become the
		/// positions, with their midpoint as center. For example, RawStart = 2 and RawEnd = 6 give
		/// a center of 4.
		/// </summary>
		private static void ApplyApproximateFallback(OpeningPunchCandidateV4 punch, string reason)
		{
			if (punch == null)
			{
				return;
			}
			punch.CandidateEdgeRefA = null;
			punch.CandidateEdgeRefB = null;
			punch.HasResolvedExactOpening = false;
			punch.ResolutionMethod = null;
			punch.ResolutionReason = reason;
			punch.StationValidationPassed = false;
			punch.StationValidationFailureReason = reason;
			punch.UsedApproximateBoundaryFallback = true;
			punch.Start = punch.RawStart;
			punch.End = punch.RawEnd;
			punch.Center = 0.5 * (punch.RawStart + punch.RawEnd);
			punch.Width = punch.RawWidth;
			punch.StartStableReference = null;
			punch.EndStableReference = null;
		}

		/// <summary>
		/// Clusters are built greedily in ascending position. Each face joins the first cluster
		/// whose running mean lies within OpeningJambStationClusterTolFt, and the mean is then
		/// recomputed, so a cluster can drift as faces join. An empty or null list gives no
		/// clusters.
		/// </summary>
		private static List<JambFaceClusterV4> ClusterFaces(List<JambFaceCandidateV4> faces)
		{
			List<JambFaceClusterV4> clusters = new List<JambFaceClusterV4>();
			if (faces == null || faces.Count == 0)
			{
				return clusters;
			}
			// Sorting by station first means each face is compared only against clusters built
			// from lower or equal stations.
			foreach (JambFaceCandidateV4 face in faces.OrderBy(f => f.Station))
			{
				JambFaceClusterV4 match = null;
				for (int i = 0; i < clusters.Count; i++)
				{
					// The first cluster within tolerance is taken, even if a later cluster is
					// nearer.
					if (Math.Abs(clusters[i].Station - face.Station) <= OpeningJambStationClusterTolFt)
					{
						match = clusters[i];
						break;
					}
				}
				if (match == null)
				{
					JambFaceClusterV4 cluster = new JambFaceClusterV4 { Station = face.Station };
					cluster.Faces = new List<JambFaceCandidateV4> { face };
					clusters.Add(cluster);
				}
				else
				{
					match.Faces.Add(face);
					// The mean is recomputed from all members; for example, members at 1.00 and
					// 1.06 give a station of 1.03.
					double sum = 0.0;
					for (int j = 0; j < match.Faces.Count; j++)
					{
						sum += match.Faces[j].Station;
					}
					match.Station = sum / match.Faces.Count;
				}
			}
			return clusters;
		}

		/// <summary>
		/// Returns one face from the cluster whose mean station is nearest the target, or null when
		/// there are no clusters; when two clusters are equally near, the earlier one in the list
		/// is kept.
		/// </summary>
		private static JambFaceCandidateV4 PickBestFace(List<JambFaceClusterV4> clusters, double target)
		{
			if (clusters == null || clusters.Count == 0)
			{
				return null;
			}
			JambFaceClusterV4 nearest = null;
			double nearestDistance = double.MaxValue;
			for (int i = 0; i < clusters.Count; i++)
			{
				double distance = Math.Abs(clusters[i].Station - target);
				if (distance < nearestDistance)
				{
					nearestDistance = distance;
					nearest = clusters[i];
				}
			}
			if (nearest == null || nearest.Faces == null || nearest.Faces.Count == 0)
			{
				return null;
			}
			// Sorting by descending negated values orders faces by ascending solid volume and then
			// ascending area, so the first face comes from the smallest solid, with the smaller
			// area breaking ties.
			return nearest.Faces.OrderByDescending(f => -f.SolidVolume).ThenByDescending(f => -f.SolidVolume).ThenByDescending(f => -f.Area).FirstOrDefault();
		}

		/// <summary>
		/// Reports the face area and the face's lowest and highest Z in model coordinates, taken
		/// from the vertices of its triangulated mesh mapped through the transform. If
		/// triangulation gives no vertices, or throws before any vertex is read, the transformed
		/// origin supplies both bounds; a null face leaves all three values at 0.
		/// </summary>
		private static void GetFaceZRangeAndArea(PlanarFace face, Transform transform, out double minZ, out double maxZ, out double area)
		{
			minZ = 0.0;
			maxZ = 0.0;
			area = 0.0;
			if (face == null)
			{
				return;
			}
			try
			{
				// Area is read from the face as is, without applying the transform.
				area = face.Area;
			}
			catch
			{
				area = 0.0;
			}
			bool found = false;
			try
			{
				Mesh mesh = face.Triangulate();
				if (mesh != null)
				{
					for (int i = 0; i < mesh.Vertices.Count; i++)
					{
						XYZ vertex = mesh.Vertices[i];
						// A failing vertex transform keeps the untransformed vertex for the
						// bounds.
						try
						{
							if (transform != null)
							{
								vertex = transform.OfPoint(vertex);
							}
						}
						catch
						{
						}
						if (!found)
						{
							minZ = maxZ = vertex.Z;
							found = true;
						}
						else
						{
							if (vertex.Z < minZ)
							{
								minZ = vertex.Z;
							}
							if (vertex.Z > maxZ)
							{
								maxZ = vertex.Z;
							}
						}
					}
				}
			}
			catch
			{
			}
			if (!found)
			{
				XYZ origin = face.Origin;
				try
				{
					if (transform != null)
					{
						origin = transform.OfPoint(origin);
					}
				}
				catch
				{
				}
				minZ = maxZ = origin.Z;
			}
		}
	}
}
