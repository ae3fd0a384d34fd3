using System;
using System.Collections.Generic;

namespace SQLSprocCompareLibrary
{
    public class ProcedureComparer
    {
        /// <summary>
        /// Unchanged, Changed and Removed walk the first collection; New walks the second. The
        /// returned items are the same objects as in the inputs.
        /// </summary>
        public Sprocs GetProcedures(Sprocs procedureCollection1, Sprocs procedureCollection2, SP.ProcedureType procedureType)
        {
            Sprocs procedureCollection = new Sprocs();
            SP procedure2;

            switch (procedureType)
            {

                case SP.ProcedureType.Unchanged:
                    foreach (SP procedure in procedureCollection1.List)
                    {
                        // Names are matched exactly and case-sensitively; with duplicate names
                        // only the first match is used.
                        procedure2 = procedureCollection2.FindProcedureByName(procedure.Name);

                        // If the procedure is unchanged add it
                        if (procedure2 != null && ProcedureNoChange(procedure, procedure2))
                        {
                            procedureCollection.List.Add(procedure);
                        }
                    }
                    break;

                case SP.ProcedureType.New:
                    foreach (SP procedure in procedureCollection2.List)
                    {
                        // NEW PROCEDURES: Next, we'll search for new procedures in the second database.
                        if (ProcedureNew(procedureCollection1, procedure))
                        {
                            procedureCollection.List.Add(procedure);
                        }
                    }
                    break;

                case SP.ProcedureType.Changed:
                    // CHANGED PROCEDURES: First, we'll search changed procedures by searching through all procedures in the first database
                    foreach (SP procedure in procedureCollection1.List)
                    {
                        // We'll look for the same procedure in the second database.
                        procedure2 = procedureCollection2.FindProcedureByName(procedure.Name);

                        // If the procedure has changed add it, together with its counterpart
                        if (procedure2 != null && ProcedureChanged(procedure, procedure2))
                        {
                            // This sets a property on the first collection's object itself, so it
                            // stays set after the call, even when the result is discarded.
                            procedure.OldSproc = procedure2;
                            procedureCollection.List.Add(procedure);
                        }
                    }
                    break;

                case SP.ProcedureType.Removed:
                    foreach (SP procedure in procedureCollection1.List)
                    {
                        // REMOVED PROCEDURES: Lastly, we'll search for removed procedures in the first database
                        if (ProcedureRemoved(procedureCollection2, procedure))
                        {                            
                            procedureCollection.List.Add(procedure);
                        }
                    }
                    break;
            }

            return procedureCollection;
        }


        /// <summary>Check if a stored procedure is unchanged.</summary>
        /// <param name="x">Item X.</param>
        /// <param name="y">Item Y.</param>
        /// <returns>True if items are the same, otherwise false.</returns>
        public bool ProcedureNoChange(SP x, SP y)
        {
            // The code compare is exact, so case and inner whitespace count as changes. It throws
            // if x.Code is null.
            if (x.Name == y.Name && x.Code.Equals(y.Code))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A procedure counts as removed when its name from the first database has no match in the
        /// second.
        /// </summary>
        private bool ProcedureRemoved(Sprocs procedureCollection, SP procedure)
        {
            if (procedureCollection.FindProcedureByName(procedure.Name) != null)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// A procedure counts as new when its name from the second database has no match in the
        /// first.
        /// </summary>
        private bool ProcedureNew(Sprocs procedureCollection, SP procedure)
        {
            if (procedureCollection.FindProcedureByName(procedure.Name) != null)
            {
                return false;
            }
            return true;
        }

        /// <summary>Check if a stored procedure has changed.</summary>
        /// <param name="x">Item X.</param>
        /// <param name="y">Item Y.</param>
        /// <returns>True if items are different, otherwise false.</returns>
        public bool ProcedureChanged(SP x, SP y)
        {
            // This is the exact complement of ProcedureNoChange, so each name found in both
            // databases lands in either Unchanged or Changed, never both.
            return !ProcedureNoChange(x, y);
        }
    }
}
