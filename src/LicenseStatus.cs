/*
 * Numeric license states; the numbers are fixed explicitly, so stored or compared values keep
 * their meaning if members move.
 */
namespace MelveVo.Plugin.Misc.FortnoxIntegration
{
    /// <summary>
    /// Represents a license status
    /// </summary>
    public enum LicenseStatus
    {
        Unregistered = 0,
        Registered = 1,
        Expired = 3,
        BadProof = 4,
        BadSerialNumber = 5,
        Development = 6,
        ContactToSupport = 7,
        TrialExpired = 8
    }
}
