/*
 * Compares the stored procedures of two databases and reports each difference through events.
 * Compare reads both procedure lists, then walks the target list to mark each procedure as new or
 * changed, and walks the source list to mark procedures missing from the target as removed. A
 * progress event is raised once per procedure in each list. BeginCompareProcedures runs Compare
 * asynchronously and EndCompareProcedures waits for it. Exceptions inside Compare are turned into
 * an error event instead of being thrown.
 */
using System;
using System.Collections.Generic;
using SQLSprocCompareLibrary.Database;
namespace SQLSprocCompareLibrary
{
    public class ProcedureComparerManager
    {
        public DB SourceDB { get; set; }
        public DB TargetDB { get; set; }
        public ProcedureComparerManager()
        {
            SourceDB = new DB();
            TargetDB = new DB();
        }
        #region Callbacks
        public event EventHandler<CompareArgs<ProgressArgs<object>>> OnCompareProgress;
        public event EventHandler<ItemArgs<string>> OnCompareStarted;
        public event EventHandler<ItemArgs<SP>> OnNewProcedure;
        public event EventHandler<ItemArgs<SP>> OnChangedProcedure;
        public event EventHandler<ItemArgs<SP>> OnRemovedProcedure;
        public event EventHandler<ItemArgs<object>> OnCompareError;
        public event EventHandler<ItemArgs<string>> OnCompareEnded;
        /// <summary>
        /// Each raise helper checks for subscribers first, because invoking an event with no
        /// handlers would throw a NullReferenceException.
        /// </summary>
        private void CompareStarted(object sender, ItemArgs<string> arg)
        {
            if (OnCompareStarted != null)
            {
                OnCompareStarted(sender, arg);
            }
        }
        private void CompareProgress(object sender, CompareArgs<ProgressArgs<object>> arg)
        {
            if (OnCompareProgress != null)
            {
                OnCompareProgress(sender, arg);
            }
        }
        private void NewProcedure(object sender, ItemArgs<SP> arg)
        {
            if (OnNewProcedure != null)
            {
                OnNewProcedure(sender, arg);
            }
        }

        private void ChangedProcedure(object sender, ItemArgs<SP> arg)
        {
            if (OnChangedProcedure != null)
            {
                OnChangedProcedure(sender, arg);
            }
        }
        private void RemovedProcedure(object sender, ItemArgs<SP> arg)
        {
            if (OnRemovedProcedure != null)
            {
                OnRemovedProcedure(sender, arg);
            }
        }
        private void CompareError(object sender, ItemArgs<object> arg)
        {
            if (OnCompareError != null)
            {
                OnCompareError(sender, arg);
            }
        }
        private void CompareEnded(object sender, ItemArgs<string> arg)
        {
            if (OnCompareEnded != null)
            {
                OnCompareEnded(sender, arg);
            }
        }
        #endregion Callbacks
        public IAsyncResult BeginCompareProcedures(AsyncCallback callback, Object state)
        {
            DelegateCompareProcedures deg;
            deg = new DelegateCompareProcedures(Compare);
            // Runs Compare on a delegate; the callback fires when it finishes and receives the
            // state object.
            return deg.BeginInvoke(callback, state);
        }
        // Blocking end.  The thread will block until the process is finished.
        public void EndCompareProcedures(IAsyncResult asyncResult)
        {
            // This cast only works for the IAsyncResult returned by BeginCompareProcedures, since
            // the delegate is recovered from it.
            System.Runtime.Remoting.Messaging.AsyncResult
               asyncLoadResult = (System.Runtime.Remoting.Messaging.AsyncResult)asyncResult;
            DelegateCompareProcedures deg =
               (DelegateCompareProcedures)asyncLoadResult.AsyncDelegate;

            // Invoke EndInvoke after the thread has finished.
            deg.EndInvoke(asyncResult);
        }
        public delegate void DelegateCompareProcedures();
        public void Compare()
        {
            try
            {
                int iNewSP = 0;
                int iRemovedSP = 0;
                int iChangedSP = 0;
                int iNoChangeSP = 0;
                DateTime StartTime = DateTime.Now;
                CompareStarted(this, new ItemArgs<string>("Compare Started"));
                Sprocs SourceSPs = SourceDB.GetProcedures();
                Sprocs TargetSPs = TargetDB.GetProcedures();
                // One progress step is taken per procedure in each pass, so the total is the sum
                // of both lists. For example, source {A,B} and target {B,C} give MaxValue 4, with
                // Value running from 1 to 4.
                int MaxValue = SourceSPs.List.Count + TargetSPs.List.Count;
                int CurrentValue = 0;
                ProcedureComparer compare = new ProcedureComparer();
                // An initial report with Value 0 lets subscribers set up their progress range
                // before any procedure is processed.
                ProgressArgs<object> progress = new ProgressArgs<object>
                {
                    item = "",
                    MaxValue = MaxValue,
                    MinValue = 0,
                    Value = CurrentValue
                };
                CompareProgress(this, new CompareArgs<ProgressArgs<object>>(progress));

                foreach (SP TargetSP in TargetSPs.List)
                {
                    progress = new ProgressArgs<object>
                    {
                        item = TargetDB.ConInfo.DatabaseName + "." + TargetSP.Name,
                        MaxValue = MaxValue,
                        MinValue = 0,
                        Value = (++CurrentValue)
                    };
                    CompareProgress(this, new CompareArgs<ProgressArgs<object>>(progress));
                    // Procedures are paired only by name. A target procedure with no source match
                    // is new, such as C in the example.
                    SP SourceSP = SourceSPs.FindProcedureByName(TargetSP.Name);
                    if (SourceSP == null)
                    {
                        // The Type and OldSproc values are written onto the listed SP object
                        // itself, and that same object is handed to subscribers.
                        TargetSP.Type = SP.ProcedureType.New;
                        NewProcedure(this, new ItemArgs<SP>(TargetSP));
                        iNewSP++;
                    }
                    else if (compare.ProcedureChanged(SourceSP, TargetSP) == true)
                    {
                        TargetSP.Type = SP.ProcedureType.Changed;
                        // Gives subscribers of OnChangedProcedure the source version, so they can
                        // show both definitions side by side.
                        TargetSP.OldSproc = SourceSP;
                        ChangedProcedure(this, new ItemArgs<SP>(TargetSP));
                        iChangedSP++;
                    }
                    else
                    {
                        // Counted only for the summary text; unchanged procedures raise no event.
                        iNoChangeSP++;
                    }
                }
                // This pass only looks for removals, because every procedure present in both lists
                // was already classified in the first pass. In the example, A is reported as
                // removed.
                foreach (SP SourceSP in SourceSPs.List)
                {
                    progress = new ProgressArgs<object>
                    {
                        item = SourceDB.ConInfo.DatabaseName + "." + SourceSP.Name,
                        MaxValue = MaxValue,
                        MinValue = 0,
                        Value = (++CurrentValue)
                    };
                    CompareProgress(this, new CompareArgs<ProgressArgs<object>>(progress));
                    SP TargetSP = TargetSPs.FindProcedureByName(SourceSP.Name);
                    if (TargetSP == null)
                    {
                        SourceSP.Type = SP.ProcedureType.Removed;
                        RemovedProcedure(this, new ItemArgs<SP>(SourceSP));
                        iRemovedSP++;
                    }
                }
                // Duration() keeps the elapsed time non-negative even if the clock moves backwards
                // during the run.
                TimeSpan CompareTime = (DateTime.Now - StartTime);
                // Raised only when both passes finish. An exception, including one thrown by a
                // subscriber of an earlier event, skips this and goes to the catch.
                CompareEnded(this, new ItemArgs<string>("Result: " + iNewSP.ToString() + " new, "
                    + iChangedSP.ToString() + " chg, " + iRemovedSP.ToString() + " rmv, "
                    + iNoChangeSP.ToString() + " nochg, done in " + CompareTime.Duration().ToString()));
            }
            catch (Exception x)
            {
                // Exceptions thrown by error handlers are swallowed here, so Compare never
                // propagates an exception to its caller or to EndCompareProcedures.
                try
                {
                    CompareError(this, new ItemArgs<object>(x));
                }
                catch
                {
                }
            }
        }
    }
}
