/*
 * Tests the engine's main jobs: running the action queue, fetching models through the retriever
 * with caching, the two storage kinds, persisting inside a transaction, splitting model keys, and
 * named values. The Engine helper seeds the retriever with empty lots by id. The Item helper
 * builds a lot item on the "value" variable, so each test sets up only what differs.
 */
using AlneDex.ProcurementProcedureProfile.Math.Engine;
using AlneDex.ProcurementProcedureProfile.Math.ModelStorage;
using System;
using System.Transactions;
using Xunit;

namespace AlneDex.ProcurementProcedureProfile.Math.Tests
{
    public class JobTests
    {
        private static TestEngine<LotStorage> Engine(params long[] ids)
        {
            var engine = new TestEngine<LotStorage>();
            foreach (long id in ids)
            {
                // Retriever keys are the id as a string, matching the ModelKey strings used below.
                engine.Lots.Lots[id.ToString()] = new Lot { Id = id };
            }
            return engine;
        }

        private static LotItem Item(string key, EngineActionType action, object value = null)
        {
            var item = new LotItem { ModelKey = key, ModelVariable = "value", Action = action };
            // Stores the value even when it is null, as for Remove items.
            item.AddValue("value", value);
            return item;
        }

        [Fact]
        public void Job1_ExecuteRunsQueuedItemsAndThoseEnqueuedWhileRunning()
        {
            var engine = Engine(1, 2);
            // The Add action only enqueues a Change. The value reaches 5 only because Execute also
            // runs items queued while it runs.
            engine.EnqueueItem(Item("1", EngineActionType.Add, 5m));
            engine.EnqueueItem(Item("2", EngineActionType.Remove));
            Assert.Equal(2, engine.QueueSize);

            engine.Execute();

            Assert.Equal(0, engine.QueueSize);
            Assert.Equal(5m, engine.GetModel<Lot>("Lot", "1").Value);
            Assert.True(engine.IsMarkedToRemove("Lot", 2));
        }

        [Fact]
        public void Job1_MissingModelAndActionWithoutOverrideAreSkipped()
        {
            var engine = Engine(1);
            engine.EnqueueItem(Item("9", EngineActionType.Change, 3m));
            // LotItem has no Recalculate override, so this item changes nothing.
            engine.EnqueueItem(Item("1", EngineActionType.Recalculate, 3m));

            engine.Execute();

            Assert.Equal(0, engine.QueueSize);
            // The value stays 0m. This GetModel call fetches and stores lot 1, so HasModel is true
            // afterwards.
            Assert.Equal(0m, engine.GetModel<Lot>("Lot", "1").Value);
            Assert.True(engine.HasModel("Lot", 1));
        }

        [Fact]
        public void Job2_GetModelAsksTheRetrieverOnceThenUsesTheStorage()
        {
            var engine = Engine(1);

            // Fetching through an item uses its model type and key, here "Lot" and "1".
            Lot first = engine.GetModel<Lot>(Item("1", EngineActionType.Change));
            Lot second = engine.GetModel<Lot>("Lot", "1");

            Assert.Equal(1, first.Id);
            Assert.Same(first, second);
            // There was one retriever call, because the second lookup came from storage and
            // returned the same object.
            Assert.Equal(1, engine.Lots.Calls);
        }

        [Fact]
        public void Job3_SimpleStorageKeepsModelsByTypeAndKeyAndIgnoresMarks()
        {
            var engine = new TestEngine<SimpleModelStorage>();
            var newer = new Lot { Id = 1 };
            engine.AddModel("Lot", "1", new Lot { Id = 1 });
            // A second add under the same type and key replaces the first.
            engine.AddModel("Lot", "1", newer);
            engine.MarkToRemove("Lot", 1);
            engine.MarkToSumChildrens("Lot", 1);
            // Marks are accepted without effect by this storage, and Persist still completes.
            engine.Persist();

            Assert.Same(newer, engine.GetModel<Lot>("Lot", "1"));
            Assert.Equal(0, engine.Lots.Calls);
            Assert.False(engine.IsMarkedToRemove("Lot", 1));
            Assert.False(engine.IsMarkedToSumChildrens("Lot", 1));
            // Simple storage reports false for HasModel even for the lot it holds.
            Assert.False(engine.HasModel("Lot", 1));
        }

        [Fact]
        public void Job4_EntityStorageSharesOneEntityByIdAcrossKeysAndTypesOfAKind()
        {
            var engine = new TestEngine<LotStorage>();
            engine.AddModel("Lot", "7", new Lot { Id = 7 });
            var newer = new Lot { Id = 7 };
            // Key "3@7" resolves to id 7, the part after the separator, so it replaces lot 7
            // stored under "Lot".
            engine.AddModel("LotAlias", "3@7", newer);
            engine.MarkToRemove("Lot", 7);
            // Marks go by id and kind, not by type name. Sum marks are kept apart from remove
            // marks.
            engine.MarkToSumChildrens("LotAlias", 8);

            Assert.Same(newer, engine.GetModel<Lot>("Lot", "7"));
            Assert.Same(newer, engine.GetModel<Lot>("LotAlias", "3@7"));
            // The retriever was never called, since both lots came from AddModel.
            Assert.Equal(0, engine.Lots.Calls);
            Assert.True(engine.HasModel("LotAlias", 7));
            Assert.False(engine.HasModel("Lot", 8));
            Assert.True(engine.IsMarkedToRemove("LotAlias", 7));
            Assert.False(engine.IsMarkedToRemove("Lot", 8));
            Assert.True(engine.IsMarkedToSumChildrens("Lot", 8));
            Assert.False(engine.IsMarkedToSumChildrens("Lot", 7));
        }

        [Fact]
        public void Job5_PersistSavesUnremovedEntitiesAndRemovedIdsInOneCommittedTransaction()
        {
            var engine = Engine(1, 2);
            engine.GetModel<Lot>("Lot", "1");
            engine.GetModel<Lot>("Lot", "2");
            engine.MarkToRemove("Lot", 2);
            // Id 3 was never loaded, yet its remove mark still reaches RemovedIds.
            engine.MarkToRemove("Lot", 3);

            engine.Persist();

            LotHandler handler = engine.Storage.Handler;
            // Lot 2 is left out of the saved list because it is marked for removal.
            Assert.Equal(1, Assert.Single(handler.Saved).Id);
            Assert.Equal(new long[] { 2, 3 }, handler.Saved.RemovedIds);
            // This is the same isolation level as in BaseEntity.DefaultTransactionOptions.
            Assert.Equal(IsolationLevel.ReadCommitted, handler.Isolation);
            Assert.Equal(TransactionStatus.Committed, handler.Outcome);
        }

        [Fact]
        public void Job5_AHandlerHoldingNothingGivesNoPersistData()
        {
            var engine = Engine();
            // With no entities, the handler still runs inside a transaction, but GetPersistData
            // gives null.
            engine.Persist();
            Assert.NotNull(engine.Storage.Handler.Isolation);
            Assert.Null(engine.Storage.Handler.Saved);
        }

        [Fact]
        public void Job6_ModelKeysBuildAndSplit()
        {
            long aggId, nieId, id;
            string uid;
            string key = String.Format(ModelStorageEngine.CONTEXT_MODEL_KEY_ID_PATTERN, 12, 345);

            Assert.Equal(345, ModelStorageEngine.ModelKeyExtractor("345"));
            // The one-out overload returns the second id of a two-part key, here 345.
            ModelStorageEngine.ModelKeyExtractor(key, out nieId);
            Assert.Equal(345, nieId);
            // The uid key yields its two ids, and the uid itself is not returned.
            ModelStorageEngine.ModelKeyExtractor(String.Format(ModelStorageEngine.MODEL_KEY_UID_PATTERN, 12, 345, "abc"), out aggId, out nieId);
            Assert.Equal((12L, 345L), (aggId, nieId));
            // Here the second part is text, which is read as the uid.
            ModelStorageEngine.ModelKeyExtractor(String.Format(ModelStorageEngine.CONTEXT_MODEL_KEY_ID_PATTERN, 12, "abc"), out id, out uid);
            Assert.Equal((12L, "abc"), (id, uid));
        }

        [Fact]
        public void Job7_NamedValuesReplaceAndMissingNamesGiveDefaults()
        {
            var engine = Engine();
            engine.AddValue("rate", 2);
            // The later value replaces the earlier one, and the same holds for item values below.
            engine.AddValue("rate", 3);
            var item = new LotItem();
            Assert.Null(item.GetValue("rate"));
            item.AddValue("rate", 1);
            item.AddValue("rate", 4);

            Assert.Equal(3, engine.GetValue<int>("rate"));
            // Missing names give default(T): zero for int, null for string.
            Assert.Equal(0, engine.GetValue<int>("none"));
            Assert.Null(engine.GetValue<string>("none"));
            Assert.Equal(4, item.GetValue("rate"));
            Assert.Equal(4, item.GetValue<int>("rate"));
            Assert.Null(item.GetValue("none"));
            Assert.Equal(0, item.GetValue<int>("none"));
        }
    }
}
