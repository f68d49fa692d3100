/*
 * Tests Authenticator.AddUser's directory check against the directory that server.xml's
 * addUser/process section describes, passing no password. Each test loads server.xml afresh
 * through the host's Connect, and xUnit builds a new instance for every test, so a test's edits to
 * the configuration reach only its own calls. After a check, GetAttributeValue reads attributes
 * the query found, and the captured log shows the DN each bind used.
 */
using System;
using System.IO;
using System.Xml;
using LanveTec.ENFramework.Server;
using LanveTec.ENMarket.STSAuthenticator;
using Xunit;

namespace ENSTSAuthenticator.Tests
{
    public class DirectoryCheckTests
    {
        /// <summary>
        /// Kept as a StringWriter so a test can search the lines the Authenticator logged.
        /// </summary>
        private readonly StringWriter mLog = new StringWriter();
        private readonly ENSConnection mConnection;
        private readonly XmlNode mProcess;

        public DirectoryCheckTests() {
            mConnection = ENServer.Program.Connect(mLog);
            // This is a live node of the loaded document, so editing it changes what the
            // Authenticator reads from mConnection's configuration.
            mProcess = mConnection.ConfigElement.SelectSingleNode("addUser/process");
        }

        [Fact]
        public void UserInTheDirectoryPasses() {
            Authenticator authenticator = new Authenticator();
            authenticator.AddUser(mConnection, "alice", null);
            Assert.Equal("alice@example.org", authenticator.GetAttributeValue("mail", mConnection));
        }

        [Fact]
        public void UserNotFoundOrEscapedFailsWithTheQueryError() {
            InvalidOperationException notFound = Assert.Throws<InvalidOperationException>(() => new Authenticator().AddUser(mConnection, "carol", null));
            Assert.Equal("User carol is not in the directory.", notFound.Message);
            // A name holding the filter wildcard must fail like an unknown name, not match entries
            // whose names start with "a".
            Assert.Throws<InvalidOperationException>(() => new Authenticator().AddUser(mConnection, "a*", null));
        }

        [Fact]
        public void SecondBindUsesTheFoundDn() {
            XmlNode bind = mProcess.SelectSingleNode("bind").CloneNode(true);
            // The second bind names "%dn%" as its DN, and the assertions expect it to be replaced
            // by the DN that the first query found for bob.
            bind.AppendChild(bind.OwnerDocument.CreateElement("dn")).InnerText = "%dn%";
            mProcess.AppendChild(bind);
            mProcess.AppendChild(mProcess.SelectSingleNode("query").CloneNode(true));

            Authenticator authenticator = new Authenticator();
            authenticator.AddUser(mConnection, "bob", null);
            Assert.Contains("Bind user = uid=bob,ou=people,dc=example,dc=org", mLog.ToString());
            Assert.Equal("uid=bob,ou=people,dc=example,dc=org", authenticator.GetAttributeValue("dn", mConnection));
        }

        [Fact]
        public void BindFailures() {
            XmlNode basedn = mProcess.SelectSingleNode("bind/basedn");
            basedn.InnerText = "127.0.0.1:1/ou=people,dc=example,dc=org";
            ConnectionException unreachable = Assert.Throws<ConnectionException>(() => new Authenticator().AddUser(mConnection, "alice", null));
            Assert.Equal("The directory can't be reached.", unreachable.Message);

            // basedn still points at the unreachable port here, so getting this error rather than
            // ConnectionException shows that the type is checked before any connection is tried.
            mProcess.SelectSingleNode("bind").Attributes["authenticationType"].Value = "kerberos";
            InvalidOperationException invalid = Assert.Throws<InvalidOperationException>(() => new Authenticator().AddUser(mConnection, "alice", null));
            Assert.StartsWith("Invalid Authentication Type", invalid.Message);
        }
    }
}
