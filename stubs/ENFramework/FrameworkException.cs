// Stand-in for the notebook server's framework (not the real server): FrameworkException and Key.
using System;

namespace LanveTec.ENFramework
{
    /// <summary>
    /// The error that the framework and its plug-ins report to the server.
    /// </summary>
    public class FrameworkException : Exception
    {
        public FrameworkException(string message) : base(message) { }
        public FrameworkException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// A database key; keeps the value as the database gave it.
    /// </summary>
    public class Key
    {
        private readonly object mValue;
        public Key(object value) { mValue = value; }
        public override string ToString() { return Convert.ToString(mValue); }
    }
}
