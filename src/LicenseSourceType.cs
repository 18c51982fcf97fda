namespace Brimerel.Exactive.Licensing
{
    /// <summary>
    /// Where the lines of a license set come from.
    /// </summary>
    public enum LicenseSourceType
    {
        Hardcoded,
        ExternalAssembly,
        Harddisk,
        RemovableMedium
    }
}
