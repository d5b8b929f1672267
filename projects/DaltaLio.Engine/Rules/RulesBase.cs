/*
 * Defines the enums that table and field mapping rules use. Mapping XML stores their members by
 * name, so renaming a member changes what saved files must contain. The DisplayName attributes
 * give readable labels where needed, such as the MergeSource_Report element written for each field
 * rule.
 */
using DaltaLio.DL.DataAccess;
using EVRIVIK.Reflection;
using DL = DaltaLio.DL;

namespace DaltaLio.Engine.Rules
{
    #region Enums
    [EnumElement.UseDisplayName]
    public enum UpdateFieldRule 
    { 
        [EnumElement.DisplayName("All fields are updateable")] UpdateAlways,
        [EnumElement.DisplayName("Only blank fields are updateable")] UpdateIfBlank,
        [EnumElement.DisplayName("Only fields with data are updateable")] UpdateIfNotBlank 
    }
    public enum TargetDuplicateAction { FirstWins, LastWins }
    public enum BadConversionAction { SkipRecord, SkipField }
    public enum FoundMergeAction { Update, Skip, Add, Delete }
    public enum NotFoundMergeAction { Add, Skip }
    [EnumElement.UseDisplayName]
    public enum MergeSource { 
        [EnumElement.DisplayName("Source Table Column")] SourceColumn, 
        [EnumElement.DisplayName("Constant Value")] Constant 
    }
    #endregion
}
