// Replacement for System.DirectoryServices (Windows ADSI, not available here): the search that
// Authenticator runs, through Novell.Directory.Ldap.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public enum SearchScope { Base, OneLevel, Subtree }

    /// <summary>
    /// Only None and All exist here, numbered 0 and 1. System.DirectoryServices also has
    /// Subordinate and External, and numbers All as 96. A new searcher there chases External
    /// referrals, where this stub starts at None.
    /// </summary>
    public enum ReferralChasingOption { None, All }

    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry mSearchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot) {
            mSearchRoot = searchRoot;
            SearchScope = SearchScope.Subtree;
            PropertiesToLoad = new StringCollection();
        }

        public SearchScope SearchScope { get; set; }
        public ReferralChasingOption ReferralChasing { get; set; }
        /// <summary>The search's time limit; zero is none.</summary>
        public TimeSpan ClientTimeout { get; set; }
        /// <summary>An empty filter finds every entry.</summary>
        public string Filter { get; set; }
        /// <summary>None loads all attributes.</summary>
        public StringCollection PropertiesToLoad { get; private set; }

        /// <summary>
        /// The first entry under the search root that the filter finds, or null.
        /// </summary>
        public SearchResult FindOne() {
            LdapConnection connection = (LdapConnection)mSearchRoot.NativeObject;
            LdapSearchConstraints constraints = connection.SearchConstraints;
            constraints.TimeLimit = (int)ClientTimeout.TotalMilliseconds;
            constraints.ReferralFollowing = ReferralChasing == ReferralChasingOption.All;
            string[] attributes = null;
            if (PropertiesToLoad.Count > 0) {
                attributes = new string[PropertiesToLoad.Count];
                PropertiesToLoad.CopyTo(attributes, 0);
            }
            LdapSearchResults results = connection.Search(mSearchRoot.DistinguishedName, (int)SearchScope,
                string.IsNullOrEmpty(Filter) ? "(objectClass=*)" : Filter, attributes, false, constraints);
            if (!results.hasMore())
                return null;
            LdapEntry entry = results.next();
            connection.Abandon(results);
            return new SearchResult("LDAP://" + mSearchRoot.Server + "/" + entry.DN, entry);
        }

        public void Dispose() { }
    }

    public class SearchResult
    {
        internal SearchResult(string path, LdapEntry entry) {
            Path = path;
            Properties = new ResultPropertyCollection(entry);
        }

        public string Path { get; private set; }
        public ResultPropertyCollection Properties { get; private set; }
    }

    /// <summary>
    /// The attributes of a found entry by lower-case name.
    /// </summary>
    public class ResultPropertyCollection
    {
        private readonly Dictionary<string, ResultPropertyValueCollection> mValues =
            new Dictionary<string, ResultPropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal ResultPropertyCollection(LdapEntry entry) {
            // Every value arrives as a string here, unlike System.DirectoryServices, which gives
            // typed values such as byte arrays for binary attributes.
            foreach (LdapAttribute attribute in entry.getAttributeSet())
                mValues[attribute.Name.ToLowerInvariant()] = new ResultPropertyValueCollection(attribute.StringValueArray);
        }

        public ICollection PropertyNames {
            get { return mValues.Keys; }
        }

        /// <summary>An attribute that the entry lacks gives no values.</summary>
        public ResultPropertyValueCollection this[string name] {
            get {
                ResultPropertyValueCollection values;
                return mValues.TryGetValue(name, out values) ? values : new ResultPropertyValueCollection(new object[0]);
            }
        }
    }

    public class ResultPropertyValueCollection : ReadOnlyCollection<object>
    {
        internal ResultPropertyValueCollection(IList<object> values) : base(values) { }
    }
}
