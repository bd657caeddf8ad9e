/*
 * Keeps any model in memory under a combined type-and-key string, with no entity bookkeeping.
 * Persist does nothing, marks are dropped, and every mark or Id query answers false.
 */
using System;
using System.Collections.Generic;

namespace AlneDex.ProcurementProcedureProfile.Math.ModelStorage
{
    public class SimpleModelStorage : ModelStorageEngine
    {
        private Dictionary<string, object> models;

        public SimpleModelStorage()
        {
            this.models = new Dictionary<string, object>();
        }

        private String GetStorageKey(string engineModelType, string modelKey)
        {
            // For type "Lot" and key "7" the storage key is "Lot@7", so equal keys of different
            // types stay apart.
            return engineModelType + "@" + modelKey;
        }

        public override void AddModel(string engineModelType, string modelKey, object model)
        {
            if (String.IsNullOrEmpty(engineModelType))
            {
                throw new ArgumentNullException("engineModelType");
            }
            if (String.IsNullOrEmpty(modelKey))
            {
                throw new ArgumentNullException("modelKey");
            }
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            String storageKey = this.GetStorageKey(engineModelType, modelKey);
            // Adding under an existing combined key replaces the stored model.
            if (!this.models.ContainsKey(storageKey))
            {
                this.models.Add(storageKey, model);
            }
            else
            {
                this.models[storageKey] = model;
            }
        }

        public sealed override bool GetModel<MT>(string engineModelType, string modelKey, out MT model)
        {
            if(String.IsNullOrEmpty(engineModelType))
            {
                throw new ArgumentNullException("engineModelType");
            }
            if(String.IsNullOrEmpty(modelKey))
            {
                throw new ArgumentNullException("modelKey");
            }

            bool result;
            object storageModel;
            String storageKey = this.GetStorageKey(engineModelType, modelKey);
            // Returns true only for a key added before. The cast throws InvalidCastException if
            // the stored model is not an MT.
            result = this.models.TryGetValue(storageKey, out storageModel);

            model = (storageModel == null ? default(MT) : (MT)storageModel);

            return result;
        }

        /// <summary>
        /// Nothing is written; models live only as long as this instance.
        /// </summary>
        public sealed override void Persist()
        {
        }

        /// <summary>
        /// Removal marks are not recorded, so IsMarkedToRemove stays false even after this call.
        /// </summary>
        public sealed override void MarkToRemove(string engineModelType, long id)
        {
            // Do nothing
        }

        public sealed override bool IsMarkedToRemove(string engineModelType, long id)
        {
            return false;
        }

        public sealed override void MarkToSumChildrens(string engineModelType, long id)
        {
            // Do nothing
        }

        public sealed override bool IsMarkedToSumChildrens(string engineModelType, long id)
        {
            return false;
        }

        /// <summary>
        /// Models are indexed by string key, not by Id, so this reports false, and
        /// MathEngine.HasModel does too with this storage.
        /// </summary>
        public sealed override bool HasModel(string engineModelType, long id)
        {
            return false;
        }
    }
}
