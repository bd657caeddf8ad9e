/*
 * Runs a small end-to-end pass of the engine over three in-memory lots. A retriever hands lots to
 * the engine by string key. An action item turns queued Change and Remove requests into value
 * edits or removal marks. An entity storage then gives the kept lots and the removed ids to a
 * handler that prints them. Main enqueues items before Execute and calls Persist last, so Persist
 * sees the finished edits and marks.
 */
using AlneDex.ProcurementProcedureProfile.Math.Engine;
using AlneDex.ProcurementProcedureProfile.Math.ModelRetrievers;
using AlneDex.ProcurementProcedureProfile.Math.ModelStorage;
using System;
using System.Collections.Generic;
using Vortal.CommonLibrary.Entities;

namespace Example
{
    public class Lot : BaseEntity
    {
        public string Name { get; set; }
        public decimal Value { get; set; }
    }

    public class LotRetriever : ModelRetriever
    {
        /// <summary>
        /// Keyed by the same strings that items use as ModelKey. The dictionary reference is kept
        /// as given, so later changes to it are visible to lookups.
        /// </summary>
        private Dictionary<string, Lot> lots;

        public LotRetriever(Dictionary<string, Lot> lots)
        {
            this.lots = lots;
        }

        protected override void InitializeModelRetrievers()
        {
            this.ModelRetrievers.Add("Lot", key =>
            {
                Lot lot;
                // An unknown key leaves lot null, and that null is returned. The tests show a null
                // result is not cached but asked for again.
                this.lots.TryGetValue(key, out lot);
                return lot;
            });
        }
    }

    public class LotHandler : EntityStorageHandler<Lot>
    {
        public override void Persist()
        {
            EntityList<Lot> data = this.GetPersistData();
            // GetPersistData gives null when the handler holds nothing, as the tests check, and
            // then both the loop and the removed-id line are skipped.
            if (data != null)
            {
                foreach (Lot lot in data)
                {
                    Console.WriteLine("Saved lot {0} {1}: {2}", lot.Id, lot.Name, lot.Value);
                }
                Console.WriteLine("Removed ids: {0}", String.Join(", ", data.RemovedIds));
            }
        }
    }

    public class LotStorage : EntitiesModelStorage
    {
        protected override void InitializeMappings()
        {
            this.storageTypeMapping.Add("Lot", HandledModelTypes.Lot);
        }

        /// <summary>
        /// Only the "Lot" mapping exists here, so the requested type is not examined and a
        /// LotHandler is always returned.
        /// </summary>
        protected override EntityStorageHandler Factory(HandledModelTypes type)
        {
            return new LotHandler();
        }
    }

    public class LotEngine : MathEngine
    {
        public LotEngine(ModelRetriever retriever)
        {
            this.Retriever = retriever;
        }

        protected override ModelStorageEngine CreateModelStorage()
        {
            return new LotStorage();
        }
    }

    public class LotItem : ActionItem<Lot>
    {
        public override string EngineModelType { get { return "Lot"; } }

        protected override EngineAction<Lot> GetChangeAction(string modelVariable)
        {
            // Rounds the item's value to the engine's decimal places. With 2 places, 123.456
            // becomes 123.46.
            return (lot, engine) => lot.Value = Math.Round(this.GetValue<decimal>(modelVariable), engine.TotalValuesDecimalPlaces);
        }

        protected override EngineAction<Lot> GetRemoveAction(string modelVariable)
        {
            // Removal only marks the lot by type and Id. The lot stays in the dictionary and
            // reaches the handler through RemovedIds at Persist.
            return (lot, engine) => engine.MarkToRemove(this.EngineModelType, lot.Id);
        }
    }

    public static class Program
    {
        public static void Main()
        {
            var lots = new Dictionary<string, Lot>
            {
                { "1", new Lot { Id = 1, Name = "Paper", Value = 100m } },
                { "2", new Lot { Id = 2, Name = "Toner", Value = 250m } },
                { "3", new Lot { Id = 3, Name = "Desks", Value = 900m } },
            };
            var engine = new LotEngine(new LotRetriever(lots));

            var change = new LotItem { ModelKey = "1", ModelVariable = "value", Action = EngineActionType.Change };
            change.AddValue("value", 123.456m);
            engine.EnqueueItem(change);
            // No value is added, because the remove action reads none.
            engine.EnqueueItem(new LotItem { ModelKey = "2", Action = EngineActionType.Remove });
            engine.Execute();

            foreach (Lot lot in lots.Values)
            {
                Console.WriteLine("Lot {0} {1}: {2}{3}", lot.Id, lot.Name, lot.Value, engine.IsMarkedToRemove("Lot", lot.Id) ? " (to remove)" : "");
            }

            engine.Persist();
        }
    }
}
