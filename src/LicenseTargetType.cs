namespace Brimerel.Exactive.Licensing
{
    /// <summary>
    /// What a license set applies to.
    /// </summary>
    public enum LicenseTargetType
    {
        Invalid,
        Regular,
        Assembly
    }
}
