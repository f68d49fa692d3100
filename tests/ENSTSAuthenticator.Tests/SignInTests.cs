/*
 * Tests Authenticator.ValidatePerson along its two paths. The schema owner is checked by the
 * database with the owner's own password. Other users' passwords go to the token provider that
 * stsauthenticate/ststokenprovider names as an assembly, a backslash, then a class. With the stub
 * provider, any non-empty password passes, and the token is the SAML assertion text. Each test
 * builds its own connection from server.xml, so configuration edits stay inside one test.
 */
using System;
using System.IO;
using LanveTec.ENFramework;
using LanveTec.ENFramework.Server;
using LanveTec.ENMarket.STSAuthenticator;
using Xunit;

namespace ENSTSAuthenticator.Tests
{
    public class SignInTests
    {
        /// <summary>
        /// Log lines are thrown away, because these tests check only results and errors.
        /// </summary>
        private readonly ENSConnection mConnection = ENServer.Program.Connect(TextWriter.Null);

        private ValidatedPerson Validate(string userName, string password) {
            return new Authenticator().ValidatePerson(mConnection, mConnection.ConfigElement, userName, password);
        }

        [Fact]
        public void SchemaOwnerSignsInWithTheDatabasePassword() {
            ValidatedPerson owner = Validate("enotebook", "notebook");
            // Key.ToString gives the database value as text, so these are the keys the test
            // database holds for the owner.
            Assert.Equal("1", owner.PersonKey.ToString());
            Assert.Equal("100", owner.HomeCollectionKey.ToString());
            Assert.True(owner.IsAdministrator);
            Assert.Equal("System Administrator", owner.Token);

            // The expected text is PostgreSQL's own refusal, so the wrong password reaches the
            // database rather than being rejected earlier.
            Exception wrong = Assert.ThrowsAny<Exception>(() => Validate("enotebook", "wrong"));
            Assert.Contains("password authentication failed", wrong.Message);
        }

        [Fact]
        public void UserSignsInThroughTheTokenProvider() {
            ValidatedPerson alice = Validate("alice", "secret");
            Assert.Equal("2", alice.PersonKey.ToString());
            Assert.Equal("200", alice.HomeCollectionKey.ToString());
            Assert.False(alice.IsAdministrator);
            Assert.Contains("<saml:NameID>alice</saml:NameID>", alice.Token);
            // The stub writes the service id it is given as the audience, so this checks the id
            // the Authenticator passes from its configuration.
            Assert.Contains("<saml:Audience>urn:enotebook</saml:Audience>", alice.Token);

            // An assembly path holding a folder; under Mono a backslash is no folder separator, so
            // the file name itself holds it.
            File.Copy("STSToken.dll", "plugins\\STSToken.dll", true);
            mConnection.ConfigElement.SelectSingleNode("stsauthenticate/ststokenprovider").InnerText = "plugins\\STSToken.dll\\STSToken.STSTokenProvider";
            Assert.Contains("<saml:NameID>alice</saml:NameID>", Validate("alice", "secret").Token);
        }

        [Fact]
        public void UserSignInFailures() {
            // The stub provider returns null for an empty password, and the Authenticator is
            // expected to turn that into this FrameworkException.
            FrameworkException rejected = Assert.Throws<FrameworkException>(() => Validate("alice", ""));
            Assert.Equal("The user name or password is not valid.", rejected.Message);

            // A value with no backslash has no class part, so it counts as a format error.
            mConnection.ConfigElement.SelectSingleNode("stsauthenticate/ststokenprovider").InnerText = "STSToken";
            FrameworkException noClass = Assert.Throws<FrameworkException>(() => Validate("alice", "secret"));
            Assert.Equal("ststokenprovider tag has wrong format.", noClass.Message);

            // ENServer.Program exists but is not a token provider, and the reason is carried in
            // the inner exception, not in the outer message.
            mConnection.ConfigElement.SelectSingleNode("stsauthenticate/ststokenprovider").InnerText = "ENServer\\ENServer.Program";
            FrameworkException notProvider = Assert.Throws<FrameworkException>(() => Validate("alice", "secret"));
            Assert.Contains("does not implement", notProvider.InnerException.Message);
        }
    }
}
