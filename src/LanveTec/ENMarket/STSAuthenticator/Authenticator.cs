/*
 * Authenticates users for a server connection by two separate paths. ValidatePerson accepts a
 * login in one of two ways: it opens a database connection when the name equals the configured
 * data schema name, and otherwise it requests a serialized SAML token from a provider that Utils
 * loads. It then calls a stored procedure that returns the person's keys and administrator flag.
 * AddUser checks a user against a directory instead: AddingUser walks the addUser/process nodes of
 * the configuration and runs each process's bind and query steps through Bind and Query. These
 * steps share state in instance fields, so a result saved by one query feeds placeholders in a
 * later bind and in GetAttributeValue.
 */
using System;
using System.DirectoryServices;
using System.ServiceModel;
using System.Text;
using System.Xml;
using LanveTec.ENFramework;
using System.Data;
using LanveTec.ENFramework.Server;
using LanveTec.ENMarket.STSInterface;

namespace LanveTec.ENMarket.STSAuthenticator
{
    public class Authenticator : ENAuthenticator
    {
        #region Constants
        private const string INVALID_USER = "invalid_user";
        #endregion

        #region Private Members
        /// <summary>
        /// Used only for log output; AddingUser and GetAttributeValue replace it on each call.
        /// </summary>
        private ENSConnection mConnection = null;
        /// <summary>
        /// Directory entry from the last bind attempt; Bind disposes and replaces it, and Query
        /// searches below it.
        /// </summary>
        private DirectoryEntry mRoot = null;
        /// <summary>
        /// Result of the last successful Query; it stays set across processes and calls, and Bind's
        /// placeholders and GetAttributeValue read it.
        /// </summary>
        private SearchResult mFilterResult = null;
        /// <summary>
        /// Applied to each new bind; a bind node without an authenticationType attribute reuses
        /// whatever the previous node set, starting from Secure.
        /// </summary>
        private AuthenticationTypes mAuthenticationType = AuthenticationTypes.Secure;
        /// <summary>
        /// Cleared at the start of each process and set only when a query runs after a successful
        /// bind; AddUser reads it to tell a bind failure from a later failure.
        /// </summary>
        private bool mWasBound = false;

        #endregion

		/// <summary>
		/// Returned in place of a SAML token for the system administrator, who is checked against
		/// the database rather than the token service.
		/// </summary>
		private const string SYS_ADMIN_SESSION_TAG = "System Administrator";
		public Authenticator() { }

		/// <summary>
		/// Returns a ValidatedPerson only after the login passes the database check or the token
		/// service and the person lookup succeeds; every failure raises an exception rather than
		/// returning null.
		/// </summary>
		public override ValidatedPerson ValidatePerson(IConnection connection, XmlElement configElement, string userName, string password) {
			string stsEndpoint = string.Empty;
			string serviceId = string.Empty;
			double lifeTime = 0.0;
			string samlToken;

            // The leading // makes the XPath search the whole owner document of configElement, not
            // only its children.
            XmlNode configDataSchemaName = configElement.SelectSingleNode("//dataSchemaName");
            string dataSchemaName = (configDataSchemaName != null) ? configDataSchemaName.InnerText : "";

			DataConnection cnn = ((ENSConnection)connection).DataConnection;

			// The match ignores case: a userName of SCHEMA matches a dataSchemaName of schema, so
			// that login takes the database path.
			bool systemAdministrator = (String.Compare(userName, dataSchemaName, true) == 0);
			if (systemAdministrator) {
				// Opening a database connection with the supplied credentials is the check itself;
				// if Open throws, the exception leaves this method and no person lookup runs.
				using (IDbConnection dbCnn = cnn.Connection(userName, password)) {
					dbCnn.Open();
					ENLogWriter.Log(connection, String.Format("System administrator validated: {0}", userName));
					dbCnn.Close();
                    ENLogWriter.Log(connection, "Test Connection Closed");
				}
				samlToken = SYS_ADMIN_SESSION_TAG;
			}
            else
            {
                // Only the endpoint and message-security exceptions are translated below; errors
                // from loading the provider or reading the configuration propagate unchanged.
                try
                {
                    // Each chained lookup also starts with //, so it resolves against the whole
                    // document rather than only inside stsauthenticate.
                    XmlNode configStsEndpoint = configElement.SelectSingleNode("//stsauthenticate").SelectSingleNode("//endpoint");
                    stsEndpoint = configStsEndpoint.InnerText;
                    ENLogWriter.Log(connection, String.Format("STS server URL: {0}", stsEndpoint));

                    XmlNode configServiceId = configElement.SelectSingleNode("//stsauthenticate").SelectSingleNode("//elnbid");
                    serviceId = configServiceId.InnerText;
                    ENLogWriter.Log(connection, String.Format("STS service ID: {0}", serviceId));

                    XmlNode configLifeTime = configElement.SelectSingleNode("//stsauthenticate").SelectSingleNode("//lifetime");
                    // A value that does not parse leaves lifeTime at 0.0 and raises no error; a
                    // value of 120 parses to 120.0.
                    Double.TryParse(configLifeTime.InnerText, out lifeTime);
                    ENLogWriter.Log(connection, String.Format("STS Life Time: {0}", lifeTime));

                    // The provider type is named in the configuration and is loaded through
                    // reflection on every call.
                    ISTSToken samlTokenProvider = Utils.GetSTSTokenProvider(configElement);

                    // A null or empty result is treated as a rejected login and raised as a
                    // FrameworkException.
                    samlToken = samlTokenProvider.GetSAMLTokenSerialized(userName, password, stsEndpoint, serviceId, lifeTime);
                    if (string.IsNullOrEmpty(samlToken))
                    {
                        // The error text comes from the configuration, not from the provider, so
                        // every rejected login shows the same message.
                        XmlNode configAuthenticationFailed = configElement.SelectSingleNode("//stsauthenticate").SelectSingleNode("//errors").SelectSingleNode("//authenticationFailed");
                        string authenticationFailed = configAuthenticationFailed.InnerText;
                        ENLogWriter.Log(connection, String.Format("Error: {0}", authenticationFailed));
                        throw new FrameworkException(authenticationFailed);
                    }
                    ENLogWriter.Log(connection, String.Format("Person validated: {0}", userName));
                }
                catch (EndpointNotFoundException ex)
                {
                    // An unreachable token endpoint is reported with the configured failedToBind
                    // text, and the original exception is kept as the inner exception.
                    XmlNode configFailedToBind = configElement.SelectSingleNode("//stsauthenticate").SelectSingleNode("//errors").SelectSingleNode("//failedToBind");
                    string failedToBind = configFailedToBind.InnerText;
                    ENLogWriter.Log(connection, String.Format("Error: {0}", failedToBind));
                    throw new FrameworkException(failedToBind, ex);
                }
                catch (System.ServiceModel.Security.MessageSecurityException ex)
                {
                    // A message security failure from the token call is reported with the
                    // authenticationFailed text, the same text as for an empty token.
                    XmlNode configAuthenticationFailed = configElement.SelectSingleNode("//stsauthenticate").SelectSingleNode("//errors").SelectSingleNode("//authenticationFailed");
                    string authenticationFailed = configAuthenticationFailed.InnerText;
                    ENLogWriter.Log(connection, String.Format("Error: {0}", authenticationFailed));
                    throw new FrameworkException(authenticationFailed, ex);
                }

            }

			try {
				// Both the administrator path and the token path end here, so each validated login
				// resolves to a person through the same Start_Connection procedure.
				using (IDbCommand command = cnn.CreateCommand(cnn.PackagePrefix("ENPerson")+"Start_Connection")) {
					command.CommandType = CommandType.StoredProcedure;
					DataConnection.AddParameter(command, ":userNameIn", userName);
					// The three output parameters carry the person key, the home collection key
					// and the administrator flag; the flag is an integer, and any non-zero value
					// converts to true.
					IDbDataParameter outputPersonKey = DataConnection.AddParameter(command, ":personKey", DbType.Int32, ParameterDirection.Output);
					IDbDataParameter outputHomeCollectionKey = DataConnection.AddParameter(command, ":homeCollectionKey", DbType.Int32, ParameterDirection.Output);
					IDbDataParameter outputIsAdministrator = DataConnection.AddParameter(command, ":isAdministrator", DbType.Int32, ParameterDirection.Output);
					cnn.ExecuteNonQuery(command);
					// samlToken is either the serialized token or the administrator tag, and it
					// travels with the returned ValidatedPerson.
					return new ValidatedPerson(new Key(outputPersonKey.Value), new Key(outputHomeCollectionKey.Value), Convert.ToBoolean(outputIsAdministrator.Value), samlToken);
				}
			}
			catch (SystemException exc) {
				// Database messages starting with ORA- are cut to the text after the first colon:
				// ORA-20001: user not found becomes " user not found", leading space included.
				// Other messages are rethrown unchanged.
				if (exc.Message.StartsWith("ORA-") && exc.Message.IndexOf(":") >= 0)
					throw new ConnectionException(exc.Message.Substring(exc.Message.IndexOf(":") + 1), exc);
				else
					throw;
			}
		}

		#region ENAuthenticator Overrides
        /// <summary>
        /// Checks the user against the directory processes of the configuration
        /// and throws a ConnectionException when the check fails.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        public override void AddUser(IConnection connection, string userName, string password) {
            // AddingUser runs the configured directory processes; an InvalidOperationException
            // from the last process propagates out of here unchanged.
            bool isAuthenticated = AddingUser(((ENSConnection)connection).ConfigElement, userName, (ENSConnection)connection);
            if(!isAuthenticated) {
                // When no query ran after a bind in the last process, the failure is reported with
                // the first configured bind error text, or with Failed to bind. when none is set.
                if(!mWasBound) {
                    XmlElement vConfigElement = ((ENSConnection)connection).ConfigElement;
                    string InvalidOperationExceptionMessage = "Failed to bind.";

                    if(vConfigElement.SelectSingleNode("addUser/process/bind/error") != null) {
                        InvalidOperationExceptionMessage = vConfigElement.SelectSingleNode("addUser/process/bind/error").InnerText;
                    }
                    throw new ConnectionException(InvalidOperationExceptionMessage);
                }
                else {
                    // Reached when a query ran in the last process but a later step still left the
                    // user unauthenticated.
                    EVWriter.Write("User \"" + userName + "\" is NOT Authenticated!");
                    throw new ConnectionException("User \"" + userName + "\" is NOT Authenticated!");
                }
            }
        }
        #endregion

		#region Public Methods
        /// <summary>
        /// Runs the addUser/process nodes of the server configuration file in turn
        /// and returns true when one of them binds to the directory and its
        /// queries find the user.
        /// 
        /// element bind - attribute authenticationType (optional), elements basedn (mandatory),
        /// dn (optional) and error.
        /// element query - attributes scope and timeOut (optional), elements filter, attr and error.
        /// </summary>
        /// <param name="configElement"></param>
        /// <param name="userName"></param>
        /// <param name="conn"></param>
        /// <returns></returns>
        public bool AddingUser(XmlElement configElement, string userName, ENSConnection conn)
        {
            bool isAuthenticated = false;
            // Set to 1 once a bind succeeds, so the later processes do nothing; it is cleared
            // again when a process other than the last fails with InvalidOperationException.
            int userAuthenticated = 0;
            string InvalidOperationExceptionMessage = "";
            // Replaced on every call, so logging in Bind and Query goes to the connection of the
            // current call.
            mConnection = conn;

            Utils.WriteLog(mConnection, this.GetType().Name, "Authenticate", "Username = " + userName);

            // The XPath is relative, so only addUser/process children of this element are used, in
            // document order.
            XmlNodeList vProcessNodes = configElement.SelectNodes("addUser/process");
            if(vProcessNodes == null) {
                return isAuthenticated;
            }

            int vProcessCtr = 0;
            foreach(XmlNode vProcessNode in vProcessNodes) {
                vProcessCtr++;
                // Cleared for each process, so AddUser sees the state of the last process run.
                mWasBound = false;
                try {
                    // After one process has bound, the later processes are still iterated but
                    // skipped, which leaves isAuthenticated as that process set it.
                    if(vProcessNode != null && userAuthenticated < 1) {
                        #region Process
                        
                        // Each process starts unauthenticated, so its queries wait for its own
                        // bind.
                        isAuthenticated = false;
                        // Steps run in document order, so a later bind can use an earlier query's
                        // result, for example bind, then query, then a second bind whose dn
                        // contains %dn%.
                        foreach(XmlNode vMethodNode in vProcessNode.ChildNodes) {
                            #region Bind
                            if(vMethodNode.Name.Equals("bind", StringComparison.InvariantCultureIgnoreCase)) {
                                // Only the first child node may bind unconditionally; any later
                                // bind runs only while the steps before it succeeded. A bind that
                                // is not the first child node (a comment counts as a node) is
                                // therefore skipped when no step before it has succeeded.
                                if(isAuthenticated || (vProcessNode.ChildNodes[0] == vMethodNode)) // Allow isAuthenticated = false on first iteration
                                {
                                    #region Is there an Authentication Type
                                    if(vMethodNode.Attributes["authenticationType"] != null) {
                                        string vAuthenticationType = vMethodNode.Attributes["authenticationType"].Value;
                                        // Names are matched without regard to case; both ssl and
                                        // encryption select AuthenticationTypes.Encryption, and
                                        // any other value throws, which AddingUser treats as a
                                        // failure of this process.
                                        switch(vAuthenticationType.ToLower()) {
                                            case "secure":
                                                mAuthenticationType = AuthenticationTypes.Secure;
                                                break;
                                            case "fastbind":
                                                mAuthenticationType = AuthenticationTypes.FastBind;
                                                break;
                                            case "anonymous":
                                                mAuthenticationType = AuthenticationTypes.Anonymous;
                                                break;
                                            case "serverbind":
                                                mAuthenticationType = AuthenticationTypes.ServerBind;
                                                break;
                                            case "none":
                                                mAuthenticationType = AuthenticationTypes.None;
                                                break;
                                            case "ssl":
                                                mAuthenticationType = AuthenticationTypes.Encryption;
                                                break;
                                            case "delegation":
                                                mAuthenticationType = AuthenticationTypes.Delegation;
                                                break;
                                            case "encryption":
                                                mAuthenticationType = AuthenticationTypes.Encryption;
                                                break;
                                            case "readonlyserver":
                                                mAuthenticationType = AuthenticationTypes.ReadonlyServer;
                                                break;
                                            case "sealing":
                                                mAuthenticationType = AuthenticationTypes.Sealing;
                                                break;
                                            case "signing":
                                                mAuthenticationType = AuthenticationTypes.Signing;
                                                break;
                                            default:
                                                InvalidOperationExceptionMessage = "Invalid Authentication Type in the attribute \"authenticationtype\" of the <bind> node";
                                                Utils.WriteLog(mConnection, this.GetType().Name, "Authenticate", InvalidOperationExceptionMessage);
                                                throw new InvalidOperationException(InvalidOperationExceptionMessage);
                                        }
                                    }

                                    #endregion
                                    Utils.WriteLog(mConnection, this.GetType().Name, "Authenticate", "Calling Bind without username and password");
                                    // Bind returns false only when the server is reported as not
                                    // operational or gives no native object; other bind errors
                                    // throw InvalidOperationException.
                                    isAuthenticated = Bind(vMethodNode, userName);
                                    if(isAuthenticated) {
                                        userAuthenticated = 1;
                                    }
                                }
                            }
                            #endregion
                            #region Query
                            // A query runs only after a successful step; mWasBound is set before
                            // the call, so a query that throws still counts as having bound.
                            if(vMethodNode.Name.Equals("query", StringComparison.InvariantCultureIgnoreCase)) {
                                if(isAuthenticated) {
                                    mWasBound = true;
                                    isAuthenticated = Query(vMethodNode, userName);
                                }
                            }
                            #endregion
                        }
                        #endregion
                    }
                }
                catch(InvalidOperationException ex)
                {
                    // An InvalidOperationException from any process but the last is logged and the
                    // next process is tried; from the last process it is rethrown. Example with
                    // two processes: the first throws while binding and is logged, the second
                    // binds and queries, and true is returned.
                    if(vProcessCtr == vProcessNodes.Count)
                        throw;
                    else
                    {
                        // Clearing the latch lets the next process run even when this one had
                        // bound before its query failed.
                        userAuthenticated = 0;
                        Utils.WriteLog(mConnection, this.GetType().Name, "Authenticate", ex.Message);
                    }
                }
                
            }
            


            // Reflects the last process run, not only the one that set userAuthenticated.
            return isAuthenticated;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// This function creates an access instance and attempts to bind to the directory
        /// If credentials are specified, it uses those, if not uses current user's credentials
        /// </summary>
        /// <param name="bindNode"></param>
        /// <param name="vUserName"></param>
        /// <returns></returns>
        private bool Bind(XmlNode bindNode, string vUserName)
        {
            bool isBound = false;
            XmlNode vBindErrorNode = null;
            string InvalidOperationExceptionMessage = "";
            if(!isBound)
            {
                Utils.WriteLog(mConnection, this.GetType().Name, "Bind", "Reading Bind node" + bindNode.InnerText);

                #region Attempt to Bind with username and password 
                #region Get Required data from server configuration file
                Utils.WriteLog(mConnection, this.GetType().Name, "Bind", "Attempting to bind as user with password");
                // basedn is required and becomes the LDAP path; dn is optional, and when it is
                // missing or empty the bind uses no explicit user name.
                XmlNode vBasednNode = bindNode.SelectSingleNode("basedn");
                XmlNode vDNode = bindNode.SelectSingleNode("dn");
                vBindErrorNode = bindNode.SelectSingleNode("error");

                if(vBasednNode != null)
                {
                    string baseDN = vBasednNode.InnerText;
                    // The dn template is lowercased before substitution, so its placeholders match
                    // in lowercase while the inserted values keep their own case.
                    string userName = (vDNode == null) ? "" : vDNode.InnerText.ToLower();

                    // Example: dn cn=%username%,ou=staff with login user1 gives cn=user1,ou=staff.
                    userName = userName.Replace("%username%", vUserName);
                    // %dn% takes the dn attribute of the last query result through
                    // GetAttributeValue, which throws if no query has succeeded yet. Example:
                    // x%dn%y keeps x and y around the value, and %dn% alone gives only the value.
                    int dnvariableindex = userName.IndexOf("%dn%", StringComparison.InvariantCultureIgnoreCase);
                    if(dnvariableindex >= 0)
                        userName = (dnvariableindex == 0 ? "" : userName.Substring(0, dnvariableindex))
                                        + GetAttributeValue("dn",mConnection)
                                        + ((userName.Length <= 4) ? "" : userName.Substring(dnvariableindex + 4));
                    // Replace the %properties_to_load% with the query results
                    if(userName.IndexOf("%") >= 0 && mFilterResult != null) {
                        // Any remaining %name% placeholder is filled with the first value of the
                        // property of that lowercase name in the last query result.
                        foreach(string propertyName in mFilterResult.Properties.PropertyNames) {
                            if(userName.IndexOf("%" + propertyName.ToLower() + "%") >= 0) {
                                string value = "";
                                // Byte-array values are decoded as ASCII text; other values use
                                // ToString.
                                if(mFilterResult.Properties[propertyName][0] is byte[])
                                {
                                    value = System.Text.Encoding.ASCII.GetString((byte[])mFilterResult.Properties[propertyName][0]) ;
                                }
                                else
                                    value = mFilterResult.Properties[propertyName][0].ToString();
                                userName = userName.Replace("%" + propertyName.ToLower() + "%", value);
                            }
                        }
                    }
                    #endregion
                    Utils.WriteLog(mConnection, this.GetType().Name, "Bind", "vUserName: " + vUserName);

                    // Attempt to bind
                    if(mRoot != null)
                        mRoot.Dispose();
                    // The previous entry is disposed first, so only one entry is held; the new one
                    // becomes the search root for the next Query.
                    mRoot = new DirectoryEntry();
                    mRoot.AuthenticationType = mAuthenticationType;
                    // An empty name becomes null, so the entry binds with the security context of
                    // the running process.
                    mRoot.Username = userName == "" ? null : userName;
                    mRoot.Path = "LDAP://" + baseDN;
                    Utils.WriteLog(mConnection, this.GetType().Name, "Bind", "Bind user = " + mRoot.Username);
                    Utils.WriteLog(mConnection, this.GetType().Name, "Bind", "Bind string = " + mRoot.Path);
                    object nativeObject;
                    try {
                        // This is the method that will tell if we were successful in binding
                        // We will get an exception if we aren't (invalid credentials, etc...)
                        nativeObject = mRoot.NativeObject;
                        if (nativeObject != null) {
                            Utils.WriteLog(mConnection, this.GetType().Name, "Bind", "Successfully bound");
                            isBound = true;
                        }
                    }
                    catch (Exception exp) {
                        Utils.WriteLog(mConnection, this.GetType().Name, "Bind", "Error while trying to bind: " + exp.Message);
                        // A server-not-operational error is swallowed and false is returned, so
                        // AddingUser moves on; any other error throws with this bind node's
                        // configured error text.
                        if (!exp.Message.Contains("The server is not operational.")) {
                            isBound = false;
                            EVWriter.Write("Error while trying to bind: " + exp.Message);
                            throw new InvalidOperationException(vBindErrorNode.InnerText);
                        }
                    }
                }
                else
                {
                    // A bind without basedn throws, which fails only this process unless it is the
                    // last one.
                    InvalidOperationExceptionMessage = "Configuration file is not valid";
                    Utils.WriteLog(mConnection, this.GetType().Name, "Bind", InvalidOperationExceptionMessage);
                    EVWriter.Write(InvalidOperationExceptionMessage);
                    throw new InvalidOperationException(InvalidOperationExceptionMessage);
                }
                #endregion

            }
            // True only after a bind that produced a native object.
            return isBound;
        }

        private bool Query(XmlNode queryNode, string vUserName)
        {
            bool isQueried = false;
            XmlNode vQueryErrorNode = null;
            string InvalidOperationExceptionMessage = "";
            Utils.WriteLog(mConnection, this.GetType().Name, "Query", "Attempting query execution");
            Utils.WriteLog(mConnection, this.GetType().Name, "Query", "username = " + vUserName);
            // Searches below the entry from the last Bind, and the searcher is disposed when the
            // search is done.
            using(DirectorySearcher searchFor = new DirectorySearcher(mRoot))
            {
                // Every kind of referral to other servers is followed.
                searchFor.ReferralChasing = ReferralChasingOption.All;
                #region Get Required data from server configuration file

                vQueryErrorNode = queryNode.SelectSingleNode("error");

                #region Get the scope
                if(queryNode.Attributes["scope"] != null)
                {
                    // The scope value ignores case; without the attribute the searcher's default
                    // scope applies.
                    switch(queryNode.Attributes["scope"].Value.ToLower())
                    {
                        case "subtree":
                            searchFor.SearchScope = SearchScope.Subtree;
                            break;
                        case "base":
                            searchFor.SearchScope = SearchScope.Base;
                            break;
                        case "onelevel":
                            searchFor.SearchScope = SearchScope.OneLevel;
                            break;
                        default:
                            InvalidOperationExceptionMessage = "Invalid scope value. Allowed values are: subtree, base and onelevel";
                            Utils.WriteLog(mConnection, this.GetType().Name, "Query", InvalidOperationExceptionMessage);
                            throw new InvalidOperationException(InvalidOperationExceptionMessage);
                    }
                }
                #endregion

                #region Get the timeout
                if(queryNode.Attributes["timeOut"] != null)
                {
                    try
                    {
                        int timeOut = Int32.Parse(queryNode.Attributes["timeOut"].Value);
                        // The value is in seconds: timeOut 30 gives a 30-second client timeout. A
                        // non-integer value throws and fails this process.
                        searchFor.ClientTimeout = new TimeSpan(0, 0, 0, timeOut);
                    }
                    catch (Exception exp)
                    {
                        InvalidOperationExceptionMessage = "Invalid timeout value. Only integers are allowed " + exp.Message;
                        Utils.WriteLog(mConnection, this.GetType().Name, "Query", InvalidOperationExceptionMessage);
                        EVWriter.Write(InvalidOperationExceptionMessage);
                        throw new InvalidOperationException(InvalidOperationExceptionMessage);
                    }

                }
                #endregion

                #region Read the query string from the config file and replace %username%
                string filterText = "";
                XmlNode vFilterNode = queryNode.SelectSingleNode("filter");
                if (vFilterNode != null)
                {
                    // The user name is escaped before it goes into the filter, so any backslash,
                    // *, (, ) or NUL in it is matched literally. Example: (uid=%username%) with
                    // a*b gives (uid=a\2ab).
                    string vBeforeQueryString = vFilterNode.InnerText;
                    Utils.WriteLog(mConnection, this.GetType().Name, "Query", "Before customizer action: filterText = " + vBeforeQueryString);
                    Utils.WriteLog(mConnection, this.GetType().Name, "Query", "Attempting to call method BeforeQuery of customizer with username " + vUserName);

                    Utils.WriteLog(mConnection, this.GetType().Name, "Query", "After customizer action: filterText = " + vBeforeQueryString);

                    // Replace the %username% with the username
                    filterText = vBeforeQueryString.Replace("%username%", EscapeLdapFilterValue(vUserName));
                    Utils.WriteLog(mConnection, this.GetType().Name, "Query", "After %username% replacement: Filter = " + filterText);
                }
                #endregion

                #region Set the filter string and any other attributes to load
                searchFor.Filter = filterText;
                // Each attr element adds one property to load; Bind's placeholders and
                // GetAttributeValue read these values later.
                foreach(XmlNode vAttrNode in queryNode.SelectNodes("attr"))
                {
                    searchFor.PropertiesToLoad.Add(vAttrNode.InnerText);
                }
                #endregion


                #endregion
                #region Execute the query
                // Only the first match is used.
                SearchResult vFilterResult = searchFor.FindOne();
                if(vFilterResult != null)
                {
                    // The result is kept for later steps and for GetAttributeValue; a failed
                    // search leaves the previous result in place.
                    mFilterResult = vFilterResult;
                    Utils.WriteLog(mConnection, this.GetType().Name, "Query", "Filter succeeded in finding the user " + vUserName);

                    isQueried = true;
                }
                else
                {
                    Utils.WriteLog(mConnection, this.GetType().Name, "Query", "Filter failed to find the user " + vUserName);
                    isQueried = false;
                    EVWriter.Write("Filter failed to find the user " + vUserName);
                    // No match throws with the query's error text, with %username% filled by the
                    // unescaped name, so AddingUser treats it as a failed process.
                    throw new InvalidOperationException(vQueryErrorNode.InnerText.Replace("%username%", vUserName));
                }
                #endregion
            }


            // Reached only on success, so the value is always true here.
            return isQueried;
        }

        /// <summary>
        /// Escapes the characters that have a special meaning in an LDAP filter
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeLdapFilterValue(string value)
        {
            // Null or empty input is returned as it is.
            if (string.IsNullOrEmpty(value))
                return value;
            StringBuilder escaped = new StringBuilder();
            foreach (char ch in value)
            {
                // Each backslash, *, (, ) and NUL becomes a backslash plus its two-digit hex code,
                // so a(b) becomes a\28b\29; every other character passes through.
                switch (ch)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(ch); break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// This function gets the value of the given attribute from the last query result
        /// </summary>
        /// <param name="attributeName"></param>
        /// <param name="conn"></param>
        /// <returns></returns>
        public string GetAttributeValue(string attributeName, ENSConnection conn)
        {
            string value = "";
            mConnection = conn;
            // A prior successful Query is required; without one this method throws.
            if (mFilterResult == null)
            {
                Utils.WriteLog(mConnection, this.GetType().Name, "GetAttributeValue", "Reading Bind node");
                EVWriter.Write("Please authentiate user before requesting attribute values");
                throw new InvalidOperationException("Please authentiate user before requesting attribute values");
            }

            try
            {
                // Only the first value is returned, as text.
                value = mFilterResult.Properties[attributeName][0].ToString();
            }
            catch (Exception e)
            {
                #region If the attributeName is "dn", return the distinguished name from the ADamPath
                //try retrieving the distinguish name from the mFilterResult
                try {
                    if (attributeName.Equals("dn", StringComparison.InvariantCultureIgnoreCase)) {
                        return mFilterResult.Path.Substring(mFilterResult.Path.LastIndexOf('/') + 1);
                    }
                }
                catch {
                }

                #endregion
                // Any other failure, including a missing attribute, is wrapped in
                // InvalidOperationException.
                EVWriter.Write("Error during authentication: " + e.Message);
                throw new InvalidOperationException("Unknown Error during authentication.", e);
            }

            return value;
        }

        #endregion
    }
}
