/*
 * Models routines read by DB: SP holds a routine's schema, name, owning DB and text, which is
 * loaded lazily. Sprocs wraps a list of SP with lookup by exact name. CompareArgs and ProgressArgs
 * are plain data carriers.
 */
using System;
using System.Collections.Generic;
using SQLSprocCompareLibrary.Database;

namespace SQLSprocCompareLibrary
{
    public class SP
    {
        public enum ProcedureType
        {
            Unchanged,
            New,
            Changed,
            Removed
        }

        /// <summary>
        /// The procedure's text, written by DB.GetProcedureCode; null until it has been loaded.
        /// </summary>
        public string code;

        public string Schema { get; set; }
        public string Name { get; set; }
        public DB Database { get; set; }
        /// <summary>
        /// Set by ProcedureComparer on a Changed result to the matching procedure from the second
        /// collection.
        /// </summary>
        public SP OldSproc { get; set; }
        public ProcedureType Type { get; set; }

        /// <summary>
        /// Loads the text from Database the first time it is read, since GetProcedures loads
        /// names only.
        /// </summary>
        public string Code
        {
            get
            {
                // Loads only once, because GetProcedureCode sets code to "" before querying.
                // Without a Database the getter returns null.
                if (code == null && Database != null)
                {
                    Database.GetProcedureCode(this);
                }
                return code;
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class Sprocs
    {
        public List<SP> List;

        public Sprocs()
        {
            this.List = new List<SP>();
        }

        /// <summary>
        /// Returns the first SP whose Name equals procName with case-sensitive ordinal comparison,
        /// or null when none matches.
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
