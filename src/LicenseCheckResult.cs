namespace Brimerel.Exactive.Licensing
{
    /// <summary>
    /// Outcome of checking a license set, its source or its target.
    /// </summary>
    public enum LicenseCheckResult
    {
        Valid,
        Invalid,
        Timeout,
        MediaRemoved,
        InToleranceTime,
        MediaContentChanged
    }
}
