/*
 * Runs queued action items against cached models and then writes the accumulated changes back in
 * one transaction. Callers enqueue items and call Execute, which dequeues each item and lets it
 * fetch its model through GetModel. GetModel checks the storage created by the derived engine
 * first, and only on a miss does it ask the Retriever, caching any non-null result. Mark and query
 * calls go straight to that same storage, and Persist hands all stored models and removal marks to
 * it inside a TransactionScope.
 */
using AlneDex.ProcurementProcedureProfile.Math.ModelRetrievers;
using AlneDex.ProcurementProcedureProfile.Math.ModelStorage;
using System;
using System.Collections.Generic;
using System.Transactions;
using Vortal.CommonLibrary.Entities;

namespace AlneDex.ProcurementProcedureProfile.Math.Engine
{
    public abstract class MathEngine
    {
        private Dictionary<string, object> values;
        /// <summary>
        /// First-in, first-out, so items run in the order they were enqueued.
        /// </summary>
        private Queue<IActionItem> executionQueue;

        protected MathEngine()
        {
            this.executionQueue = new Queue<IActionItem>();            
            // This is called from the base constructor, so the derived override runs before the
            // derived constructor body and cannot rely on state that body sets.
            this.storage = this.CreateModelStorage();
            this.TotalValuesDecimalPlaces = 2;
            this.IntermediumValuesDecimalPlaces = 2;
        }

        protected ModelStorageEngine storage;

        protected abstract ModelStorageEngine CreateModelStorage();

        // Number of action items waiting in the queue
        public int QueueSize { get { return this.executionQueue.Count; } }

        protected ModelRetriever Retriever { get; set; }

        /// <summary>
        /// Number of decimal places as the total values
        /// </summary>
        public short TotalValuesDecimalPlaces { get; set; }

        /// <summary>
        /// Number of intermedium number of decimal places
        /// </summary>
        public short IntermediumValuesDecimalPlaces { get; set; }

        /// <summary>
        /// The loop re-checks the count after each item, so items enqueued while executing, for
        /// example by an action calling EnqueueItem, run in the same call. If an item throws, the
        /// rest stay queued.
        /// </summary>
        public void Execute()
        {
            if (this.executionQueue.Count > 0)
            {
                do
                {
                    IActionItem item = this.executionQueue.Dequeue();
                    item.Execute(this);
                } while (this.executionQueue.Count > 0);
            }
        }

        public void EnqueueItem(IActionItem item)
        {
            if(item == null)
            {
                throw new ArgumentNullException("item");
            }

            this.executionQueue.Enqueue(item);
        }

        public MT GetModel<MT>(IActionItem item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            return this.GetModel<MT>(item.EngineModelType, item.ModelKey);
        }

        public MT GetModel<MT>(string engineModelType, string modelKey)
        {
            MT result;
            // The cache is checked first. On a miss the Retriever, which the derived engine
            // assigns, is asked. A null result is not cached, so the same key is retried on the
            // next call.
            if (!this.storage.GetModel<MT>(engineModelType, modelKey, out result))
            {
                result = this.Retriever.GetModel<MT>(engineModelType, modelKey);
                if (result != null)
                    this.storage.AddModel(engineModelType, modelKey, result);
            }

            return result;
        }

        public void Persist()
        {
            // Required joins an ambient transaction if one exists. If storage.Persist throws,
            // Complete is skipped and disposing the scope rolls the work back.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, BaseEntity.DefaultTransactionOptions))
            {
                this.storage.Persist();

                scope.Complete();
            }
        }

        public void MarkToRemove(string engineModelType, long id)
        {
            this.storage.MarkToRemove(engineModelType, id);
        }

        public bool IsMarkedToRemove(string engineModelType, long id)
        {
            return this.storage.IsMarkedToRemove(engineModelType, id);
        }

        public void MarkToSumChildrens(string engineModelType, long id)
        {
            this.storage.MarkToSumChildrens(engineModelType, id);
        }

        public bool IsMarkedToSumChildrens(string engineModelType, long id)
        {
            return this.storage.IsMarkedToSumChildrens(engineModelType, id);
        }

        public bool HasModel(string engineModelType, long id)
        {
            return this.storage.HasModel(engineModelType, id);
        }

        public void AddModel(string engineModelType, string modelKey, object model)
        {
            this.storage.AddModel(engineModelType, modelKey, model);
        }

        public void AddValue(string name, object value)
        {
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (this.values == null)
            {
                this.values = new Dictionary<string, object>();
            }

            this.values[name] = value;
        }

        /// <summary>
        /// A missing name or a stored null yields default(VT). A stored value of another type
        /// throws InvalidCastException on the cast.
        /// </summary>
        public VT GetValue<VT>(string name)
        {
            object value;
            if (this.values == null || !this.values.TryGetValue(name, out value))
            {
                value = null;
            }

            return value == null ? default(VT) : (VT)value;
        }
    }
}
