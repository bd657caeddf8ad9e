/*
 * Stores entity models in one handler per model category and collects what each handler must save.
 * The derived class maps engine type names to a HandledModelTypes value in InitializeMappings and
 * builds a handler for each distinct value in Factory. Every storage call resolves the name to a
 * category and the category to a handler, then forwards to that handler; it does nothing or
 * returns false when either lookup fails. Each generic handler keeps models by entity Id, maps
 * model keys to those Ids, and tracks Ids marked for removal or for summing children.
 * GetPersistData turns that state into an entity list for the handler's Persist override.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vortal.CommonLibrary.Entities;

namespace AlneDex.ProcurementProcedureProfile.Math.ModelStorage
{
    /// <summary>
    /// Categories of entity handled by the storage; the derived mapping ties engine model type
    /// names to these values.
    /// </summary>
    public enum HandledModelTypes
    {
        BusinessItemLine,
        BusinessItemOutline,
        BusinessItemOutlineContainer,
        RequestData,
        ProcedureRequest,
        RequestAmendment,
        DataSheetTotalValues,
        Lot,
        AmendmentDetail,
    }

    public abstract class EntitiesModelStorage : ModelStorageEngine
    {
        /// <summary>
        /// Holds one handler per distinct category, even when several type names map to the same
        /// category, so those names share one cache.
        /// </summary>
        private Dictionary<HandledModelTypes, EntityStorageHandler> storageHandlers;

        protected Dictionary<string, HandledModelTypes> storageTypeMapping { get; private set; }

        protected EntitiesModelStorage()
        {
            this.storageHandlers = new Dictionary<HandledModelTypes, EntityStorageHandler>();
            this.storageTypeMapping = new Dictionary<string, HandledModelTypes>();
            // Mappings must exist before handlers, since handlers are created only for categories
            // that appear in the mapping. Both run from this constructor, before any derived
            // constructor body.
            this.InitializeMappings();
            this.InitializeHandlers();
        }

        protected abstract void InitializeMappings();

        private void InitializeHandlers()
        {
            if (this.storageTypeMapping.Count > 0)
            {
                EntityStorageHandler handler;
                foreach (HandledModelTypes type in this.storageTypeMapping.Values)
                {
                    // Skips categories already seen, so Factory is called once per distinct
                    // category.
                    if (!this.storageHandlers.ContainsKey(type))
                    {
                        handler = this.Factory(type);
                        this.storageHandlers.Add(type, handler);
                    }
                }
            }
        }

        protected abstract EntityStorageHandler Factory(HandledModelTypes type);

        public sealed override void AddModel(string engineModelType, string modelKey, object model)
        {
            if(String.IsNullOrEmpty(engineModelType))
            {
                throw new ArgumentNullException("engineModelType");
            }

            HandledModelTypes handledModel;
            EntityStorageHandler entityHandler;
            // Unmapped type names are ignored. GetModel then reports a miss for them too, so
            // MathEngine keeps no cache for them and asks its retriever again on every lookup.
            if (this.storageTypeMapping.TryGetValue(engineModelType, out handledModel))
            {
                if (this.storageHandlers.TryGetValue(handledModel, out entityHandler))
                {
                    entityHandler.AddModel(modelKey, model);
                }
            }
        }

        public sealed override bool GetModel<MT>(string engineModelType, string modelKey, out MT model)
        {
            if(String.IsNullOrEmpty(engineModelType))
            {
                throw new ArgumentNullException("engineModelType");
            }

            HandledModelTypes handledModel;
            EntityStorageHandler entityHandler;
            // Returns false for an unmapped type or for a key the handler does not hold, and
            // MathEngine treats false as a cache miss.
            bool hasModel = false;
            object result = null;
            if (this.storageTypeMapping.TryGetValue(engineModelType, out handledModel))
            {
                if (this.storageHandlers.TryGetValue(handledModel, out entityHandler))
                {
                    hasModel = entityHandler.GetModel(modelKey, out result);
                }
            }

            // The cast to MT throws InvalidCastException if the stored entity is not an MT.
            model = (result == null ? default(MT) : (MT)result);

            return hasModel;
        }

        public sealed override void MarkToRemove(string engineModelType, long id)
        {
            if (String.IsNullOrEmpty(engineModelType))
            {
                throw new ArgumentNullException("engineModelType");
            }

            HandledModelTypes handledModel;
            EntityStorageHandler entityHandler;
            if (this.storageTypeMapping.TryGetValue(engineModelType, out handledModel))
            {
                if (this.storageHandlers.TryGetValue(handledModel, out entityHandler))
                {
                    entityHandler.MarkToRemove(id);
                }
            }
        }

        public override bool IsMarkedToRemove(string engineModelType, long id)
        {
            if(String.IsNullOrEmpty(engineModelType))
            {
                throw new ArgumentNullException("engineModelType");
            }

            bool result = false;
            HandledModelTypes handledModel;
            EntityStorageHandler entityHandler;
            if (this.storageTypeMapping.TryGetValue(engineModelType, out handledModel))
            {
                if (this.storageHandlers.TryGetValue(handledModel, out entityHandler))
                {
                    result = entityHandler.IsMarkedToRemove(id);
                }
            }

            return result;
        }

        public sealed override void MarkToSumChildrens(string engineModelType, long id)
        {
            if(String.IsNullOrEmpty(engineModelType))
            {
                throw new ArgumentNullException("engineModelType");
            }

            HandledModelTypes handledModel;
            EntityStorageHandler entityHandler;
            if (this.storageTypeMapping.TryGetValue(engineModelType, out handledModel))
            {
                if (this.storageHandlers.TryGetValue(handledModel, out entityHandler))
                {
                    entityHandler.MarkToSumChildrens(id);
                }
            }
        }

        public sealed override bool IsMarkedToSumChildrens(string engineModelType, long id)
        {
            if(String.IsNullOrEmpty(engineModelType))
            {
                throw new ArgumentNullException("engineModelType");
            }

            bool result = false;
            HandledModelTypes handledModel;
            EntityStorageHandler entityHandler;
            if (this.storageTypeMapping.TryGetValue(engineModelType, out handledModel))
            {
                if (this.storageHandlers.TryGetValue(handledModel, out entityHandler))
                {
                    result = entityHandler.IsMarkedToSumChildrens(id);
                }
            }

            return result;
        }

        /// <summary>
        /// Looks up by entity Id, not by model key, so a model stored under any key counts.
        /// </summary>
        public sealed override bool HasModel(string engineModelType,long id)
        {
            if(String.IsNullOrEmpty(engineModelType))
            {
                throw new ArgumentNullException("engineModelType");
            }

            bool result = false;
            HandledModelTypes handledModel;
            EntityStorageHandler entityHandler;
            if (this.storageTypeMapping.TryGetValue(engineModelType, out handledModel))
            {
                if (this.storageHandlers.TryGetValue(handledModel, out entityHandler))
                {
                    result = entityHandler.HasModel(id);
                }
            }

            return result;
        }

        public sealed override void Persist()
        {
            // Each handler saves its own category. They run in the dictionary's enumeration order,
            // which Dictionary does not guarantee.
            if (this.storageHandlers != null && this.storageHandlers.Count > 0)
            {
                foreach (EntityStorageHandler entityHandler in this.storageHandlers
                .Values)
                {
                    entityHandler.Persist();
                }
            }
        }
    }

    /// <summary>
    /// Untyped face of a handler, so the storage can hold handlers for different entity types in
    /// one dictionary.
    /// </summary>
    public abstract class EntityStorageHandler
    {
        public abstract void Persist();
        public abstract void AddModel(string modelKey, object model);
        public abstract bool GetModel(string modelKey, out object model);
        public abstract void MarkToRemove(long id);
        public abstract bool IsMarkedToRemove(long id);
        public abstract void MarkToSumChildrens(long id);
        public abstract bool IsMarkedToSumChildrens(long id);
        public abstract bool HasModel(long id);
    }

    /// <summary>
    /// Caches entities of type T by Id and records removal and sum marks by Id; derived classes
    /// implement Persist.
    /// </summary>
    public abstract class EntityStorageHandler<T> : EntityStorageHandler where T : BaseEntity
    {
        private HashSet<long> modelsToRemove;
        private HashSet<long> markedToSum;
        /// <summary>
        /// Entities by their Id, with one entry per Id.
        /// </summary>
        private Dictionary<long, T> models;
        /// <summary>
        /// Maps each model key to an entity Id; several keys may point to the same Id.
        /// </summary>
        private Dictionary<string, long> modelKeyMapping;

        protected EntityStorageHandler()
        {
            this.modelKeyMapping = new Dictionary<string, long>();
            this.modelsToRemove = new HashSet<long>();
            this.markedToSum = new HashSet<long>();
            this.models = new Dictionary<long, T>();
        }

        public sealed override void AddModel(string modelKey, object model)
        {
            if (String.IsNullOrEmpty(modelKey))
            {
                throw new ArgumentNullException("modelKey");
            }
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }

            // The cast throws InvalidCastException if model is not a T.
            T objModel = (T)model;
            var id = objModel.Id;
            // A key keeps the Id it was first added with. For example, key "k" added with Id 5 and
            // later with Id 9 still resolves to 5, while entity 9 is cached under its own Id.
            if (!this.modelKeyMapping.ContainsKey(modelKey))
            {
                this.modelKeyMapping.Add(modelKey, id);
            }
            // Re-adding an entity with a known Id replaces the cached instance, so every key
            // mapped to that Id now returns the new one.
            if (!this.models.ContainsKey(id))
            {
                this.models.Add(id, objModel);
            }
            else
            {
                this.models[id] = objModel;
            }
        }

        public sealed override bool HasModel(long id)
        {
            return this.models.ContainsKey(id);
        }

        public sealed override bool GetModel(string modelKey, out object model)
        {
            if(String.IsNullOrEmpty(modelKey))
            {
                throw new ArgumentNullException("modelKey");
            }

            long id;
            bool hasModel = false;
            T objModel = default(T);
            if (this.modelKeyMapping.TryGetValue(modelKey, out id))
            {
                hasModel = this.models.TryGetValue(id, out objModel);
            }

            model = objModel;

            return hasModel;
        }

        public sealed override void MarkToRemove(long id)
        {
            if (!this.modelsToRemove.Contains(id))
            {
                this.modelsToRemove.Add(id);
            }
        }

        public override bool IsMarkedToRemove(long id)
        {
            return this.modelsToRemove.Contains(id);
        }

        public override void MarkToSumChildrens(long id)
        {
            if (!this.markedToSum.Contains(id))
            {
                this.markedToSum.Add(id);
            }
        }

        public override bool IsMarkedToSumChildrens(long id)
        {
            return this.markedToSum.Contains(id);
        }

        /// <summary>
        /// Returns null when nothing is cached and nothing is marked, so Persist overrides must
        /// handle null. Otherwise RemovedIds lists every marked Id, including ones never loaded,
        /// and the list holds each cached entity that is not marked. For example, cached Ids 1, 2
        /// and 3 with marks on 2 and 5 give RemovedIds 2 and 5 and entities 1 and 3. Sum marks do
        /// not enter the result.
        /// </summary>
        protected EntityList<T> GetPersistData()
        {
            EntityList<T> result = null;
            if (this.models.Count > 0 || this.modelsToRemove.Count > 0)
            {
                result = new EntityList<T>();
                if (this.modelsToRemove.Count > 0)
                {
                    result.RemovedIds.AddRange(this.modelsToRemove);
                }

                if (this.models.Count > 0)
                {
                    foreach (T model in this.models.Values)
                    {
                        if (!this.modelsToRemove.Contains(model.Id))
                        {
                            result.Add(model);
                        }
                    }
                }
            }

            return result;
        }
    }
}
