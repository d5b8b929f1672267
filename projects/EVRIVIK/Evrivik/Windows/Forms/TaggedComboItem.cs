/*
 * Pairs a display string with any object, so a combo box can show text while the program keeps a
 * related value for each entry.
 */
namespace Evrivik.Windows.Forms
{
    /// <summary>
    /// Represents a combo box item and an associated tag.
    /// </summary>
    public class TaggedComboItem
    {
        #region Fields
        /// <summary>
        /// Defaults to an empty string, so an item built without text shows blank rather than null.
        /// </summary>
        private string _text = "";
        private object _tag;
        #endregion

        #region Constructors
        public TaggedComboItem()
        {
        }

        public TaggedComboItem(string text)
        {
            _text = text;
        }

        public TaggedComboItem(string text, object tag)
        {
            _text = text;
            _tag = tag;
        }
        #endregion

        #region Properties
        public string Text
        {
            get { return _text; }
            set { _text = value; }
        }

        public object Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// A ComboBox with no DisplayMember shows each item through ToString, so this is the text
        /// the user sees.
        /// </summary>
        public override string ToString()
        {
            return _text;
        }
        #endregion
    }
}
