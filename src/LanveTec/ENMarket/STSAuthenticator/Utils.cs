/*
 * Provides two static helpers for the authenticator. WriteLog prefixes a message with the
 * executing assembly's title and the module and routine names, then sends it to the connection's
 * log stream. GetSTSTokenProvider turns a path-and-class string from the configuration into an
 * ISTSToken: it loads the assembly and creates the type through reflection.
 */
using System;
using System.Reflection;
using System.Xml;
using LanveTec.ENFramework;
using LanveTec.ENMarket.STSInterface;
using LanveTec.ENFramework.Server;

namespace LanveTec.ENMarket.STSAuthenticator {

    class Utils
    {
    private const string STS_INTERFACE_FULL_NAME = "LanveTec.ENMarket.STSInterface.ISTSToken";

        public static void WriteLog(IConnection connection, string module, string routine, string message) {
            try {
                // Example: module Authenticator, routine Query and message x give ==>> followed by
                // the assembly title and : Authenticator.Query: x. A null connection writes
                // nothing.
                message = "==>> " + ((AssemblyTitleAttribute) Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute))).Title + ": " + module + "." + routine + ": " + message;
                if (connection != null) {
                    connection.WriteLogStream(message);
                }
            }
            catch (Exception ex) {
                connection.WriteLogStream("WriteLog Method failed: " + ex.Message);
            }
        }

        public static ISTSToken GetSTSTokenProvider(XmlElement configElement) {
            XmlNode tokenProviderNode = configElement.SelectSingleNode("//stsauthenticate//ststokenprovider");
            if (tokenProviderNode == null)
                throw new FrameworkException("ststokenprovider tag was not found in the configuration file.");
            string tokenProviderString = tokenProviderNode.InnerText;
            // The class name follows the last backslash; the parts before it form the assembly path.
            string[] tokenProviderArray = tokenProviderString.Split('\\');
            // Text without a backslash has only one part and is rejected.
            if (tokenProviderArray.GetUpperBound(0) == 0)
                throw new FrameworkException("ststokenprovider tag has wrong format.");
            // Example: C:\lib\Provider\Ns.TokenProvider gives the assembly path C:\lib\Provider
            // and the class Ns.TokenProvider. A file C:\lib\Provider.dll is preferred when it
            // exists; otherwise the path is loaded as given.
            string tokenProviderAssemblyPath = String.Join("\\", tokenProviderArray, 0, tokenProviderArray.GetUpperBound(0));
            string tokenProviderClassName = tokenProviderArray[tokenProviderArray.GetUpperBound(0)];
            Assembly tokenProviderAssembly;
            Exception loadError = null;
            try {
                if(System.IO.File.Exists(System.IO.Path.ChangeExtension(tokenProviderAssemblyPath, "dll")))
                    tokenProviderAssembly = Assembly.LoadFrom(System.IO.Path.ChangeExtension(tokenProviderAssemblyPath, "dll"));
                else
                    tokenProviderAssembly = Assembly.LoadFrom(tokenProviderAssemblyPath);
            }
            catch (System.IO.FileNotFoundException) {
                try {
                    // A missing file falls back to loading by assembly name, so
                    // Provider\Ns.TokenProvider loads the assembly named Provider.
                    tokenProviderAssembly = Assembly.Load(tokenProviderAssemblyPath);
                } catch (Exception ex){
                    tokenProviderAssembly = null;
                    loadError = ex;
                }
            }
            if(tokenProviderAssembly == null) {
                throw new System.IO.FileNotFoundException("File not found.", tokenProviderAssemblyPath, loadError);
            }
            try {
                // The type lookup ignores case and throws when the type is absent; that error and
                // the interface check's own exception are both wrapped by the catch below.
                Type tokenProviderType = tokenProviderAssembly.GetType(tokenProviderClassName, true, true);
                if (tokenProviderType.GetInterface(STS_INTERFACE_FULL_NAME) == null) {
                    throw new FrameworkException("Type " + tokenProviderClassName + " does not implement " + STS_INTERFACE_FULL_NAME + " interface.");
                }
                return (ISTSToken) Activator.CreateInstance(tokenProviderType);
            }
            catch (Exception ex) {
                throw new FrameworkException("Failed loading secure enhance object.", ex);
            }
        }
    }
}
