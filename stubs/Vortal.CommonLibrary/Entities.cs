// Stand-in for the outside library Vortal.CommonLibrary.Entities, which no registry serves: only
// the members that the library calls.
using System.Collections.Generic;
using System.Transactions;

namespace Vortal.CommonLibrary.Entities
{
    public class BaseEntity
    {
        public long Id { get; set; }

        public static TransactionOptions DefaultTransactionOptions
        {
            get
            {
                return new TransactionOptions
                {
                    IsolationLevel = IsolationLevel.ReadCommitted,
                    Timeout = TransactionManager.DefaultTimeout
                };
            }
        }
    }

    public class EntityList<T> : List<T> where T : BaseEntity
    {
        public EntityList()
        {
            this.RemovedIds = new List<long>();
        }

        public List<long> RemovedIds { get; private set; }
    }
}
