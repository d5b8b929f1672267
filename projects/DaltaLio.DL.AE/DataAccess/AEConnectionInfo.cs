/*
 * Keeps the API connection settings in the base class's keyed parameters: the API key is read and
 * written under APIKey, while the developer key is a fixed value. Every parameter is marked as
 * needing encryption, and validation adds a check that an API key is present.
 */
using EVRIVIK.Common;
using EVRIVIK.DataAccess;

using DaltaLio.DL;
using DaltaLio.DL.DataAccess;

using DaltaLio.DL.AE.API;

namespace DaltaLio.DL.AE.DataAccess
{
	public class AEConnectionInfo : DAConnectionInfo
	{
		private const string AttrAPIKey = "APIKey";
		private const string AttrDevKey = "DevKey";

		public string APIKey
		{
			get
			{
				return this[AttrAPIKey];
			}
			set
			{
				this[AttrAPIKey] = value;
			}
		}

        public string DevKey
        {
            get
            {
                return "YOUR_DEVELOPER_KEY";
            }
        }

        protected override bool EncryptionRequired(string param)
        {
            return true;
        }

		internal AEConnectionInfo()
		{
		}

		/// <summary>
		/// justParam only sets this overload apart from the connection-string constructor.
		/// </summary>
		internal AEConnectionInfo(string strAPIKey, bool justParam /* not used */)
		{
			APIKey = strAPIKey;
		}


		internal AEConnectionInfo(string strConnectionString)
			: base(strConnectionString)
		{

		}


		public override bool Validate(ref string strErrorInfo)
		{
			if (! base.Validate(ref strErrorInfo))
				return false;

			// Runs only after the base checks pass, so their error text takes precedence over the
			// missing-key message.
			if (APIKey.IsNullOrEmpty())
			{
				strErrorInfo = "API Key is missing.";
				return false;
			}

			return true;
		}
	}
}
