/*
 * Wraps Windows account handling: Identity holds a user, domain and password, builds them from
 * strings, configuration or a NetworkCredential, and turns them into a WindowsIdentity by calling
 * LogonUser through the Win32 declarations, trying logon types in a fixed order. Merge and Split
 * pack an Identity into one encrypted string with the Implementation class keyed by CredentialKey,
 * and the configuration constructors read that string back from a "Credential" setting. The static
 * members of UserAccount check a password, impersonate, test group membership and load a user
 * profile, while Profile owns a loaded profile handle until Dispose unloads it. RequestCredential
 * decides what an outgoing web request presents: one NetworkCredential, or a CredentialCache keyed
 * by URI and authentication scheme once Add is used.
 */
using System;
using System.Net;
using System.Security.Principal;
using System.ComponentModel;
using System.DirectoryServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

using EVRIVIK.Reflection;
using EVRIVIK.Configuration;
using EVRIVIK.Common;
using static EVRIVIK.Security.Crypt.ReOrder;

namespace EVRIVIK.Security.Windows
{
  public class UserAccount
  {
    public class Win32
    {
      [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
      public static extern bool LogonUser(
          [MarshalAs(UnmanagedType.LPWStr)] 
            string lpszUsername, 
          [MarshalAs(UnmanagedType.LPWStr)] 
            string lpszDomain, 
          [MarshalAs(UnmanagedType.LPWStr)] 
            string lpszPassword,
          int dwLogonType, 
          int dwLogonProvider, 
          ref IntPtr phToken);

      [DllImport("advapi32.dll", SetLastError = true)]
      public static extern bool RevertToSelf();

      [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
      public extern static bool CloseHandle(IntPtr handle);

      [DllImport("advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
      public static extern bool DuplicateToken(IntPtr ExistingTokenHandle, 
          int SECURITY_IMPERSONATION_LEVEL, ref IntPtr DuplicateTokenHandle);

      [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool LoadUserProfile(IntPtr token, ref PROFILEINFO pInfo);

      [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Auto)]
      public static extern bool UnloadUserProfile(IntPtr hToken, IntPtr hProfile);

      /// <summary>
      /// Managed mirror of the native profile structure; field order and types must stay as they
      /// are, including the private pointer fields that are never set, or LoadUserProfile would
      /// read the wrong offsets.
      /// </summary>
      [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
      public struct PROFILEINFO
      {
        [MarshalAs(UnmanagedType.U4)]
        public uint dwSize;
        [MarshalAs(UnmanagedType.U4)]
        public uint dwFlags;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpUserName;
        IntPtr lpProfileFilePath;
        IntPtr lpDefaultPath;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpServerName;
        IntPtr lpPolicyPath;
        /// <summary>
        /// Filled in by LoadUserProfile with the loaded profile handle that UnloadUserProfile later
        /// needs.
        /// </summary>
        public IntPtr hHandle;
      }
    }

    public class Identity
    {
      /// <summary>
      /// Values are passed unchanged as LogonUser's logon type argument, so they must match the
      /// Windows constants of the same names.
      /// </summary>
      public enum LogonType
      {
        LOGON32_LOGON_INTERACTIVE = 2,
        LOGON32_LOGON_BATCH = 4,
        LOGON32_LOGON_NETWORK = 3,
        LOGON32_LOGON_NEW_CREDENTIALS = 9
      }

      public enum ProviderType
      {
        LOGON32_PROVIDER_DEFAULT = 0,
        LOGON32_PROVIDER_WINNT35 = 1,
        LOGON32_PROVIDER_WINNT40 = 2,
        LOGON32_PROVIDER_WINNT50 = 3
      }

      // placeholder: set the reorder key used to protect stored credentials
      private static readonly int[] CredentialKey = new int[] { 0, 0, 0, 0 };

      /// <summary>
      /// Only the first backslash separates the parts: "DOM\a\b" gives domain "DOM" and login
      /// "a\b", while a name with no backslash gives that name as login and an empty domain.
      /// </summary>
      public static void SplitUserName(string userName, out string login, out string domain)
      {
        int slash = userName.IndexOf("\\", 0);
        if (slash == -1)
        {
          login = userName;
          domain = "";
          return;
        }
        domain = userName.Substring(0, slash);
        login = userName.Substring(slash + 1);
      }

      public string User = "";
      public string Domain = "";
      public string Password = "";

      public Identity() { }

      public Identity(string strLogin, string strPassword) :
        this(strLogin, strPassword, false) { }
      public Identity(string strLogin, string strPassword, bool bAddDefaultDomain)
      {
        string login, domain;

        SplitUserName(strLogin, out login, out domain);
        User = login;
        Domain = domain;
        if (Domain.IsNullOrEmpty())
        {
          if (bAddDefaultDomain)
          {
            Domain = Environment.UserDomainName;
          }
        }

        Password = strPassword;

      }

      public Identity(string strDomain, string strUser, string strPassword) :
        this(strDomain, strUser, strPassword, false) { }
      public Identity(string strDomain, string strUser, 
                      string strPassword, bool bAddDdefaultDomain)
        : this(strUser, strPassword)
      {
        if (strDomain.IsNotEmpty())
        {
          Domain = strDomain;
        }
        if (Domain.IsNullOrEmpty())
        {
          if (bAddDdefaultDomain)
          {
            Domain = Environment.UserDomainName;
          }
        }
      }

      /// <summary>
      /// A "Credential" setting is taken as a token made by Merge and decoded with Split; without
      /// it the fields are filled from the node by Serialize.ObjectFromNode.
      /// </summary>
      public Identity(ConfigurationNode cfgIdentity)
      {
        if (cfgIdentity.SettingExists("Credential"))
        {
          Identity id;
          id = UserAccount.Identity.Split((string)(ValueAssistant)cfgIdentity["Credential"]);
          User = id.User;
          Domain = id.Domain;
          Password = id.Password;
        }
        else
        {
          Serialize.ObjectFromNode(this, cfgIdentity, true);
        }
      }

      /// <summary>
      /// Same choice as the ConfigurationNode constructor, but reading an INI section.
      /// </summary>
      public Identity(Configuration.IniFile.Section cfgIdentity)
      {
        if (cfgIdentity.Keys.Contains("Credential"))
        {
          Identity id;
          id = UserAccount.Identity.Split((string)(ValueAssistant)cfgIdentity["Credential"]);
          User = id.User;
          Domain = id.Domain;
          Password = id.Password;
        }
        else
        {
          Serialize.ObjectFromSection(this, cfgIdentity);
        }
      }

      public Identity(NetworkCredential cred)
      {
        User = cred.UserName;
        Domain = cred.Domain;
        Password = cred.Password;
      }

      public string DomainUser
      {
        get
        {
          if (Domain.Length > 0)
          {
            return string.Format("{0}\\{1}", Domain, User);
          }
          return User;
        }
      }

      /// <summary>
      /// An empty user counts as the current account; a user without a domain matches on user name
      /// alone, otherwise both domain and user must equal the process's values, compared
      /// case-sensitively.
      /// </summary>
      public bool IsDefault
      {
        get
        {
          if (User.IsNullOrEmpty()) { return true; }
          string sUser = Environment.UserName;
          string sDomain = Environment.UserDomainName;
          if (Domain.IsNullOrEmpty())
          {
            return (User == sUser);
          }
          return
            (Domain == sDomain) &&
            (User == sUser);
        }
      }

      public override string ToString()
      {
        return DomainUser;
      }

      public static Identity Parse(string id)
      {
        string[] parts = id.Split(":".ToCharArray(), 2);
        if (parts.IsNullOrEmpty())
        {
          return new Identity();
        }
        return new Identity(parts[0], (parts.Length > 1) ? parts[1] : "");
      }

      public static string Merge(Identity id)
      {
        // Spaces part the fields, so a space within the user or domain travels as "__$$SPACE$$__".
        string strUser = (id.User.Length > 0) ? id.User.Replace(" ", "__$$SPACE$$__") : "__$$BLANK$$__";
        string strDomain = (id.Domain.Length > 0) ? id.Domain.Replace(" ", "__$$SPACE$$__") : "__$$BLANK$$__";

        string strToken;

        strToken = string.Format("{0} {1} {2}", strUser, strDomain, id.Password);

        string strEncToken;
        using (Implementation crypt = new Implementation())
        {
          crypt.Load(CredentialKey);
          strEncToken = crypt.Encrypt(strToken);
        }

        return strEncToken;
      }

      /// <summary>
      /// Reverses Merge: decrypts, splits into at most three parts and undoes the BLANK and SPACE
      /// markers; a missing third part leaves the password empty.
      /// </summary>
      public static Identity Split(string strToken)
      {
        Identity id = new Identity();

        using (Implementation crypt = new Implementation())
        {
          crypt.Load(CredentialKey);
          strToken = crypt.Decrypt(strToken);
        }
        {
          string[] parts = strToken.Split(" ".ToCharArray(), 3);

          if (parts[0] == "__$$BLANK$$__")
          {
            id.User = "";
          }
          else
          {
            id.User = parts[0].Replace("__$$SPACE$$__", " ");
          }

          if (parts[1] == "__$$BLANK$$__")
          {
            id.Domain = "";
          }
          else
          {
            id.Domain = parts[1].Replace("__$$SPACE$$__", " ");
          }

          if (parts.Length > 2)
          {
            id.Password = parts[2];
          }

          return id;
        }
      }

      public NetworkCredential Credential
      {
        get
        {
          return (NetworkCredential)this;
        }
      }

      /// <summary>
      /// Lets an Identity be passed wherever a NetworkCredential is expected; Credential uses this
      /// conversion.
      /// </summary>
      public static implicit operator NetworkCredential(Identity id)
      {
        return new NetworkCredential(id.User, id.Password, id.Domain);
      }

      /// <summary>
      /// Tries a batch logon first and falls back to interactive; the first logon type that yields
      /// an identity wins.
      /// </summary>
      public WindowsIdentity Login()
      {
        Identity.LogonType[] logons = new Identity.LogonType[] 
          { LogonType.LOGON32_LOGON_BATCH, LogonType.LOGON32_LOGON_INTERACTIVE };

        return _Login(logons);
      }

      public WindowsIdentity LoginAsBatch()
      {
        Identity.LogonType[] logons = new Identity.LogonType[] 
          { LogonType.LOGON32_LOGON_BATCH };

        return _Login(logons);
      }

      public WindowsIdentity LoginInteractive()
      {
        Identity.LogonType[] logons = new Identity.LogonType[] 
          { LogonType.LOGON32_LOGON_INTERACTIVE };

        return _Login(logons);
      }

      /// <summary>
      /// Tries a network logon, then a new-credentials logon.
      /// </summary>
      public WindowsIdentity LoginAsNetworkUser()
      {
        Identity.LogonType[] logons = new Identity.LogonType[] 
          { LogonType.LOGON32_LOGON_NETWORK, LogonType.LOGON32_LOGON_NEW_CREDENTIALS };

        return _Login(logons);
      }

      /// <summary>
      /// Returns null when every logon type in the list fails.
      /// </summary>
      private WindowsIdentity _Login(params Identity.LogonType[] logons)
      {
        foreach (Identity.LogonType logon in logons)
        {
          WindowsIdentity wid = Login(logon);
          if (wid != null)
          {
            return wid;
          }
        }
        return null;
      }

      /// <summary>
      /// Returns null instead of throwing on any failure, and makes sure the raw token handle is
      /// closed on every path.
      /// </summary>
      public WindowsIdentity Login(Identity.LogonType logonType)
      {
        IntPtr token = IntPtr.Zero;

        try
        {
          UserAccount.Win32.LogonUser(
          User,
          Domain,
          Password,
          (int)logonType,
          (logonType == LogonType.LOGON32_LOGON_NEW_CREDENTIALS) ? 3 : 0,
          ref token);

          // Success is judged by whether a token came back rather than by LogonUser's return
          // value.
          if (token == IntPtr.Zero)
          {
            Win32Exception exc = new Win32Exception(Marshal.GetLastWin32Error());
            return null;
          }

          WindowsIdentity wid = new WindowsIdentity(token);

          // WindowsIdentity keeps its own duplicate of the token, so the handle returned by
          // LogonUser can be closed here.
          UserAccount.Win32.CloseHandle(token);

          return wid;
        }
        catch
        {
          if (token != IntPtr.Zero)
          {
            UserAccount.Win32.CloseHandle(token);
          }
          return null;
        }
      }

      public Impersonate Impersonate()
      {
        return new Impersonate(this);
      }

      /// <summary>
      /// Uses the batch-then-interactive order of Login and builds the Profile directly, so a
      /// profile that failed to load is still returned, with Loaded false.
      /// </summary>
      public Profile LoadProfile()
      {
        WindowsIdentity wid = Login();
        if (wid == null)
        {
          return null;
        }
        return new Profile(wid);
      }

      public static WindowsIdentity Login(string strDomain, string strUser, string strPassword)
      {
        Identity id = new Identity(strDomain, strUser, strPassword);
        return id.Login();
      }

      public static WindowsIdentity Login(string strUser, string strPassword)
      {
        Identity id = new Identity(strUser, strPassword);
        return id.Login();
      }

      public static WindowsIdentity Login(string strLogin, string strPassword, bool bAddDefaultDomain)
      {
        Identity id = new Identity(strLogin, strPassword, bAddDefaultDomain);
        return id.Login();
      }

    }

    /// <summary>
    /// Any exception, or a logon that yields no identity, counts as not authenticated; the identity
    /// is disposed before returning.
    /// </summary>
    public static bool Authenticate(Identity id)
    {
      try
      {
        using (WindowsIdentity wid = id.Login())
        {
          return 
            (wid == null) ? false :
            (wid.IsAuthenticated);
        }
      }
      catch 
      {
        return false;
      }
    }

    /// <summary>
    /// Returns null, with identity left null or set, when any step fails; on success the caller
    /// must Undo the returned context to end the impersonation.
    /// </summary>
    public static WindowsImpersonationContext 
      Impersonate(string strDomain, string strUser, string strPassword, 
                  out WindowsIdentity identity)
    {
      IntPtr source = IntPtr.Zero;
      IntPtr target = IntPtr.Zero;
      WindowsImpersonationContext ctx = null;
      identity = null;

      // Drops any current impersonation first, so the logon is made under the process's own
      // account.
      if (UserAccount.Win32.RevertToSelf())
      {
        if (UserAccount.Win32.LogonUser(
              strUser, strDomain, strPassword,
              (int)UserAccount.Identity.LogonType.LOGON32_LOGON_INTERACTIVE,
              (int)UserAccount.Identity.ProviderType.LOGON32_PROVIDER_WINNT40, 
              ref source))
        {
          // The logon token is duplicated with level 2 before a WindowsIdentity is built on it and
          // impersonated.
          if (UserAccount.Win32.DuplicateToken(source, 2, ref target))
          {
            identity = new WindowsIdentity(target);
            ctx = identity.Impersonate();
          }
        }
      }

      // Both raw handles are closed whether or not impersonation succeeded; the WindowsIdentity
      // works on its own duplicate.
      if (source != IntPtr.Zero) { UserAccount.Win32.CloseHandle(source); }
      if (target != IntPtr.Zero) { UserAccount.Win32.CloseHandle(target); }

      return ctx;
    }

    public static bool Authenticate(string strDomain, string strUser, string strPassword)
    {
      return Authenticate(new Identity(strDomain, strUser, strPassword));
    }

    /// <summary>
    /// Compares translated account names case-insensitively, so strGroupName must be in the
    /// "DOMAIN\Group" form that NTAccount gives; groups that cannot be translated are skipped, and
    /// a null identity is never authorized.
    /// </summary>
    static public bool Authorize(WindowsIdentity wi, string strGroupName)
    {
      if (wi != null)
      {
        if (wi.Groups.Count > 0)
        {
          strGroupName = strGroupName.ToUpper();
          IdentityReferenceCollection groups = wi.Groups;
          foreach (IdentityReference ir in groups)
          {
            try
            {
              NTAccount nta = (NTAccount)ir.Translate(typeof(NTAccount));
              if (nta.Value.ToUpper() == strGroupName)
              {
                return true;
              }
            }
            catch(Exception) { }
          }
        }
        return false;
      }
      return false;
    }

    /// <summary>
    /// Loads the profile of the account the process is currently running as.
    /// </summary>
    public static Profile LoadProfile()
    {
      return LoadProfile(WindowsIdentity.GetCurrent());
    }

    public static Profile LoadProfile(Identity id)
    {
      WindowsIdentity wid = id.Login();
      if (wid == null)
      {
        return null;
      }
      return LoadProfile(wid);
    }

    /// <summary>
    /// Unlike Identity.LoadProfile, a profile that failed to load is disposed and null is returned,
    /// so a non-null result is always loaded.
    /// </summary>
    public static Profile LoadProfile(WindowsIdentity wid)
    {
      Profile profile = new Profile(wid);
      if (profile.Loaded)
      {
        return profile;
      }
      profile.Dispose();
      return null;
    }

    public static Profile LoadProfile(IntPtr token)
    {
      return LoadProfile(new WindowsIdentity(token));
    }

    /// <summary>
    /// Owns a loaded user profile; Loaded tells whether loading worked, and Dispose must be called
    /// to unload it.
    /// </summary>
    public class Profile : IDisposable
    {
      IntPtr m_Profile;
      IntPtr m_Token;

      internal Profile(IntPtr token)
        : this(new WindowsIdentity(token)) { }

      internal Profile(WindowsIdentity wid)
      {
        Load(wid);
      }

      void Load(WindowsIdentity wid)
      {
        string userPath = wid.Name;
        string[] names = userPath.Split("\\".ToCharArray());
        UserAccount.Win32.PROFILEINFO pi;

        pi = new UserAccount.Win32.PROFILEINFO();
        // LoadUserProfile requires dwSize to hold the marshalled size of the structure.
        pi.dwSize = (uint)Marshal.SizeOf(pi);
        pi.lpServerName = names[0];
        pi.lpUserName = names[1];

        if (!UserAccount.Win32.LoadUserProfile(wid.Token, ref pi))
        {
          Win32Exception exc = new Win32Exception(Marshal.GetLastWin32Error());
          return;
        }

        m_Profile = pi.hHandle;
        // Kept because UnloadUserProfile needs the same token that loaded the profile.
        m_Token = wid.Token;
      }

      public bool Loaded
      {
        get
        {
          return (m_Profile != IntPtr.Zero);
        }
      }

      public IntPtr Token
      {
        get
        {
          return m_Token;
        }
      }

      /// <summary>
      /// Unloads only a loaded profile and then clears the handle, so calling Dispose again does
      /// nothing.
      /// </summary>
      public void Dispose()
      {
        if (m_Profile != IntPtr.Zero)
        {
          if (!UserAccount.Win32.UnloadUserProfile(m_Token, m_Profile))
          {
            Win32Exception exc = new Win32Exception(Marshal.GetLastWin32Error());
          }
          m_Profile = IntPtr.Zero;
        }
      }
    }


    /// <summary>
    /// Holds either one NetworkCredential or, once any Add overload runs, a CredentialCache that
    /// takes precedence over it.
    /// </summary>
    public class RequestCredential
    {
      public ICredentials Credentials
      {
        // Returns the cache when one exists, otherwise the single credential, which starts as the
        // process's default network credentials.
        get
        {
          if (m_Cache != null)
          {
            return m_Cache;
          }
          return m_Cred;
        }
      }

      public static ICredentials Default
      {
        get
        {
          return CredentialCache.DefaultNetworkCredentials;
        }
      }

      private NetworkCredential m_Cred = CredentialCache.DefaultNetworkCredentials;
      private CredentialCache m_Cache = null;

      public RequestCredential()
      {
        SetCredential();
      }
      public RequestCredential(Identity id)
      {
        SetCredential(id);
      }
      public RequestCredential(NetworkCredential cred)
      {
        SetCredential(cred);
      }
      public RequestCredential(IntPtr token)
      {
        SetCredential(token);
      }
      public RequestCredential(WindowsIdentity wid)
      {
        SetCredential(wid);
      }

      public void SetCredential()
      {
        SetCredential(CredentialCache.DefaultNetworkCredentials);
      }
      public void SetCredential(Identity id)
      {
        SetCredential(id.Credential);
      }
      public void SetCredential(IntPtr token)
      {
        SetCredential(new WindowsIdentity(token));
      }
      /// <summary>
      /// Takes the default network credentials while an Impersonate scope for wid is open, so they
      /// are read under that identity.
      /// </summary>
      public void SetCredential(WindowsIdentity wid)
      {
        using (new Impersonate(wid))
        {
          SetCredential();
        }
      }
      /// <summary>
      /// Setting a single credential discards any cache built by Add, so Credentials returns this
      /// credential from now on.
      /// </summary>
      public void SetCredential(NetworkCredential cred)
      {
        m_Cache = null;
        m_Cred = cred;
      }

      public RequestCredential(string strURL) :
        this(strURL, CredentialCache.DefaultNetworkCredentials) { }
      public RequestCredential(string strURL, Identity id) :
        this(strURL, id.Credential) { }
      public RequestCredential(string strURL, NetworkCredential cred) :
        this(new Uri(strURL), cred) { }
      /// <summary>
      /// These URL constructors build only the cache; the single credential keeps its default value
      /// but is hidden by the cache.
      /// </summary>
      public RequestCredential(Uri uri, NetworkCredential cred)
      {
        Add(uri, cred);
      }

      public RequestCredential(Uri uri, string authType, NetworkCredential cred)
      {
        Add(uri, authType, cred);
      }

      public void Add(string strURL)
      {
        Add(strURL, CredentialCache.DefaultNetworkCredentials);
      }
      public void Add(string strURL, Identity id)
      {
        Add(strURL, id.Credential);
      }
      public void Add(string strURL, NetworkCredential cred)
      {
        Add(new Uri(strURL), cred);
      }
      /// <summary>
      /// Registers the same credential for every scheme in the list, so the request can answer
      /// whichever of them the server asks for.
      /// </summary>
      public void Add(Uri uri, NetworkCredential cred)
      {
        string[] auths = new string[]
        {
          "NTLM", "Digest", "Kerberos", "Negotiate", "Basic"
        };
        if (m_Cache == null)
        {
          m_Cache = new CredentialCache();
        }
        foreach (string auth in auths)
        {
          // CredentialCache.Add throws when the URI and scheme are already present, so the old
          // entry is removed first and re-adding replaces it; removing an absent entry does
          // nothing.
          m_Cache.Remove(uri, auth);
          m_Cache.Add(uri, auth, cred);
        }
      }

      /// <summary>
      /// Single-scheme form of the same replace-then-add step.
      /// </summary>
      public void Add(Uri uri, string authType, System.Net.NetworkCredential cred)
      {
        if (m_Cache == null)
        {
          m_Cache = new CredentialCache();
        }
        m_Cache.Remove(uri, authType);
        m_Cache.Add(uri, authType, cred);
      }


    } //RequestCredential
  } // UserAccount
}
