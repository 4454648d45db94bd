/*
 * Revit external command that adds a ground representation to a project. After a license check, it
 * refuses family documents and template views, and it does nothing when a topography surface
 * already exists. Otherwise, inside one transaction, it tries to create a flat square topography
 * at the ground elevation given by SiteGroundHelper. If that fails and the active view is not
 * plan-like, it draws a 2D filled-region band along the ground line instead. Each created element
 * gets a marker comment and ground graphics in the active view, and a summary dialog reports which
 * path was taken.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using RevitAIPlugin.Shared;
using RevitAIPlugin.Shared.Licensing;

namespace RevitAIPlugin.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class SiteGroundCommand : IExternalCommand
    {
        /// <summary>
        /// Half the side of the square topography: 75000 mm gives a 150 m by 150 m surface centred
        /// on the project origin.
        /// </summary>
        private const double SiteHalfWidthMm = 75000.0;
        /// <summary>
        /// Written into the comment of each element this command creates, so those elements can be
        /// told apart from other topography or filled regions.
        /// </summary>
        private const string SiteGroundMarker = "GALROLIA_SITE_GROUND_V1";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The license check runs before any document access, and an unlicensed run returns
            // Cancelled rather than Failed.
            if (!GalroLiaLicenseGate.EnsureLicensed(commandData))
            {
                message = "GalroLia is not licensed.";
                return Result.Cancelled;
            }

            return ExecuteLicensed(commandData, ref message, elements);
        }

        /// <summary>
        /// Does the work without a license check; Execute reaches it only after EnsureLicensed
        /// returns true.
        /// </summary>
        internal Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = RevitCommandUtils.GetUidoc(commandData);
            Document doc = uidoc.Document;
            View view = doc.ActiveView;

            if (doc.IsFamilyDocument)
            {
                GalroLiaUi.ShowFailure("Site Ground", "Open a project document (not a family) and run again.");
                return Result.Failed;
            }

            if (view == null || view.IsTemplate)
            {
                GalroLiaUi.ShowFailure("Site Ground", "Open a non-template view and run again.");
                return Result.Failed;
            }

            // Returns Succeeded without opening a transaction, so running the command again does
            // not add a second surface.
            if (SiteGroundHelper.HasProjectTopography(doc))
            {
                GalroLiaUi.ShowInfo("Site Ground",
                    "A topography surface already exists in this project." + "\n" +
                    "No new site ground was created.");
                return Result.Succeeded;
            }

            // Read before the transaction starts; the value is in feet, the unit every geometry
            // call below expects.
            double groundZ = SiteGroundHelper.GetGroundElevationFeet(doc);
            bool floorPlanLike = IsFloorPlanLike(view);

            string summary;
            try
            {
                // The topography attempt and the fallback share this one transaction, so their
                // changes commit together; an exception skips Commit, and disposing the started
                // transaction rolls it back.
                using (Transaction tx = new Transaction(doc, "GALROLIA Site / Ground"))
                {
                    tx.Start();

                    TopographySurface topographyCreated = TryCreateFlatTopography(doc, groundZ);
                    if (topographyCreated != null)
                    {
                        SiteGroundHelper.TrySetElementComment(topographyCreated, SiteGroundMarker);
                        SiteGroundHelper.ApplyGroundGraphicsToElement(view, topographyCreated.Id, floorPlanLike);
                        summary = "Created flat topography at project ground elevation.";
                    }
                    else
                    {
                        summary = "Topography could not be created (site disabled or unsupported).";
                        // Plan-like views never attempt the fallback and get the second message,
                        // so the third message means a non-plan fallback returned false.
                        if (!floorPlanLike && TryCreateGroundFilledRegionFallback(doc, view, groundZ))
                        {
                            summary += "\n" + "Placed a 2D ground filled region in the active view instead.";
                        }
                        else if (floorPlanLike)
                        {
                            summary += "\n" + "No 2D fallback on floor plans (keeps plan graphics light). Open a section or elevation and run again if needed.";
                        }
                        else
                        {
                            summary += "\n" + "Filled region fallback also failed.";
                        }
                    }

                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                // The short message goes back to Revit, while the dialog shows the full exception
                // text.
                message = ex.Message;
                GalroLiaUi.ShowFailure("Site Ground", ex.ToString());
                return Result.Failed;
            }

            GalroLiaUi.ShowInfo("Site Ground", summary);
            return Result.Succeeded;
        }

        /// <summary>
        /// Four corners at the same Z make a level surface; any exception from Create becomes null
        /// so the caller can try the fallback.
        /// </summary>
        private static TopographySurface TryCreateFlatTopography(Document doc, double groundZFeet)
        {
            double half = SiteGroundHelper.MmToFeet(SiteHalfWidthMm);
            IList<XYZ> pts = new List<XYZ>
            {
                new XYZ(-half, -half, groundZFeet),
                new XYZ(half, -half, groundZFeet),
                new XYZ(half, half, groundZFeet),
                new XYZ(-half, half, groundZFeet)
            };

            try
            {
                return TopographySurface.Create(doc, pts);
            }
            catch
            {
                return null;
            }
        }

        private static bool TryCreateGroundFilledRegionFallback(Document doc, View view, double groundZFeet)
        {
            // Returns false without changing the document when the helper reports that the view
            // cannot hold a detail filled region.
            if (!SiteGroundHelper.SupportsDetailFilledRegion(view))
            {
                return false;
            }

            XYZ origin = view.Origin;
            // Right and up are normalized so that dot products with them give distances in feet
            // along the view's horizontal (u) and vertical (v) axes.
            XYZ right = view.RightDirection.Normalize();
            XYZ up = view.UpDirection.Normalize();

            double u0;
            double u1;
            double v0;
            double v1;
            if (!TryGetGroundRegionUv(view, origin, right, up, groundZFeet, out u0, out u1, out v0, out v1))
            {
                return false;
            }

            // Rejects a band under 50 mm in either direction, which would give degenerate or very
            // short boundary lines.
            if (Math.Abs(u1 - u0) < SiteGroundHelper.MmToFeet(50) || Math.Abs(v1 - v0) < SiteGroundHelper.MmToFeet(50))
            {
                return false;
            }

            // Corners are joined in the order (u0,v0), (u1,v0), (u1,v1), (u0,v1) and back to the
            // start, forming the closed rectangle that FilledRegion.Create needs.
            CurveLoop loop = new CurveLoop();
            XYZ pUvMin = SiteGroundHelper.UvToWorld(origin, right, up, u0, v0);
            XYZ pUvMax = SiteGroundHelper.UvToWorld(origin, right, up, u1, v0);
            XYZ pUvMaxTop = SiteGroundHelper.UvToWorld(origin, right, up, u1, v1);
            XYZ pUvMinTop = SiteGroundHelper.UvToWorld(origin, right, up, u0, v1);

            loop.Append(Line.CreateBound(pUvMin, pUvMax));
            loop.Append(Line.CreateBound(pUvMax, pUvMaxTop));
            loop.Append(Line.CreateBound(pUvMaxTop, pUvMinTop));
            loop.Append(Line.CreateBound(pUvMinTop, pUvMin));

            // Without a region type nothing can be placed, so the fallback reports failure.
            FilledRegionType frType = SiteGroundHelper.GetOrCreateSiteGroundFilledRegionType(doc);
            if (frType == null)
            {
                return false;
            }

            try
            {
                IList<CurveLoop> loops = new List<CurveLoop> { loop };
                FilledRegion region = FilledRegion.Create(doc, frType.Id, view.Id, loops);
                if (region == null)
                {
                    return false;
                }

                SiteGroundHelper.TrySetElementComment(region, SiteGroundMarker);
                // Passes false because this method runs only when the view is not plan-like.
                SiteGroundHelper.ApplyGroundGraphicsToElement(view, region.Id, false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Ground fill band around the ground elevation, extended along width to crop/view limits.
        /// </summary>
        private static bool TryGetGroundRegionUv(
            View view,
            XYZ origin,
            XYZ right,
            XYZ up,
            double groundZFeet,
            out double u0,
            out double u1,
            out double v0,
            out double v1)
        {
            // For a view whose up direction is world Z, this projection is groundZ minus the
            // origin's Z; for example, ground at 0 ft and origin at 10 ft give groundV = -10.
            XYZ groundPoint = new XYZ(0, 0, groundZFeet);
            double groundV = (groundPoint - origin).DotProduct(up);

            // v0 is groundV minus the "above" value and v1 is groundV plus the "depth" value, so
            // with 150 mm each (about 0.492 ft) the band is 300 mm tall, centred on the ground
            // line.
            double bandDepthMm = 150;
            double bandAboveGroundMm = 150;
            double extendAlongWidthMm = 500;

            double depth = SiteGroundHelper.MmToFeet(bandDepthMm);
            double above = SiteGroundHelper.MmToFeet(bandAboveGroundMm);

            double uMinView;
            double uMaxView;
            // With an active crop box the band width follows the crop box's u extents; otherwise
            // it spans a fixed ±30 m about the view origin.
            if (view.CropBoxActive && view.CropBox != null)
            {
                double vMinView;
                double vMaxView;
                GetCropUvExtents(view, origin, right, up, out uMinView, out uMaxView, out vMinView, out vMaxView);
            }
            else
            {
                double span = SiteGroundHelper.MmToFeet(30000);
                uMinView = -span;
                uMaxView = span;
            }

            double extend = SiteGroundHelper.MmToFeet(extendAlongWidthMm);
            // Adds 500 mm (about 1.64 ft) on each side; for example, crop u from -20 to 20 ft
            // becomes about -21.64 to 21.64 ft.
            u0 = uMinView - extend;
            u1 = uMaxView + extend;

            v0 = groundV - above;
            v1 = groundV + depth;
            if (v1 <= v0)
            {
                v1 = v0 + depth + above;
            }

            return true;
        }

        /// <summary>
        /// Transforms all eight crop-box corners to world coordinates and projects each onto right
        /// and up, keeping the minimum and maximum, so the extents cover the box whatever its
        /// orientation; the caller uses only the u pair.
        /// </summary>
        private static void GetCropUvExtents(
            View view,
            XYZ origin,
            XYZ right,
            XYZ up,
            out double uMin,
            out double uMax,
            out double vMin,
            out double vMax)
        {
            BoundingBoxXYZ crop = view.CropBox;
            Transform t = crop.Transform;

            double minX = crop.Min.X;
            double minY = crop.Min.Y;
            double minZ = crop.Min.Z;
            double maxX = crop.Max.X;
            double maxY = crop.Max.Y;
            double maxZ = crop.Max.Z;

            // Starting from opposite extremes lets the first corner set both bounds on each axis.
            uMin = double.MaxValue;
            uMax = double.MinValue;
            vMin = double.MaxValue;
            vMax = double.MinValue;

            XYZ[] corners =
            {
                new XYZ(minX, minY, minZ), new XYZ(maxX, minY, minZ), new XYZ(maxX, maxY, minZ), new XYZ(minX, maxY, minZ),
                new XYZ(minX, minY, maxZ), new XYZ(maxX, minY, maxZ), new XYZ(maxX, maxY, maxZ), new XYZ(minX, maxY, maxZ)
            };

            foreach (XYZ corner in corners)
            {
                XYZ world = t.OfPoint(corner);
                double u = (world - origin).DotProduct(right);
                double v = (world - origin).DotProduct(up);
                if (u < uMin) uMin = u;
                if (u > uMax) uMax = u;
                if (v < vMin) vMin = v;
                if (v > vMax) vMax = v;
            }
        }

        /// <summary>
        /// Plan-like views are the ones that skip the 2D fallback and get ground graphics applied
        /// in plan mode.
        /// </summary>
        private static bool IsFloorPlanLike(View view)
        {
            ViewType vt = view.ViewType;
            return vt == ViewType.FloorPlan ||
                   vt == ViewType.CeilingPlan ||
                   vt == ViewType.EngineeringPlan;
        }
    }
}
