/*
 * Holds the Zoho OAuth settings as named attributes in the base DAConnectionInfo indexer. That
 * lets them be filled from the UI constructors or rebuilt from a stored connection string by the
 * memento constructor. Validate requires a client ID, a client secret and a permanent token.
 * Credentials packs the same five values into an engine Credentials object.
 */
using DaltaLio.DL.DataAccess;
using EVRIVIK.Common;

namespace DaltaLio.DL.Zoho.DataAccess
{
   public class ZohoConnectionInfo : DAConnectionInfo
   {
      #region Data Members
      /// <summary>
      /// These keys name each value in the base attribute store, so renaming one makes values saved
      /// under the old key unreadable.
      /// </summary>
      const string AttrAPIName = "Name";
      const string AttrRedirectUrl = "Url";
      const string AttrClientID = "ClientID";
      const string AttrClientSecret = "ClientSecret";
      const string AttrPermanentToken = "Token";
      #endregion
      #region Properties
      public string APIName
      {
         get { return this[AttrAPIName]; }
         set { this[AttrAPIName] = value; }
      }
      public string RedirectUrl
      {
         get { return this[AttrRedirectUrl]; }
         set { this[AttrRedirectUrl] = value; }
      }
      public string ClientID
      {
         get { return this[AttrClientID]; }
         set { this[AttrClientID] = value; }
      }
      public string ClientSecret
      {
         get { return this[AttrClientSecret]; }
         set { this[AttrClientSecret] = value; }
      }
      public string PermanentToken
      {
         get { return this[AttrPermanentToken]; }
         set { this[AttrPermanentToken] = value; }
      }
      #endregion
      #region Constructors and Destructor
      /// <summary>
      /// Starts with an empty attribute store; the properties are filled later through their
      /// setters.
      /// </summary>
      internal ZohoConnectionInfo()
         : base()
      {
      }
      // Through UI
      internal ZohoConnectionInfo(string name, string url, string clientID, string clientSecret)
         : this()
      {
         // Each assignment goes through the property setter into the attribute store, not into a
         // field.
         APIName = name;
         RedirectUrl = url;
         ClientID = clientID;
         ClientSecret = clientSecret;
      }
      // Through UI
      internal ZohoConnectionInfo(string name, string url, string clientID, string clientSecret, string token)
         : this(name, url, clientID, clientSecret)
      {
         // The five-argument form runs the four-argument constructor first, then adds the token.
         PermanentToken = token;
      }
      // Through Memento
      internal ZohoConnectionInfo(string strConnectionString)
         : base(strConnectionString)
      {
      }
      #endregion
      #region Overrrides
      /// <summary>
      /// The base checks run first, then client ID, secret and token in that order, and only the
      /// first failure's message is returned. APIName and RedirectUrl are never checked, so an
      /// empty value for either still passes.
      /// </summary>
      public override bool Validate(ref string strErrorInfo)
      {
         if (!base.Validate(ref strErrorInfo)) return false;
         if (ClientID.IsNullOrEmpty())
         {
            strErrorInfo = "Client ID is required";
            return false;
         }
         if (ClientSecret.IsNullOrEmpty())
         {
            strErrorInfo = "Client Secret is required";
            return false;
         }
         if (PermanentToken.IsNullOrEmpty())
         {
            strErrorInfo = "Permanent Token Must be obtained";
            return false;
         }
         return true;
      }
      #endregion
      #region Properties
      /// <summary>
      /// A new Credentials object is built on every read, so changes made to the returned object
      /// never flow back into the attributes.
      /// </summary>
      public Engine.API.Credentials Credentials
      {
         get { return new Engine.API.Credentials
         {
            Name = APIName,
            ClientID = ClientID,
            ClientSecret = ClientSecret,
            RedirectUrl = RedirectUrl,
            PermanentToken = PermanentToken
         }; }
      }
      #endregion
   }
}
