/*
 * Python sketch objects are read through Python.NET to find a non-origin point, gather same-class
 * restrictions touching the origin, and count sketch members.
 */
using System.Collections.Generic;
using NUnit.Framework;
using Python.Runtime;

namespace Fennetec.Addin.SW.Tests.Integration
{
	public partial class SwFromTests
	{
		/// <summary>
		/// Returns the first point, in the collection's iteration order, whose id differs from
		/// originId.
		/// </summary>
		private static dynamic DrawnPoint(dynamic sketch, string originId)
		{
			foreach (var p in sketch.points.values())
			{
				var id = (string)p.id;
				if (id != originId)
				{
					return p;
				}
			}

			// Assert.Fail throws and ends the test, so the return only satisfies C#.
			Assert.Fail("The sketch has a drawn point");
			return null;
		}

		private static List<dynamic> RestrictionsToOrigin(dynamic sketch, string restrictionClass, string originId)
		{
			var restrictions = new List<dynamic>();
			// Constraints are scanned before dimensions, so matching constraints come first.
			foreach (var collection in new[] { sketch.constraints, sketch.dimensions })
			{
				foreach (var restriction in collection.values())
				{
					if ((string)restriction.__class__.__name__ != restrictionClass)
					{
						continue;
					}

					// Either end referring to the origin qualifies.
					if ((string)restriction.first.id != originId && (string)restriction.second.id != originId)
					{
						continue;
					}

					restrictions.Add(restriction);
				}
			}

			return restrictions;
		}

		private static (int points, int curves, int constraints, int dimensions) GetSketchCounts(dynamic designSketch)
		{
			// Python objects are only read while the GIL is held.
			using (Py.GIL())
			{
				var points = (int)designSketch.points.__len__();
				var curves = (int)designSketch.curves.__len__();
				var constraints = (int)designSketch.constraints.__len__();
				var dimensions = (int)designSketch.dimensions.__len__();
				return (points, curves, constraints, dimensions);
			}
		}
	}
}
