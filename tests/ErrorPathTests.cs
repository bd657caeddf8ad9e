/*
 * Checks the engine's failure paths: null or empty arguments, malformed model keys, an engine type
 * with no storage mapping or retriever, lookups that find nothing, and a handler that throws
 * during Persist.
 */
using AlneDex.ProcurementProcedureProfile.Math.Engine;
using AlneDex.ProcurementProcedureProfile.Math.ModelStorage;
using System;
using System.Transactions;
using Xunit;

namespace AlneDex.ProcurementProcedureProfile.Math.Tests
{
    public class ErrorPathTests
    {
        [Fact]
        public void NullItemOrEngineAndEmptyNamesOrKeysThrowArgumentNull()
        {
            var engine = new TestEngine<LotStorage>();
            var item = new LotItem { ModelKey = "1" };

            Assert.Throws<ArgumentNullException>(() => engine.EnqueueItem(null));
            Assert.Throws<ArgumentNullException>(() => engine.GetModel<Lot>((IActionItem)null));
            Assert.Throws<ArgumentNullException>(() => item.Execute(null));
            // An empty name counts as missing and gives ArgumentNullException, not a plain
            // ArgumentException.
            Assert.Throws<ArgumentNullException>(() => engine.AddValue("", 1));
            Assert.Throws<ArgumentNullException>(() => item.AddValue("", 1));
            Assert.Throws<ArgumentNullException>(() => engine.GetModel<Lot>("", "1"));
            Assert.Throws<ArgumentNullException>(() => engine.GetModel<Lot>("Lot", ""));
            // SimpleModelStorage also rejects an empty key, not only LotStorage.
            Assert.Throws<ArgumentNullException>(() => new TestEngine<SimpleModelStorage>().AddModel("Lot", "", new Lot()));
        }

        [Fact]
        public void MalformedModelKeysThrow()
        {
            long first, second;
            string uid;
            Action[] parses =
            {
                () => ModelStorageEngine.ModelKeyExtractor("12@345"),
                () => ModelStorageEngine.ModelKeyExtractor("12@x", out second),
                () => ModelStorageEngine.ModelKeyExtractor("x@345", out first, out second),
                () => ModelStorageEngine.ModelKeyExtractor("12@x", out first, out second),
                () => ModelStorageEngine.ModelKeyExtractor("x@abc", out first, out uid),
            };

            foreach (Action parse in parses)
            {
                // Assert.Throws requires the exact Exception type, so a subclass such as
                // FormatException would fail the test.
                Assert.StartsWith("Malformed model key \"", Assert.Throws<Exception>(parse).Message);
            }
        }

        [Fact]
        public void UnmappedEngineTypeIsDroppedAndUnregisteredTypeGivesDefault()
        {
            var engine = new TestEngine<LotStorage>();
            // "Other" has no storage mapping, so this model and the mark below are dropped rather
            // than kept.
            engine.AddModel("Other", "1", new Lot { Id = 1 });
            engine.MarkToRemove("Other", 1);

            Assert.Null(engine.GetModel<Lot>("Other", "1"));
            Assert.False(engine.HasModel("Other", 1));
            Assert.False(engine.IsMarkedToRemove("Other", 1));
            // The retriever registers only "Lot", and the count of zero shows it was never asked
            // for "Other".
            Assert.Equal(0, engine.Lots.Calls);
        }

        [Fact]
        public void NullRetrievalIsNotCachedAndIsTriedAgain()
        {
            var engine = new TestEngine<LotStorage>();
            Assert.Null(engine.GetModel<Lot>("Lot", "9"));
            engine.Lots.Lots["9"] = new Lot { Id = 9 };

            Assert.Equal(9, engine.GetModel<Lot>("Lot", "9").Id);
            // Two calls: the first null result was not stored, so the second lookup asked the
            // retriever again.
            Assert.Equal(2, engine.Lots.Calls);
        }

        [Fact]
        public void HandlerExceptionPropagatesAndTheTransactionAborts()
        {
            var engine = new TestEngine<LotStorage>();
            // Adding the model makes the storage create its handler, so Handler exists before Fail
            // is set.
            engine.AddModel("Lot", "1", new Lot { Id = 1 });
            engine.Storage.Handler.Fail = true;

            Assert.Throws<InvalidOperationException>(() => engine.Persist());
            // The exception escapes Persist, and the ambient transaction aborts instead of
            // committing.
            Assert.Equal(TransactionStatus.Aborted, engine.Storage.Handler.Outcome);
        }
    }
}
