/*
 * Reads a NURBS curve object from the Python runtime while holding the GIL, copies its control
 * points, knots and optional weights into C# arrays, and samples the curve at evenly spaced
 * parameters. The samples are converted to meters and passed to the sketch manager as fit points
 * for a spline. EvaluateNurbsCurve chooses the parameter domain and calls EvaluateNurbsPoint for
 * each sample. EvaluateNurbsPoint locates the knot span with FindKnotSpan and gets the nonzero
 * basis values from BasisFunctions. The early-exit cases return null instead of a segment.
 */
using System;
using System.Linq;
using Fennetec.Addin.SW.Python;
using Python.Runtime;
using SolidWorks.Interop.sldworks;
namespace Fennetec.Addin.SW.Conversion;

public static partial class SwTo
{
	/// <summary>
	/// Create a NURBS spline from control points, weights, and knots data
	/// Evaluates the NURBS curve and approximates it using Spline2
	/// </summary>
	private static object CreateNurbsSplineFromData(dynamic nurbsData, SketchContext context)
	{
		// Use Py.GIL() context manager - handles AcquireLock/ReleaseLock automatically
		using (Py.GIL())
		{
			// Extract control points
			dynamic pyCpts = nurbsData.control_points;
			int nCtrl = Builtins.len(pyCpts);
			
			// A curve needs at least two control points, so fewer yields no geometry.
			if (nCtrl < 2)
			{
				Log.Debug("NurbsCurve needs at least 2 control points");
				return null;
			}
			
			int degree = (int)nurbsData.degree;
			dynamic pyKnots = nurbsData.knots;
			int nKnots = Builtins.len(pyKnots);
			
			// Extract control points to C# arrays
			(double, double, double)[] controlPoints = new (double, double, double)[nCtrl];
			for (int i = 0; i < nCtrl; i++)
			{
				dynamic cpt = pyCpts[i];
				controlPoints[i] = ((double)cpt.x, (double)cpt.y, (double)cpt.z);
			}
			
			// Extract knots
			double[] knots = new double[nKnots];
			for (int i = 0; i < nKnots; i++)
			{
				knots[i] = (double)pyKnots[i];
			}
			
			// Extract weights if rational
			double[] weights = null;
			bool isRational = ((PyObject)nurbsData).GetAttrBool("is_rational");
			// Weights are read only when is_rational is true and a weights sequence is present;
			// otherwise weights stays null and evaluation treats the curve as unweighted.
			if (isRational)
			{
				dynamic pyWeights = nurbsData.weights;
				if (pyWeights != null)
				{
					int nWeights = Builtins.len(pyWeights);
					weights = new double[nWeights];
					for (int i = 0; i < nWeights; i++)
					{
						weights[i] = (double)pyWeights[i];
					}
				}
			}
			
			Log.Debug($"Creating NURBS spline: {nCtrl} control points, degree {degree}, {nKnots} knots, rational={isRational}");
			
			// Use dense sampling for accuracy - more samples = better approximation
			int numSamples = Math.Max(20, nCtrl * 5);
			(double, double, double)[] points = EvaluateNurbsCurve(controlPoints, degree, knots, weights, numSamples);
			
			// The sample count is max(20, 5 × nCtrl): 3 control points give 20 samples and 10 give
			// 50. A null or single-point result means there is nothing to fit.
			if (points == null || points.Length < 2)
			{
				Log.Debug("Failed to sample NURBS curve");
				return null;
			}
			
			// The points are packed into one flat x,y,z array, so sample i occupies indices 3i to
			// 3i+2, and each coordinate is converted to meters.
			double[] pointData = new double[points.Length * 3];
			for (int i = 0; i < points.Length; i++)
			{
				pointData[i * 3] = UnitConverter.ToMeters(points[i].Item1);
				pointData[i * 3 + 1] = UnitConverter.ToMeters(points[i].Item2);
				pointData[i * 3 + 2] = UnitConverter.ToMeters(points[i].Item3);
			}
			
			// A null segment from the sketch manager is passed on as a null result.
			SketchSegment segment = context.SketchManager.CreateSpline2(pointData, false);
			
			if (segment == null)
			{
				return null;
			}
			
			Log.Debug($"Created fit spline from NURBS with {points.Length} sample points");
			return segment;
		}
	}

	/// <summary>
	/// Evaluate NURBS curve at multiple parameter values
	/// </summary>
	private static (double, double, double)[] EvaluateNurbsCurve(
		(double, double, double)[] controlPoints,
		int degree,
		double[] knots,
		double[] weights,
		int numSamples)
	{
		if (controlPoints.Length < 2 || knots.Length < 2)
		{
			return null;
		}
		
		int n = controlPoints.Length;
		int p = degree;
		
		// Parameter range: [knots[p], knots[n]] for proper domain
		double tMin = knots[p];
		// For n control points and degree p, the valid domain is [knots[p], knots[n]]. For
		// example, a clamped cubic with 4 points and knots [0,0,0,0,1,1,1,1] gives 0 to 1.
		double tMax = knots[n];
		
		// Handle edge cases
		if (tMax <= tMin)
		{
			// If that interval is empty, the whole knot vector is used as the domain.
			tMin = knots[0];
			tMax = knots[knots.Length - 1];
		}
		
		// Sample the curve
		(double, double, double)[] result = new (double, double, double)[numSamples];
		for (int i = 0; i < numSamples; i++)
		{
			// Parameters are evenly spaced, so i = 0 gives tMin and the last sample gives tMax
			// exactly.
			double t = tMin + (tMax - tMin) * i / (numSamples - 1);
			result[i] = EvaluateNurbsPoint(controlPoints, degree, knots, weights, t);
		}
		
		return result;
	}

	/// <summary>
	/// Evaluate NURBS curve at parameter t
	/// </summary>
	private static (double X, double Y, double Z) EvaluateNurbsPoint(
		(double, double, double)[] controlPoints,
		int degree,
		double[] knots,
		double[] weights,
		double t)
	{
		int n = controlPoints.Length;
		int p = degree;
		
		// Find knot span
		int span = FindKnotSpan(n, p, t, knots);
		
		// Calculate basis functions
		double[] basisFuncs = BasisFunctions(span, t, p, knots);
		
		// Calculate NURBS point
		double x = 0, y = 0, z = 0;
		
		// Weights count only when there is exactly one per control point; any other count falls
		// back to the unweighted sum.
		if (weights != null && weights.Length == n)
		{
			// Rational curve with weights
			double weightSum = 0;
			for (int i = 0; i <= p; i++)
			{
				// Basis value i belongs to control point span − p + i, and indices outside the
				// control point array are skipped.
				int idx = span - p + i;
				if (idx >= 0 && idx < n)
				{
					double w = basisFuncs[i] * weights[idx];
					x += w * controlPoints[idx].Item1;
					y += w * controlPoints[idx].Item2;
					z += w * controlPoints[idx].Item3;
					weightSum += w;
				}
			}
			// Normalize by weight sum
			if (weightSum > 1e-10)
			{
				x /= weightSum;
				y /= weightSum;
				z /= weightSum;
			}
		}
		else
		{
			// Non-rational curve (all weights = 1)
			for (int i = 0; i <= p; i++)
			{
				int idx = span - p + i;
				if (idx >= 0 && idx < n)
				{
					x += basisFuncs[i] * controlPoints[idx].Item1;
					y += basisFuncs[i] * controlPoints[idx].Item2;
					z += basisFuncs[i] * controlPoints[idx].Item3;
				}
			}
		}
		
		return (x, y, z);
	}

	/// <summary>
	/// Find knot span index for parameter t
	/// </summary>
	private static int FindKnotSpan(int n, int p, double t, double[] knots)
	{
		// Handle t at or beyond the last knot
		if (t >= knots[n])
		{
			// The end parameter is clamped to the last span, because the search below uses
			// half-open intervals and would never match t equal to knots[n].
			return n - 1;
		}
		
		// Handle t at or before the first knot
		if (t <= knots[p])
		{
			return p;
		}
		
		// Binary search for the span
		int low = p;
		int high = n;
		int mid = (low + high) / 2;
		
		while (t < knots[mid] || t >= knots[mid + 1])
		{
			if (t < knots[mid])
			{
				high = mid;
			}
			else
			{
				low = mid;
			}
			mid = (low + high) / 2;
		}
		
		return mid;
	}

	/// <summary>
	/// Calculate B-spline basis functions using efficient algorithm
	/// </summary>
	private static double[] BasisFunctions(int span, double t, int p, double[] knots)
	{
		double[] basisFuncs = new double[p + 1];
		double[] left = new double[p + 1];
		double[] right = new double[p + 1];
		
		basisFuncs[0] = 1.0;
		
		// Each pass raises the degree by one in place. left and right hold the distances from t to
		// nearby knots, and saved carries the right-hand term into the next entry. The result
		// holds the p+1 basis values that are nonzero on the span, and degree 0 returns [1].
		for (int j = 1; j <= p; j++)
		{
			left[j] = t - knots[span + 1 - j];
			right[j] = knots[span + j] - t;
			
			double saved = 0.0;
			for (int r = 0; r < j; r++)
			{
				double temp = basisFuncs[r] / (right[r + 1] + left[j - r]);
				basisFuncs[r] = saved + right[r + 1] * temp;
				saved = left[j - r] * temp;
			}
			basisFuncs[j] = saved;
		}
		
		return basisFuncs;
	}
}
