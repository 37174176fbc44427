/*
 * Holds shared tolerances for comparing coordinates and detecting patterns, then integer codes for
 * constraint kinds, dimension kinds, line styles and rotation direction. Because these are const
 * fields, C# copies their values into any calling assembly at build time, so changing one means
 * rebuilding the code that uses it.
 */
namespace Fennetec.Addin.SW.Conversion
{
    /// <summary>
    /// Shared tolerances and numeric codes for constraints, dimensions and line styles.
    /// </summary>
    public static class SwConstants
    {
        /// <summary>
        /// The meter and millimeter epsilons are the same length. 1e-06 m times
        /// UnitConverter.MetersToMm (1000) gives 0.001 mm, so change both together.
        /// </summary>
        public const double COORD_EPSILON_M = 1e-06;
        public const double COORD_EPSILON_MM = 0.001;
        public const double GEOMETRIC_DEGENERATE_EPSILON = 1e-09;
        public const double PATTERN_POSITION_EPSILON_MM = 0.1;
        public const double PATTERN_RADIUS_EPSILON_MM = 0.5;
        public const double PATTERN_MIN_RADIUS_MM = 0.1;
        public const double PATTERN_MIN_SPACING_MM = 0.001;
        /// <summary>
        /// This tolerance is in radians, and 0.01 rad is about 0.57 degrees.
        /// </summary>
        public const double PATTERN_ANGLE_EPSILON_RAD = 0.01;

        /// <summary>
        /// The constraint codes skip numbers such as 2, 3, 13 and 15. Each value is fixed on its
        /// own, so they are not a sequence to renumber.
        /// </summary>
        public const int CONSTRAINT_DISTANCE = 1;
        public const int CONSTRAINT_HORIZONTAL = 4;
        public const int CONSTRAINT_VERTICAL = 5;
        public const int CONSTRAINT_TANGENT = 6;
        public const int CONSTRAINT_PARALLEL = 7;
        public const int CONSTRAINT_PERPENDICULAR = 8;
        public const int CONSTRAINT_COINCIDENT = 9;
        public const int CONSTRAINT_CONCENTRIC = 10;
        public const int CONSTRAINT_SYMMETRIC = 11;
        public const int CONSTRAINT_ATMIDDLE = 12;
        public const int CONSTRAINT_SAMELENGTH = 14;
        public const int CONSTRAINT_FIXED = 17;
        public const int CONSTRAINT_COLINEAR = 27;
        public const int CONSTRAINT_SKETCHOFFSET = 47;
        public const int CONSTRAINT_PATTERNED = 57;
        public const int CONSTRAINT_EQUALTANGENT = 62;
        public const int CONSTRAINT_EQUALCURV3DALIGN = 80;
        public const int CONSTRAINT_C3TOUCH = 83;

        /// <summary>
        /// The dimension codes run without gaps from 0 to 15, and 0 marks an unknown kind.
        /// </summary>
        public const int DIMENSION_TYPEUNKNOWN = 0;
        public const int DIMENSION_ORDINATE = 1;
        public const int DIMENSION_LINEAR = 2;
        public const int DIMENSION_ANGULAR = 3;
        public const int DIMENSION_ARCLENGTH = 4;
        public const int DIMENSION_RADIAL = 5;
        public const int DIMENSION_DIAMETER = 6;
        public const int DIMENSION_HORORDINATE = 7;
        public const int DIMENSION_VERTORDINATE = 8;
        public const int DIMENSION_ZAXIS = 9;
        public const int DIMENSION_CHAMFER = 10;
        public const int DIMENSION_HORLINEAR = 11;
        public const int DIMENSION_VERTLINEAR = 12;
        public const int DIMENSION_SCALAR = 13;
        public const int DIMENSION_RADIALLINEAR = 14;
        public const int DIMENSION_DIAMETRICLINEAR = 15;

        public const int LINESTYLE_CONTINUOUS = 0;
        public const int LINESTYLE_HIDDEN = 1;
        public const int LINESTYLE_PHANTOM = 2;
        public const int LINESTYLE_CHAIN = 3;
        public const int LINESTYLE_CENTER = 4;
        public const int LINESTYLE_STITCH = 5;
        public const int LINESTYLE_CHAINTHICK = 6;
        public const int LINESTYLE_DEFAULT = 7;
        /// <summary>
        /// NONE lies outside the 0 to 7 range of the other line styles.
        /// </summary>
        public const int LINESTYLE_NONE = -1;

        /// <summary>
        /// The two directions have opposite signs, so negating one gives the other.
        /// </summary>
        public const int ROTATION_DIR_CCW = 1;
        public const int ROTATION_DIR_CW = -1;
    }
}
