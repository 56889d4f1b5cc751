using System;

namespace torneTec.PatchCreator.ISPBinary
{
    /// <summary>
    /// Wraps the <see cref="Exception"/> class for exceptions thrown by InstallationSetInstance.xml.
    /// </summary>
    public class InstallationSetInstanceException : Exception
    {
        /// <summary>Initializes a new instance of the <see cref="InstallationSetInstanceException"/> class.</summary>
        public InstallationSetInstanceException() : base()
        { }

        /// <summary>Initializes a new instance of the <see cref="InstallationSetInstanceException"/> class supporting a specified message.</summary>
        /// <param name="message">The message string representing the exception.</param>
        public InstallationSetInstanceException(string message) : base(message)
        { }
    }
}
