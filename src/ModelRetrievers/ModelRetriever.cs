/*
 * Maps each model type name to a delegate that loads a model by key. The derived class fills that
 * map in InitializeModelRetrievers, which the constructor calls right after creating the
 * dictionary.
 */
using System;
using System.Collections.Generic;

namespace AlneDex.ProcurementProcedureProfile.Math.ModelRetrievers
{
    public delegate Object RetrieveAction(string modelKey);

    public abstract class ModelRetriever
    {
        protected Dictionary<string, RetrieveAction> ModelRetrievers { get; private set; }

        protected ModelRetriever()
        {
            this.ModelRetrievers = new Dictionary<string, RetrieveAction>();
            this.InitializeModelRetrievers();
        }

        protected abstract void InitializeModelRetrievers();

        public MT GetModel<MT>(string engineModelType, string modelKey)
        {
            var model = this.RetrieveModel(engineModelType, modelKey);
            // An unregistered type yields null, so the caller receives default(MT) rather than an
            // error.
            return (model == null ? default(MT) : (MT)model);
        }

        private Object RetrieveModel(string engineModelType, string modelKey)
        {
            if (String.IsNullOrEmpty(engineModelType))
            {
                throw new ArgumentNullException("engineModelType");
            }
            if (String.IsNullOrEmpty(modelKey))
            {
                throw new ArgumentNullException("modelKey");
            }

            Object result = null;
            RetrieveAction retriever;
            // Both arguments must be non-empty, and only registered type names reach a loader.
            if (this.ModelRetrievers.TryGetValue(engineModelType, out retriever))
            {
                result = retriever(modelKey);
            }

            return result;
        }
    }
}
