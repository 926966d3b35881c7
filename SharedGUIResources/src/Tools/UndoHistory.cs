/*
 * Keeps bounded undo and redo histories of property changes, which are replayed by reflection, and
 * of named actions, which are replayed through a caller-supplied callback. Callers record each
 * change after making it. Undo and Redo move the newest entry between the two newest-first lists
 * and replay it. StartTransaction and EndTransaction group the changes recorded between them into
 * one step. While a replay runs, recording is ignored, so setters that report their own changes
 * add no entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SharedGUIResources.Tools
{
    public class UndoHistory: IDisposable
    {
        /// <summary>
        /// Receives the recorded action name and arguments when an Action entry is replayed; redo
        /// is false on undo and true on redo.
        /// </summary>
        public delegate void UndoActionHandler(string actionName, object args, bool redo);

        public enum UndoAction
        {
            Property,
            Action,
            Transaction
        }

        /// <summary>
        /// One history entry. Property entries keep the object in Target and the property name in
        /// PropertyName. Action entries keep the name in PropertyName and the arguments in
        /// NewValue. Transaction entries keep their list of entries in Target.
        /// </summary>
        private class ModifyAction
        {
            public UndoAction ActionType;
            public object Target;
            public string PropertyName;
            public object OldValue;
            public object NewValue;
        }

        /// <summary>
        /// Maximum number of undo entries kept outside a transaction; with the default of 5,
        /// recording a sixth change drops the oldest.
        /// </summary>
        private readonly int _historyDepth;

        private LinkedList<ModifyAction> _undo;
        private LinkedList<ModifyAction> _redo;
        private UndoActionHandler _callback;

        /// <summary>
        /// Holds the outer undo list while a transaction collects its changes in a fresh _undo.
        /// </summary>
        private LinkedList<ModifyAction> _transactionCache;
        private bool _inTransaction;
        /// <summary>
        /// Set while Undo or Redo replays an entry; both Add methods return early while it is set.
        /// </summary>
        private bool _inOperation;

        public UndoHistory(UndoActionHandler callback,int maxHistoryDepth = 5)
        {
            _callback = callback;
            _historyDepth = maxHistoryDepth;
            _inOperation = false;
                
            _undo = new LinkedList<ModifyAction>();
            _redo = new LinkedList<ModifyAction>();
        }

        ~UndoHistory()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only drops the callback; the finalizer passes false, so nothing happens there.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (disposing)
            {
                _callback = null;
            }
        }

        /// <summary>
        /// Returns false when a transaction is already open, so groups do not nest and the open
        /// group keeps collecting.
        /// </summary>
        public bool StartTransaction()
        {
            if (!_inTransaction)
            {
                _inTransaction = true;
                _transactionCache = _undo;
                _undo = new LinkedList<ModifyAction>();
                return true;
            }

            return false;
        }

        public bool EndTransaction()
        {
            if (_inTransaction)
            {
                // The group goes in as a single Transaction entry whose Target is the list of its
                // changes, newest first. Only this step counts against the depth limit. A group
                // with no changes leaves no step.
                if (_undo.Count > 0)
                    _transactionCache.AddFirst(new ModifyAction()
                    {
                        ActionType = UndoAction.Transaction,
                        Target = _undo
                    });

                // Trims at most one oldest entry from the restored outer list.
                if (_transactionCache.Count > _historyDepth)
                    _transactionCache.RemoveLast();
                _undo = _transactionCache;

                _inTransaction = false;
                return true;
            }
            return false;
        }

        public void AddActionHistory(string actionName, object args)
        {
            if (_inOperation)
            {
                return;
            }

            var m = new ModifyAction()
            {
                ActionType = UndoAction.Action,
                NewValue = args,
                PropertyName = actionName
            };
            _undo.AddFirst(m);

            // The depth limit is not applied inside a transaction, where the whole group later
            // counts as one step. Any new record discards the redo list.
            if (!_inTransaction && _undo.Count > _historyDepth)
                _undo.RemoveLast();
            _redo.Clear();
        }

        public void AddPropertyHistory(object target, string property, object oldValue, object newValue)
        {
            if (_inOperation)
            {
                return;
            }

            // An assignment that changes nothing is not recorded and leaves the redo list intact.
            if (Equals(oldValue, newValue))
            {
                return;
            }   

            var m = new ModifyAction
            {
                ActionType = UndoAction.Property,
                NewValue = newValue,
                OldValue = oldValue,
                PropertyName = property,
                Target = target
            };
            _undo.AddFirst(m);

            if (!_inTransaction && _undo.Count > _historyDepth)
                _undo.RemoveLast();
            _redo.Clear();
        }

        public void Undo()
        {
            // Undo and Redo do nothing while a transaction is open, because _undo then holds only
            // the unfinished group.
            if (_undo.Count == 0 || _inTransaction)
                return;

            _inOperation = true;
            // The flag is cleared even when a replayed setter or the callback throws, so later
            // changes are still recorded.
            try
            {
                var undoitem = _undo.First();
                if (undoitem != null)
                {
                    // The entry is replayed before it moves, so if the replay throws, it stays on
                    // the undo list.
                    ExecuteAction(undoitem, false);

                    _redo.AddFirst(undoitem);
                    _undo.RemoveFirst();
                }
            }
            finally
            {
                _inOperation = false;
            }
        }

        public void Redo()
        {
            if (_redo.Count == 0 || _inTransaction)
                return;

            _inOperation = true;
            try
            {
                var redoitem = _redo.First();
                if (redoitem != null)
                {
                    ExecuteAction(redoitem,true);

                    // The entry returns to the undo list without being trimmed to the depth limit.
                    _undo.AddFirst(redoitem);
                    _redo.RemoveFirst();
                }
            }
            finally
            {
                _inOperation = false;
            }
        }

        /// <summary>
        /// Inside a transaction this clears only the group collected so far; the outer list held in
        /// _transactionCache is kept.
        /// </summary>
        public void Clear()
        {
            _undo.Clear();
            _redo.Clear();
        }

        private void ExecuteAction(ModifyAction operation, bool redo)
        {
            switch (operation.ActionType)
            {
                case UndoAction.Transaction:
                    var list = operation.Target as LinkedList<ModifyAction>;
                    if (list == null)
                        return;
                    IEnumerable<ModifyAction> actions = list;

                    // Group lists are newest first, so undo reverts the last change first and redo
                    // reapplies the changes oldest first. For example, changes A then B undo as B,
                    // A and redo as A, B.
                    if (redo)
                        actions = list.Reverse();

                    foreach (var act in actions)
                    {
                        ExecuteAction(act,redo);
                    }

                    break;
                case UndoAction.Action:
                    _callback(operation.PropertyName, operation.NewValue, redo);
                    break;
                case UndoAction.Property:
                    // Looks up a public property by name on the target's runtime type; if none is
                    // found, the entry is skipped without error.
                    var p = operation.Target.GetType().GetProperty(operation.PropertyName);
                    if (p != null)
                    {
                        if (redo)
                            p.SetValue(operation.Target, operation.NewValue);
                        else
                            p.SetValue(operation.Target, operation.OldValue);
                    }
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// During a transaction, this reports on the open group only.
        /// </summary>
        public bool HasUndoHistory()
        {
            return _undo.Any();
        }

        public bool HasRedoHistory()
        {
            return _redo.Any();
        }
    }
}
