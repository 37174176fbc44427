/*
 * Converts SolidWorks sketch ellipses, elliptical arcs and parabolas into design curves built
 * through _design, then records each result in the EntityCache under its SolidWorks id. Every
 * defining point is converted through SwRegistry.FromSw with the same context and cache.
 * ReadEllipse measures both radii from the centre, builds a unit major-axis vector, and asks
 * GetEllipticalArcEnds whether to build an arc or a full ellipse. It also uses
 * CollectEllipseAxisPointIds to register which sketch points belong to the axes. ReadParabola
 * passes apex, start and end into a conic curve. SamePosition underlies both the closed-ellipse
 * test and the mirrored-point search.
 */
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Fennetec.Addin.SW.Conversion
{
	/// <summary>
	/// Reads SolidWorks ellipses, elliptical arcs and parabolas into design curves.
	/// </summary>
	public static partial class SwFrom
	{
		#region create 2D elements
		

		/// <summary>
		/// Convert a primitive <see cref="SketchEllipse"/> to a design
		/// ellipse or elliptical arc. The arc variant is emitted when SolidWorks
		/// reports distinct start/end points for the segment.
		/// </summary>
		[SwFrom(typeof(SketchEllipse))]
		private static dynamic? ReadEllipse(dynamic obj, SketchContext context, EntityCache cache)
		{
			SketchSegment swSegment = obj as SketchSegment;
			SketchEllipse? swObj = obj as SketchEllipse;

			// Both casts must succeed; otherwise the method returns null and nothing is
			// registered.
			if (swObj == null || swSegment == null)
			{
				return null;
			}

			string id = GetId(context.Doc, swSegment);

			var swCenter = swObj.GetCenterPoint2() as SketchPoint;
			if (swCenter == null)
			{
				Log.Debug($"Ellipse {id} has null center, skipping");
				return null;
			}
			var center = SwRegistry.FromSw(swCenter, context, cache);

			bool isConstructionGeometry = swSegment.ConstructionGeometry;

			var swMajor = swObj.GetMajorPoint2() as SketchPoint;
			var swMinor = swObj.GetMinorPoint2() as SketchPoint;
			if (swMajor == null || swMinor == null)
			{
				Log.Debug($"Ellipse {id} has null axis points, skipping");
				return null;
			}

			double cx = swCenter.X;
			double cy = swCenter.Y;
			double majorX = swMajor.X;
			double majorY = swMajor.Y;
			double minorX = swMinor.X;
			double minorY = swMinor.Y;
			// Each radius is the Euclidean distance from the centre to an axis point, converted
			// with ToMm. For example, centre (0,0) and major point (0.03,0.04) give a distance of
			// 0.05 before conversion.
			double majorRadius = UnitConverter.ToMm(System.Math.Sqrt(
				(majorX - cx) * (majorX - cx) + (majorY - cy) * (majorY - cy)));
			double minorRadius = UnitConverter.ToMm(System.Math.Sqrt(
				(minorX - cx) * (minorX - cx) + (minorY - cy) * (minorY - cy)));

			// Normalised direction from the centre to the major-axis endpoint.
			// Degenerate (zero-radius) ellipses keep the default +X axis.
			double axisDirX = 1.0;
			double axisDirY = 0.0;
			// Direction is computed from the raw coordinates, so scaling by ToMm does not affect
			// it: the example offset (0.03,0.04) becomes the unit vector (0.6,0.8).
			if (majorRadius > 0)
			{
				double dirDx = majorX - cx;
				double dirDy = majorY - cy;
				double majorLen = System.Math.Sqrt(dirDx * dirDx + dirDy * dirDy);
				axisDirX = dirDx / majorLen;
				axisDirY = dirDy / majorLen;
			}

			// result holds the axis vector only until it is passed as major_axis; it is then
			// replaced by the curve itself.
			object? result = _design.Vector(x: axisDirX, y: axisDirY, z: 0.0);

			// Read the arc end points from GetStartPoint2/GetEndPoint2; a closed ellipse yields none.
			var (startPoint, endPoint) = GetEllipticalArcEnds(swObj);
			if (startPoint != null)
			{
				// When GetRotationDir returns -1, start and end are swapped before conversion. The
				// design model therefore receives the reverse order of what SolidWorks reports.
				bool isClockwise = swObj.GetRotationDir() == SwConstants.ROTATION_DIR_CW;
				result = _design.EllipticalArc(
					center: center,
					major_axis: result,
					major_radius: majorRadius,
					minor_radius: minorRadius,
					start: SwRegistry.FromSw(isClockwise ? endPoint! : startPoint, context, cache),
					end: SwRegistry.FromSw(isClockwise ? startPoint : endPoint!, context, cache),
					id: id,
					construction: isConstructionGeometry);
			}
			else
			{
				result = _design.Ellipse(
					center: center,
					major_axis: result,
					major_radius: majorRadius,
					minor_radius: minorRadius,
					id: id,
					construction: isConstructionGeometry);
			}

			string centerId = GetId(context.Doc, swCenter);
			// Each collected id is registered below as owned by this curve, tagged major or minor,
			// keyed together with the centre id.
			var axisIds = CollectEllipseAxisPointIds(context, swCenter, swMajor, swMinor);

			cache.Register(swSegment, id, result);
			foreach (var axisId in axisIds)
			{
				cache.RegisterEllipseAxisOwner(centerId, axisId.Id, result, axisId.Major);
			}

			return result;
		}

		private static List<(string Id, bool Major)> CollectEllipseAxisPointIds(
			SketchContext context,
			SketchPoint center,
			SketchPoint majorPt,
			SketchPoint minorPt)
		{
			// If the sketch is not a Sketch or yields no array, the loop finds no candidates, and
			// only the two axis points themselves are recorded.
			object[] sketchPoints = (context.Sketch as Sketch)?.GetSketchPoints2() as object[] ?? new object[0];
			var axisIds = new List<(string Id, bool Major)>();

			foreach (var anchor in new[] { (Point: majorPt, Major: true), (Point: minorPt, Major: false) })
			{
				var axisPoint = anchor.Point;
				bool major = anchor.Major;
				axisIds.Add((GetId(context.Doc, axisPoint), major));

				// Also collect the sketch points lying at the axis point mirrored through the center.
				double mirrorX = 2.0 * center.X - axisPoint.X;
				double mirrorY = 2.0 * center.Y - axisPoint.Y;
				double mirrorZ = 2.0 * center.Z - axisPoint.Z;

				foreach (var item in sketchPoints)
				{
					if (!(item is SketchPoint candidate))
					{
						continue;
					}

					// Every point within tolerance is added, so several coincident sketch points
					// all get listed. If an axis point sits on the centre, the mirror is the
					// centre itself, and the centre and any points there are listed.
					if (SamePosition(candidate, mirrorX, mirrorY, mirrorZ))
					{
						axisIds.Add((GetId(context.Doc, candidate), major));
					}
				}
			}

			return axisIds;
		}

		/// <summary>
		/// Read the elliptical arc end points via SketchEllipse.GetStartPoint2/GetEndPoint2.
		/// Returns no points when they are missing, coincide, or cannot be read.
		/// </summary>
		private static (SketchPoint? Start, SketchPoint? End) GetEllipticalArcEnds(
			SketchEllipse ellipse)
		{
			SketchPoint? start;
			SketchPoint? end;
			// Any exception from reading the end points is treated like a closed ellipse, so the
			// caller builds a full Ellipse.
			try
			{
				start = ellipse.GetStartPoint2() as SketchPoint;
				end = ellipse.GetEndPoint2() as SketchPoint;
			}
			catch (System.Exception)
			{
				return (null, null);
			}

			// End points that coincide within tolerance mean the curve closes on itself, so no arc
			// is reported.
			if (start == null || end == null || SamePosition(start, end))
			{
				return (null, null);
			}

			return (start, end);
		}

		private static bool SamePosition(SketchPoint a, SketchPoint b)
		{
			return SamePosition(a, b.X, b.Y, b.Z);
		}

		private static bool SamePosition(SketchPoint a, double x, double y, double z)
		{
			// The tolerance is 1e-6 per coordinate in SolidWorks units, so the match region is a
			// small box rather than a sphere.
			return System.Math.Abs(a.X - x) <= SwConstants.COORD_EPSILON_M
				&& System.Math.Abs(a.Y - y) <= SwConstants.COORD_EPSILON_M
				&& System.Math.Abs(a.Z - z) <= SwConstants.COORD_EPSILON_M;
		}

		/// <summary>
		/// Convert a primitive <see cref="SketchParabola"/> to a design
		/// conic curve.
		/// </summary>
		[SwFrom(typeof(SketchParabola))]
		private static dynamic? ReadParabola(dynamic obj, SketchContext context, EntityCache cache)
		{
			// As with ellipses, the object must be both a segment and a parabola, or null is
			// returned.
			SketchSegment swSegment = obj as SketchSegment;
			SketchParabola? swObj = obj as SketchParabola;

			if (swObj == null || swSegment == null)
			{
				return null;
			}

			string id = GetId(context.Doc, swSegment);

			var swApex = swObj.GetApexPoint2() as SketchPoint;
			var swStart = swObj.GetStartPoint2() as SketchPoint;
			var swEnd = swObj.GetEndPoint2() as SketchPoint;
			// A missing apex, start or end point skips the whole parabola without registering
			// anything.
			if (swApex == null || swStart == null || swEnd == null)
			{
				Log.Debug($"Parabola {id} has null points, skipping");
				return null;
			}

			var apex = SwRegistry.FromSw(swApex, context, cache);
			var start = SwRegistry.FromSw(swStart, context, cache);
			var end = SwRegistry.FromSw(swEnd, context, cache);
			bool isConstructionGeometry = swSegment.ConstructionGeometry;

			// The constant 0.5 is passed as rho for every parabola; in the common conic rho
			// convention this value describes a parabola.
			object? conic = _design.ConicCurve(
				start: start,
				end: end,
				apex: apex,
				rho: 0.5,
				id: id,
				construction: isConstructionGeometry);

			// Registering under the segment id lets later constraint conversion look the conic up.
			cache.Register(swSegment, id, conic);
			return conic;
		}
		#endregion	// Create 2D elements
	}
}
