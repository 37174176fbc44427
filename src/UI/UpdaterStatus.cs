/*
 * Status of the auto-updater as reported by UpdaterManager to the UI. Only Staged shows the
 * "restart to update" banner.
 */
namespace Fennetec.Addin.SW.UI
{
    public enum UpdaterStatus
    {
        /// <summary>No update waiting.</summary>
        None = 0,

        /// <summary>An update has been staged and applies on the next host start.</summary>
        Staged = 1
    }
}
