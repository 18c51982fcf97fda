/*
 * Collects license lines embedded in a loaded assembly. For each of two fixed type names, it looks
 * the type up in the assembly and reads a public static property named License, once as a string
 * array and once as a single string. Every value is split into lines, and each line becomes a
 * LicenseSet through the base class's GetLicenseSet. The sets found in one type are added to this
 * bunch in one batch. Any exception while probing a type abandons only that type, and the loop
 * moves on to the next name.
 */
namespace Brimerel.Exactive.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    public sealed class LicenseAssembly : LicenseBunch
    {
        #region Constructors
        public LicenseAssembly(
            Assembly assembly)
        {
            // Source must be set first: GetLicenseSet hands it to LicenseSet.CreateFrom, and the
            // bulk Add rejects any set whose Source differs. A null assembly still leaves an empty
            // bunch with a source.
            this.Source = new Source.AssemblySource(assembly);
            if (null != assembly)
            {
                // Both type names are always tried, and each one that qualifies adds its own
                // batch, so licenses from both accumulate in this bunch.
                foreach (var clientValidationType in new string[] { "Brimerel.Prometheus.ClientValidation", "BrimerelFisher.Licensing.ClientValidation" })
                {
                    try
                    {
                        var c = assembly.GetType(clientValidationType);
                        // The mask test passes only for a type that is a class rather than an
                        // interface, is sealed, has BeforeFieldInit set and lacks the Public flag.
                        // Other flags, such as Abstract, are not inspected.
                        if (null != c &&
                            (c.Attributes & (TypeAttributes.Public | TypeAttributes.ClassSemanticsMask | TypeAttributes.Sealed | TypeAttributes.BeforeFieldInit))
                            == (TypeAttributes.Sealed | TypeAttributes.BeforeFieldInit))
                        {
                            var sets = new List<LicenseSet>();
                            // Passing a return type and an empty parameter list matches only a
                            // non-indexed property of exactly string[]. If License is a plain
                            // string this returns null, and the lookup further down handles it
                            // instead.
                            var propArray = c.GetProperty("License", BindingFlags.Static | BindingFlags.Public, null, typeof(string[]), new Type[] { }, null);
                            if (null != propArray)
                            {
                                var array = propArray.GetValue(null, null) as string[];
                                if (null != array)
                                {
                                    foreach (var element in array)
                                    {
                                        // Splitting on CR and LF separately turns "a\r\nb" into
                                        // "a", "" and "b". GetLicenseSet then drops the empty
                                        // piece, along with blank lines and lines starting with
                                        // '#'.
                                        var elements = element.Split(new char[] { '\r', '\n' });
                                        foreach (var line in elements)
                                        {
                                            var set = this.GetLicenseSet(line);
                                            if (null != set)
                                                sets.Add(set);
                                        }
                                    }
                                }
                            }
                            var propString = c.GetProperty("License", BindingFlags.Static | BindingFlags.Public, null, typeof(string), new Type[] { }, null);
                            if (null != propString)
                            {
                                var text = propString.GetValue(null, null) as string;
                                if (null != text)
                                {
                                    var elements = text.Split(new char[] { '\r', '\n' });
                                    foreach (var line in elements)
                                    {
                                        var set = this.GetLicenseSet(line);
                                        if (null != set)
                                            sets.Add(set);
                                    }
                                }
                            }

                            bool hasTimeouts;
                            bool hasInvalids;
                            // The bulk Add validates every set before storing any, so a source
                            // mismatch throws, lands in the catch below and adds nothing from this
                            // type.
                            this.Add(sets, out hasTimeouts, out hasInvalids);
                            // Only invalid targets produce a message; expired sets are added
                            // silently. A later type that also has invalid sets overwrites the
                            // message.
                            if (hasInvalids)
                                LastReadError = "Assembly " + assembly.Location + " contains invalid licenses.";
                        }
                    }
                    catch
                    {
                        // intentionally left blank, don't even try to understand that class
                    }
                }
            }
        }
        #endregion
    }
}
