/*
 * Impersonates a Windows user from construction until Dispose. The user can come from credentials
 * logged on through UserAccount.Identity, a raw token, a UserAccount.Profile or a WindowsIdentity;
 * Execute turns each into m_WID and calls Impersonate on it. Ownership flags decide which of
 * identity, token and profile Dispose releases. A failed impersonation is swallowed and only shows
 * as Impersonated being false.
 */
namespace EVRIVIK.Security.Windows
{
    using System;
    using System.Net;
    using System.Security.Principal;

    using EVRIVIK.Instrumentation;

    public class Impersonate: IDisposable
    {
        //FIELDS
        private UserAccount.Identity            m_ID = null;
        private WindowsIdentity                 m_WID = null;

        private IntPtr             m_Token = IntPtr.Zero;
        private bool                         m_bOwnWID = true;
        /// <summary>
        /// Dispose closes m_Token only when this is true; the default true applies only to
        /// constructors that take no token, where m_Token stays zero.
        /// </summary>
        private readonly bool                         m_bOwnToken = true;
        
        private WindowsImpersonationContext  m_Ctx = null;
        private UserAccount.Profile             m_Profile = null;

        public Impersonate(NetworkCredential cred): this(new UserAccount.Identity(cred))
        {
        }
        public Impersonate(string strDomain, string strUser, string strPassword): 
            this(new UserAccount.Identity(strDomain,strUser,strPassword))
        {
        }
        public Impersonate(UserAccount.Identity id)
        {
            m_ID = id;
            Execute();
        }
        /// <summary>
        /// The profile's token is used without taking ownership; only the profile itself is kept,
        /// and disposed later, when bTakeOwnership is true.
        /// </summary>
        public Impersonate(UserAccount.Profile profile,bool bTakeOwnership):this(profile.Token)
        {
            if(bTakeOwnership)
                m_Profile = profile;
        }
        public Impersonate(IntPtr token):this(token,false)
        {
        }
        public Impersonate(IntPtr token, bool bTakeOwnership)
        {
            m_Token = token;
            m_bOwnToken = bTakeOwnership;
            Execute();
        }
        /// <summary>
        /// Impersonates the current identity, which is not owned, so Dispose leaves it undisposed.
        /// </summary>
        public Impersonate():this(WindowsIdentity.GetCurrent())
        {
        }

        public Impersonate(WindowsIdentity wid):this(wid,false)
        {

        }
        public Impersonate(WindowsIdentity wid, bool bTakeOnwership)
        {
            m_WID = wid;
            m_bOwnWID = bTakeOnwership;
            Execute();
        }
        /// <summary>
        /// A supplied WindowsIdentity takes precedence; otherwise a non-zero token is turned into
        /// one, and only then are the credentials used to log in.
        /// </summary>
        private void Execute()
        {
            if(m_WID == null)
                {
                if(m_Token != IntPtr.Zero)
                    ObtainWindowsIdentity();
                else if(m_ID != null)
                    Login();
                }
                
            ExecuteImpersonation();
        }
        private void Login()
        {
            m_WID = m_ID.Login();
        }
        private void ObtainWindowsIdentity()
        {
            if(m_Token == IntPtr.Zero)
                return;

            m_WID = new WindowsIdentity(m_Token);
            // The identity built from the token is always owned, so Dispose disposes it even when
            // the token itself is not owned.
            m_bOwnWID = true;
        }
        private void ExecuteImpersonation()
        {
            if(m_WID == null)
                return;

            // Any exception from Impersonate is swallowed and leaves m_Ctx null.
            try
                {
                m_Ctx = m_WID.Impersonate();
                }
            catch
                {
                }
        }
        public bool Impersonated
        {
            get
                {
                return m_Ctx != null;
                }
        }
        /// <summary>
        /// Returns false without action unless impersonating. Impersonation is undone while the
        /// profile loads and restored afterwards; on a failed load it is restored and false is
        /// returned.
        /// </summary>
        public bool LoadProfile()
        {
            if(m_WID == null)
                return false;

            if(m_Ctx == null)
                return false;

            // restore context
            m_Ctx.Undo();
            m_Ctx = null;

            m_Profile = UserAccount.LoadProfile(m_WID);
            if(m_Profile == null)
                {
                m_Ctx = m_WID.Impersonate();
                return false;
                }
            if(!m_Profile.Loaded)
                {
                m_Profile.Dispose();
                m_Profile = null;
                m_Ctx = m_WID.Impersonate();
                return false;
                }

            // reenter context
            m_Ctx = m_WID.Impersonate();
            if(m_Ctx == null)
                {
                m_Profile.Dispose();
                m_Profile = null;
                }

            return true;
        }
        public bool ProfileLoaded
        {
            get
                {
                return m_Profile != null;
                }
        }
        /// <summary>
        /// Impersonation is undone before the owned profile, identity and token are released.
        /// </summary>
        public void Dispose()
        {
            if(m_Ctx != null)
                {
                m_Ctx.Undo();
                m_Ctx = null;
                }
            if(m_Profile != null)
                {
                m_Profile.Dispose();
                m_Profile = null;
                }
            if(m_bOwnWID && m_WID != null)
                m_WID.Dispose();
            if(m_bOwnToken && m_Token != IntPtr.Zero)
                UserAccount.Win32.CloseHandle(m_Token);
            
            m_WID = null;
            m_Token = IntPtr.Zero;
        }
       
        /// <summary>
        /// A default identity impersonates the current identity; otherwise the profile is loaded,
        /// and a failure throws an InstrumentedException with the requested credentials and the
        /// current identity, while success impersonates with ownership of the profile.
        /// </summary>
        public static Impersonate AsOfIdentity(UserAccount.Identity id)
        {
            if(id.IsDefault)
                {
                return new Impersonate();
                }
            else
                {
                UserAccount.Profile profile = id.LoadProfile();
                if(profile == null)
                        {
                        InstrumentedException ie = new InstrumentedException("Unsuccessful login");
                        ie.AddAdditionalDetailsEntry("Requested credentials",id.ToString());
                        ie.AddAdditionalDetailsEntry("Current identity",WindowsIdentity.GetCurrent().Name);
                        ie.AddAdditionalDetailsEntry("Environment user",Environment.UserDomainName + "\\" + Environment.UserName);
                        throw ie;    
                        }
                else
                    return new Impersonate(profile,true);    
                }
        }

    }
}
