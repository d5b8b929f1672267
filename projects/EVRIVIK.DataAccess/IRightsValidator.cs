/*
 * Decides whether a button, given by its ID, is visible for a given row.
 */
using System.Data;

namespace EVRIVIK.DataAccess
{
    public interface IRightsValidator<in T> where T : DataRow
    {
        bool ValidateVisiblityRights(string buttonId, T row);
    }
}
