/*
 * Writes messages to the Windows event log under the source STSAuthenticator, but only while the
 * static IsLogging flag is true, and it starts false. The source is registered on demand, and one
 * shared EventLog instance is created lazily.
 */
using System.Diagnostics;

namespace LanveTec.ENMarket.STSAuthenticator
{
    internal class EVWriter
    {
        static private bool isLogging = false;
        static private EventLog oEL;

        static public bool IsLogging
        {
            get { return isLogging; }
            set { isLogging = value; }
        }

        static public void Write(string message)
        {
            if (IsLogging)
            {
                if (!EventLog.SourceExists("STSAuthenticator"))
                {
                    EventLog.CreateEventSource("STSAuthenticator", "STSAuthenticator");
                }
                if (oEL == null)
                {
                    oEL = new EventLog();
                    oEL.Source = "STSAuthenticator";
                }
                oEL.WriteEntry(message);
            }
        }
    }
}
