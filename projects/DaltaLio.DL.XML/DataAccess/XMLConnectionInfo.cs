/*
 * Holds the XML provider's connection settings, stores the file name under the FileName key of the
 * connection string, and rejects settings whose file name is empty.
 */
using DaltaLio.DL.DataAccess;

namespace DaltaLio.DL.XML.DataAccess
{
	public class XMLConnectionInfo : DAConnectionInfo
	{
		private const string	AttrFileName	= "FileName";

		public XMLConnectionInfo()
			: base()
		{
		}

		public XMLConnectionInfo(string strConnectionString)
			: base(strConnectionString)
		{
		}

		public string FileName
		{
			get
			{
				return this[AttrFileName];
			}
			set
			{
				this[AttrFileName] = value;
			}
		}

		public override bool Validate(ref string strErrorInfo)
		{
			if (!base.Validate(ref strErrorInfo))
				return false;

			// This check runs only after base validation passes.
			if (FileName.Length==0)
			{
				strErrorInfo="File name is missing.";
				return false;
			}

			return true;
		}
	}
}
