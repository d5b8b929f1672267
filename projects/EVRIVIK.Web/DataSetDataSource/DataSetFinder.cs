/*
 * Wraps a name string and trims it when constructed; DataSetType is a serializable name that uses
 * its own type converter.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using EVRIVIK.Common;

namespace EVRIVIK.Web.DataSetDataSource
{
	public class NameValue
	{
		public NameValue(string name)
		{
			// Only the constructor trims: a null name throws here, and later sets through Name are
			// stored as given.
			m_NameValue = name.Trim();
		}

		private string m_NameValue;
		public string Name { get { return m_NameValue; } set { m_NameValue = value; } }
	}


	[TypeConverter(typeof(DataSetTypeTypeConverter))]
	[Serializable]
	public class DataSetType : NameValue
	{
		public DataSetType(string datasetType) : base(datasetType) { }

	}

}
