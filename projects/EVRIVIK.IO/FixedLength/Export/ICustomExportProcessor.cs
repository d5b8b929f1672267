using EVRIVIK.Common;
using static EVRIVIK.IO.FixedLength.Export.MetaData;
using EVRIVIK.IO.FixedLength.Export;
using static EVRIVIK.IO.FixedLength.Export.Engine;
using System.Data;
namespace EVRIVIK.IO.FixedLength.Export
{
    /// <summary>
    /// Interface allowing custom C# code transform a column within a DataRow
    /// </summary>
    public interface ICustomExportProcessor
    {
        /// <summary>
        /// Override this method to perform post processing on the column just added, 
        /// before rendering the template.
        /// </summary>
        /// <param name="dr">The current data source row</param>
        /// <param name="ra">The render adapter</param>
        /// <param name="column">The definition of the column</param>
        void TransformData(DataRow dr, RenderAdapter ra, Field column);
    }
}
