/*
 * Resolves a sketch context and hands a scripting-language entity to a registered converter, which
 * creates the matching native sketch entity, then logs the outcome. The token overload returns
 * null when the entity is null, the token is null or empty, or no context is registered, and
 * otherwise delegates to the context overload. That overload does all its work while holding the
 * Python GIL. Converter exceptions are logged and turned into null, so callers cannot tell a
 * failure from an empty result. The helpers scale millimetre values to metres.
 */
using System;
using Fennetec.Addin.SW;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Python.Runtime;

namespace Fennetec.Addin.SW.Conversion
{
   public static partial class SwTo
   {
      private const double PointMatchToleranceM = 1e-9;
      private const string SG_HORIZONTAL = "sgHORIZONTAL";
      private const string SG_VERTICAL = "sgVERTICAL";
      private const string SG_COINCIDENT = "sgCOINCIDENT";
      private const string SG_PARALLEL = "sgPARALLEL";
      private const string SG_PERPENDICULAR = "sgPERPENDICULAR";
      private const string SG_TANGENT = "sgTANGENT";
      private const string SG_CONCENTRIC = "sgCONCENTRIC";
      private const string SG_SAMELENGTH = "sgSAMELENGTH";
      private const string SG_COLINEAR = "sgCOLINEAR";
      private const string SG_MIDPOINT = "sgATMIDDLE";
      private const string SG_SYMMETRIC = "sgSYMMETRIC";
      private const string SG_HORIZONTAL_POINTS = "sgHORIZONTAL2POINTS";
      private const string SG_VERTICAL_POINTS = "sgVERTICAL2POINTS";
      private const string SG_FIXED = "sgFIXED";
      private const string SG_EQUALCURVATURE = "sgEQUALCURVATURE";
      private const string SG_TORSIONCONTINUITY = "sgG3TOUCH";

      /// <summary>
      /// Converts a Python entity to its SolidWorks counterpart and creates it in SW.
      /// </summary>
      /// <param name="entity">Python entity object</param>
      /// <param name="sketchToken">Sketch context token (unique ID for the sketch)</param>
      /// <param name="cache">Entity cache for tracking created entities</param>
      /// <returns>SW entity if conversion and creation succeeded, null otherwise</returns>
      public static object Add (dynamic entity, string sketchToken, EntityCache cache)
      {
         if (entity == null || string.IsNullOrEmpty(sketchToken))
         {
            return null;
         }

         SketchContext context = SketchContextRegistry.Get(sketchToken);
         if (context == null)
            return null;

         return Add(entity, context, cache);
      }

      public static object Add (dynamic entity, SketchContext context, EntityCache cache)
      {
         // The entity is a Python object, so reading its attributes and running the converter need
         // the interpreter lock, which is released when the using block ends.
         using (Py.GIL())
         {
            // These reads come before the try block, so an exception here reaches the caller
            // instead of becoming null.
            string entityType = (string)entity.__class__.__name__;
            string entityId = (string)entity.id;
            Log.Debug($"Adding entity: {entityType} ({entityId})");
            try
            {
               // Call SwRegistry.ToSw(entity, context, cache) via dynamic dispatch
               dynamic result = SwRegistry.ToSw(entity, context, cache);
               if (result == null)
               {
                  // A null result is logged at Info, while success is logged only at Debug.
                  Log.Info($"Add {entityType} ({entityId}): converter returned null");
               }
               else
               {
                  Log.Debug($"Successfully added {entityType}: {entityId}");
               }
               return result;
            }
            catch (Exception ex)
            {
               // The failure is logged as an error, and null is returned like a null converter
               // result.
               Log.Error(ex, $"Error adding {entityType} {entityId}");
               return null;
            }
         }
      }

      static double ToMeters (dynamic mm)
      {
          // Scales by one thousandth, for example 25 mm becomes 0.025 m.
          return (double) mm * UnitConverter.MmToMeters;
      }

      static (double x, double y, double z) PointToMeters (dynamic point)
      {
          // The point must expose x, y and z, and each is scaled separately.
          return (ToMeters(point.x), ToMeters(point.y), ToMeters(point.z));
      }
   }
}
