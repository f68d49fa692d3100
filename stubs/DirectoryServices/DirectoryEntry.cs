// Replacement for System.DirectoryServices (Windows ADSI, not available here): the members that
// Authenticator calls, doing their LDAP work through Novell.Directory.Ldap.
using System.Runtime.InteropServices;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public enum AuthenticationTypes { None, Secure, Encryption, ReadonlyServer, Anonymous, FastBind, Signing, Sealing, Delegation, ServerBind }

    /// <summary>
    /// A directory entry named by an "LDAP://host:port/DN" path.
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        private LdapConnection mConnection;

        public AuthenticationTypes AuthenticationType { get; set; }
        /// <summary>The DN to bind as; null binds anonymously.</summary>
        public string Username { get; set; }
        public string Path { get; set; }

        /// <summary>"host:port" of the path.</summary>
        internal string Server {
            get { return Path.Substring(7).Split('/')[0]; }
        }

        /// <summary>The DN of the path.</summary>
        internal string DistinguishedName {
            get { return Path.Substring(Path.IndexOf('/', 7) + 1); }
        }

        /// <summary>
        /// The bound connection; connecting and binding happen on first use.
        /// </summary>
        public object NativeObject {
            get {
                if (mConnection == null) {
                    string[] hostPort = Server.Split(':');
                    LdapConnection connection = new LdapConnection();
                    try {
                        connection.Connect(hostPort[0], int.Parse(hostPort[1]));
                    }
                    catch (LdapException e) {
                        throw new COMException("The server is not operational.", e);
                    }
                    connection.Bind(LdapConnection.Ldap_V3, Username, "");
                    mConnection = connection;
                }
                return mConnection;
            }
        }

        public void Dispose() {
            if (mConnection != null)
                mConnection.Disconnect();
        }
    }
}
