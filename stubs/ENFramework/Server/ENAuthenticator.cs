// Stand-in for the notebook server's framework (not the real server): the authenticator plug-in
// contract and what it is handed and returns.
using System;
using System.IO;
using System.Xml;
using LanveTec.ENFramework;

namespace LanveTec.ENFramework.Server
{
    /// <summary>
    /// Base class of the authenticator that the server loads.
    /// </summary>
    public abstract class ENAuthenticator
    {
        public abstract ValidatedPerson ValidatePerson(IConnection connection, XmlElement configElement, string userName, string password);
        public abstract void AddUser(IConnection connection, string userName, string password);
    }

    /// <summary>
    /// The person that a sign-in validated.
    /// </summary>
    public class ValidatedPerson
    {
        public ValidatedPerson(Key personKey, Key homeCollectionKey, bool isAdministrator, string token) {
            PersonKey = personKey;
            HomeCollectionKey = homeCollectionKey;
            IsAdministrator = isAdministrator;
            Token = token;
        }
        public Key PersonKey { get; private set; }
        public Key HomeCollectionKey { get; private set; }
        public bool IsAdministrator { get; private set; }
        public string Token { get; private set; }
    }

    public class ConnectionException : FrameworkException
    {
        public ConnectionException(string message) : base(message) { }
        public ConnectionException(string message, Exception inner) : base(message, inner) { }
    }

    public interface IConnection
    {
        void WriteLogStream(string message);
    }

    /// <summary>
    /// The server's connection: its configuration, its database and its log.
    /// </summary>
    public class ENSConnection : IConnection
    {
        private readonly TextWriter mLog;
        public ENSConnection(XmlElement configElement, DataConnection dataConnection, TextWriter log) {
            ConfigElement = configElement;
            DataConnection = dataConnection;
            mLog = log;
        }
        /// <summary>The root element of the server configuration.</summary>
        public XmlElement ConfigElement { get; private set; }
        public DataConnection DataConnection { get; private set; }
        public void WriteLogStream(string message) { mLog.WriteLine(message); }
    }

    public static class ENLogWriter
    {
        public static void Log(IConnection connection, string message) { connection.WriteLogStream(message); }
    }
}
