/*
 * Holds one keyword and its related keywords in plain read-write properties.
 */
namespace KeywordInquirer
{
    public class KeyWordInfo
    {
        private string keyWord;
        private string[] relatedKeyWords;

        public string KeyWord
        {
            get { return keyWord; }
            set { keyWord = value; }
        }

        /// <summary>
        /// Stores and returns the caller's array reference itself, and stays null until set.
        /// </summary>
        public string[] RelatedKeyWords
        {
            get { return relatedKeyWords; }
            set { relatedKeyWords = value; }
        }

        public KeyWordInfo()
        {
        }
    }
}
