namespace Fennetec.Addin.SW.Conversion
{
    /// <summary>
    /// Centralised unit conversion between SolidWorks internal SI meters and the
    /// millimeter-based display units.
    /// Use instead of scattering magic numbers 1000.0 or 0.001 throughout the codebase.
    /// </summary>
    public static class UnitConverter
    {
        /// <summary>Number of millimeters in one meter (SW internal unit).</summary>
        public const double MetersToMm = 1000.0;

        /// <summary>Number of meters in one millimeter.</summary>
        public const double MmToMeters = 0.001;

        /// <summary>Convert a value from SW internal meters to display millimeters.</summary>
        public static double ToMm(this double meters) => meters * MetersToMm;

        /// <summary>Convert a value from display millimeters to SW internal meters.</summary>
        public static double ToMeters(double mm) => mm * MmToMeters;
    }
}
