/*
 * Concrete caller classes for the tests. They are an in-memory retriever that counts lookups, a
 * handler that records the ambient transaction and what it was given, and a storage that maps two
 * engine type names onto one kind. There is also a test engine generic over its storage and an
 * action item for Add, Change and Remove. Tests reach the retriever and the last handler through
 * public fields to check what the engine did.
 */
using AlneDex.ProcurementProcedureProfile.Math.Engine;
using AlneDex.ProcurementProcedureProfile.Math.ModelRetrievers;
using AlneDex.ProcurementProcedureProfile.Math.ModelStorage;
using System;
using System.Collections.Generic;
using System.Transactions;
using Vortal.CommonLibrary.Entities;

namespace AlneDex.ProcurementProcedureProfile.Math.Tests
{
    // The caller's part: small concrete classes, as a program using the library writes them.
    public class Lot : BaseEntity
    {
        public decimal Value { get; set; }
    }

    public class LotRetriever : ModelRetriever
    {
        public Dictionary<string, Lot> Lots = new Dictionary<string, Lot>();
        /// <summary>
        /// Counts every lookup, including those that find nothing, so tests can tell cached reads
        /// from fresh ones.
        /// </summary>
        public int Calls;

        protected override void InitializeModelRetrievers()
        {
            this.ModelRetrievers.Add("Lot", key =>
            {
                this.Calls++;
                Lot lot;
                this.Lots.TryGetValue(key, out lot);
                return lot;
            });
        }
    }

    public class LotHandler : EntityStorageHandler<Lot>
    {
        public EntityList<Lot> Saved;
        public bool Fail;
        public IsolationLevel? Isolation;
        public TransactionStatus? Outcome;

        public override void Persist()
        {
            // Persist must run inside an ambient transaction, or Transaction.Current would be null
            // here.
            this.Isolation = Transaction.Current.IsolationLevel;
            // Records Committed or Aborted once the transaction ends, which happens after this
            // method returns.
            Transaction.Current.TransactionCompleted += (sender, e) => this.Outcome = e.Transaction.TransactionInformation.Status;
            // Throws before GetPersistData, so Saved stays null when the save fails.
            if (this.Fail)
            {
                throw new InvalidOperationException("save failed");
            }
            this.Saved = this.GetPersistData();
        }
    }

    public class LotStorage : EntitiesModelStorage
    {
        public LotHandler Handler;

        protected override void InitializeMappings()
        {
            this.storageTypeMapping.Add("Lot", HandledModelTypes.Lot);
            // A second engine type name for the same kind, so entities under "Lot" and "LotAlias"
            // share one store, as Job4 checks.
            this.storageTypeMapping.Add("LotAlias", HandledModelTypes.Lot);
        }

        protected override EntityStorageHandler Factory(HandledModelTypes type)
        {
            // Keeps only the most recently created handler.
            return this.Handler = new LotHandler();
        }
    }

    public class TestEngine<S> : MathEngine where S : ModelStorageEngine, new()
    {
        public LotRetriever Lots = new LotRetriever();

        public TestEngine()
        {
            this.Retriever = this.Lots;
        }

        /// <summary>
        /// Casts the base storage to the type argument so tests can reach LotStorage.Handler.
        /// </summary>
        public S Storage { get { return (S)this.storage; } }

        protected override ModelStorageEngine CreateModelStorage()
        {
            return new S();
        }
    }

    public class LotItem : ActionItem<Lot>
    {
        public override string EngineModelType { get { return "Lot"; } }

        // Add enqueues a Change of the same lot, to run in the same Execute.
        protected override EngineAction<Lot> GetAddAction(string modelVariable)
        {
            // The Change goes onto the same engine queue and runs within the current Execute, as
            // Job1 checks.
            return (lot, engine) =>
            {
                var change = new LotItem { ModelKey = this.ModelKey, ModelVariable = modelVariable, Action = EngineActionType.Change };
                change.AddValue(modelVariable, this.GetValue(modelVariable));
                engine.EnqueueItem(change);
            };
        }

        protected override EngineAction<Lot> GetChangeAction(string modelVariable)
        {
            return (lot, engine) => lot.Value = this.GetValue<decimal>(modelVariable);
        }

        protected override EngineAction<Lot> GetRemoveAction(string modelVariable)
        {
            return (lot, engine) => engine.MarkToRemove(this.EngineModelType, lot.Id);
        }
    }
}
