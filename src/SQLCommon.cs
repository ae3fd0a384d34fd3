using System;
using System.Collections.Generic;

namespace SQLSprocCompareLibrary
{
    public class Sprocs
    {
        public List<SP> List;

        public Sprocs()
        {
            this.List = new List<SP>();
        }

        /// <summary>
        /// Linear search using exact, case-sensitive string equality. Returns the first match or
        /// null; a null name matches procedures whose Name is null.
        /// </summary>
        public SP FindProcedureByName(string procName)
        {
            return this.List.Find(
              delegate(SP procedure)
              {
                  return procedure.Name == procName;
              }
            );
        }
    }

    public class CompareArgs<T> : System.EventArgs
    {
        public T Item;

        public CompareArgs(T item)
        {
            Item = item;
        }
    }

    

    public class ProgressArgs<T>
    {
        public T item;
        public int MinValue;
        public int MaxValue;
        public int Value;
    }
}
