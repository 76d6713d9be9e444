/*
 * Pairs a System.Version with an optional changeset id and formats the two together for display.
 */
using System;

namespace PRIVIVAN.AlbeRix.Base
{
    /// <summary>
    /// A version number with the changeset it was built from, when one is known.
    /// </summary>
    public class AlbeRixVersion
    {
        public Version Version { get; private set; }

        public string ChangesetId { get; private set; }

        public int Major { get { return Version.Major; } }

        public int Minor { get { return Version.Minor; } }

        public int Build { get { return Version.Build; } }

        public AlbeRixVersion(Version version)
            : this(version, null)
        {
        }

        public AlbeRixVersion(Version version, string changesetId)
        {
            // A null version becomes 0.0, whose Build is -1 because System.Version leaves the
            // parts it was not given at -1.
            Version = version ?? new Version(0, 0);
            ChangesetId = changesetId;
        }

        public override string ToString()
        {
            // Example: version 1.2.3 with changeset id "a1" prints "1.2.3 (a1)"; with a null or
            // empty id it prints "1.2.3".
            if (string.IsNullOrEmpty(ChangesetId))
                return Version.ToString();
            return string.Format("{0} ({1})", Version, ChangesetId);
        }
    }
}
