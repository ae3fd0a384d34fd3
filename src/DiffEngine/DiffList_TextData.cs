/*
 * Splits text on "\n" into lines for IDiffList. For example, "a\nb\n" gives three items, the last
 * one empty, and any "\r" stays at the end of its line.
 */
using System;

namespace SQLSprocCompareLibrary.DiffEngine
{
    public class DiffList_TextData : IDiffList
    {
        private string[] _lines;

        public DiffList_TextData(string charData)
        {
            _lines = charData.Split(new string[] { "\n" }, StringSplitOptions.None);
        }

        #region Implementation of IDiffList

        public int Count()
        {
            return _lines.Length;
        }

        public IComparable GetByIndex(int index)
        {
            return _lines[index];
        }

        #endregion
    }
}
