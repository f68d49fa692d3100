// The example host: plays the notebook server's part, and no more. It builds the server's connection
// from server.xml beside the exe and hands it to the real Authenticator for one command.
using System;
using System.IO;
using System.Xml;
using LanveTec.ENFramework.Server;
using LanveTec.ENMarket.STSAuthenticator;

namespace ENServer
{
    public static class Program
    {
        /// <summary>
        /// The server's connection as the host builds it: server.xml's root element as configuration,
        /// its connectionString for the database, log lines to the given writer.
        /// </summary>
        public static ENSConnection Connect(TextWriter log) {
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.xml"));
            XmlElement root = config.DocumentElement;
            return new ENSConnection(root, new DataConnection(root.SelectSingleNode("connectionString").InnerText), log);
        }

        public static int Main(string[] args) {
            ENSConnection connection = Connect(Console.Error);
            Authenticator authenticator = new Authenticator();
            try {
                if (args.Length == 3 && args[0] == "validate") {
                    ValidatedPerson person = authenticator.ValidatePerson(connection, connection.ConfigElement, args[1], args[2]);
                    Console.WriteLine("Person key: " + person.PersonKey);
                    Console.WriteLine("Home collection key: " + person.HomeCollectionKey);
                    Console.WriteLine("Administrator: " + person.IsAdministrator);
                    Console.WriteLine("Token: " + person.Token);
                    return 0;
                }
                if (args.Length == 2 && args[0] == "adduser") {
                    authenticator.AddUser(connection, args[1], null);
                    Console.WriteLine(args[1] + " passed the directory check.");
                    return 0;
                }
            }
            catch (Exception e) {
                Console.WriteLine(e.Message);
                return 1;
            }
            Console.WriteLine("usage: ENServer validate USER PASSWORD | adduser USER");
            return 1;
        }
    }
}
