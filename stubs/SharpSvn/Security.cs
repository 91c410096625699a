// Stand-in for the SharpSvn library: the credentials that are handed to svn.
using System;
using System.Net;

namespace SharpSvn.Security
{
    /// <summary>
    /// Holds the user name and password that svn is run with: the forced ones, else the default
    /// </summary>
    public class SvnAuthentication
    {
        private NetworkCredential _forced;

        public ICredentials DefaultCredentials { get; set; }

        /// <summary>
        /// Answer a prompt; svn runs non-interactively and asks none, so these are kept only
        /// </summary>
        public event EventHandler<SvnUserNamePasswordEventArgs> UserNamePasswordHandlers;

        public event EventHandler<SvnUserNameEventArgs> UserNameHandlers;

        public void Clear()
        {
            _forced = null;
            DefaultCredentials = null;
            UserNamePasswordHandlers = null;
            UserNameHandlers = null;
        }

        public void ForceCredentials(string userName, string password)
        {
            _forced = new NetworkCredential(userName, password);
        }

        internal NetworkCredential Credentials
        {
            get { return _forced ?? DefaultCredentials as NetworkCredential; }
        }
    }

    public class SvnUserNameEventArgs : EventArgs
    {
        public string UserName { get; set; }
        public bool Save { get; set; }
    }

    public class SvnUserNamePasswordEventArgs : SvnUserNameEventArgs
    {
        public string Password { get; set; }
    }
}
