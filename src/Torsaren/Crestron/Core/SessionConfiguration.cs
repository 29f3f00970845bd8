/*
 * Holds the settings that define one device session and compares two such profiles field by field.
 */
using System;

namespace Torsaren.Crestron.Core
{
    /// <summary>Complete credential/session profile. Equality deliberately excludes no field.</summary>
    public sealed class SessionConfiguration
    {
        public string Endpoint { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Language { get; set; }
        public bool UseHttps { get; set; }
        public bool AllowSelfSignedCertificate { get; set; }
        public AdapterFamily AdapterOverride { get; set; }

        public bool EquivalentTo(SessionConfiguration other)
        {
            // A null other gives false. Endpoint and Language ignore case, so "Host.Local" matches
            // "host.local"; Username and Password are case-sensitive, and two null strings count
            // as equal. All seven properties take part, so a password change alone makes two
            // profiles non-equivalent.
            return other != null
                && string.Equals(Endpoint, other.Endpoint, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Username, other.Username, StringComparison.Ordinal)
                && string.Equals(Password, other.Password, StringComparison.Ordinal)
                && string.Equals(Language, other.Language, StringComparison.OrdinalIgnoreCase)
                && UseHttps == other.UseHttps
                && AllowSelfSignedCertificate == other.AllowSelfSignedCertificate
                && AdapterOverride == other.AdapterOverride;
        }
    }
}
