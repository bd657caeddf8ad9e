using AlneDex.ProcurementProcedureProfile.Math.ModelStorage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlneDex.ProcurementProcedureProfile.Math.Engine
{
    /// <summary>
    /// Defines the actions that Engine can perform
    /// </summary>
    public enum EngineActionType
    {
        /// <summary>
        /// Add an action item
        /// </summary>
        Add = 0,
        
        /// <summary>
        /// Remove an action item
        /// </summary>
        Remove = 1,

        /// <summary>
        /// Change the model
        /// </summary>
        Change = 2,

        /// <summary>
        /// Update de model, with a full model retrieve
        /// </summary>
        Update = 3,

        /// <summary>
        /// Update the model calculations
        /// </summary>
        Recalculate = 4
    }

    /// <summary>
    /// General Action Execution, a new and command action triggers any change in the engine focused in a model
    /// </summary>
    public delegate void EngineAction<MT>(MT model, MathEngine engine);

    /// <summary>
    /// Contract for a queued unit of work: the engine dequeues it, resolves its model by
    /// EngineModelType and ModelKey, then runs the action chosen by Action.
    /// </summary>
    public interface IActionItem
    {
        /// <summary>
        /// Key of the model that should be retrieved
        /// </summary>
        string ModelKey { get; set; }

        /// <summary>
        /// Type of the model that to be returned
        /// </summary>
        string EngineModelType { get; }

        /// <summary>
        /// Variable that will receive the triggered
        /// </summary>
        string ModelVariable { get; set; }

        /// <summary>
        /// Action to be taken
        /// </summary>
        EngineActionType Action { get; set; }

        /// <summary>
        /// Execution of the command in context
        /// </summary>
        void Execute(MathEngine engine);

        /// <summary>
        /// Adds a value
        /// </summary>
        /// <param name="name">Name of the value</param>
        /// <param name="value">Value to be stored</param>
        void AddValue(string name, object value);

        /// <summary>
        /// Retrieves the value from the item
        /// </summary>
        object GetValue(string name);
    }

    /// <summary>
    /// Base for action items; holds a lazily created name/value bag so items that never store a
    /// value allocate no dictionary.
    /// </summary>
    public abstract class ActionItem : IActionItem
    {
        /// <summary>
        /// Name of the model fetched by the engine from the server and that will receive the update
        /// </summary>        
        public abstract string EngineModelType { get; }

        public string ModelKey { get; set; }
        public string ModelVariable { get; set; }
        public EngineActionType Action { get; set; }

        public abstract void Execute(MathEngine engine);
        /// <summary>
        /// Stays null until the first AddValue; readers must treat null as "no values".
        /// </summary>
        private Dictionary<string, object> values;

        public void AddValue(string name, object value)
        {
            // Empty names are rejected as well as null, so "" can never be a key.
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            if (this.values == null)
            {
                this.values = new Dictionary<string, object>();
            }

            // Indexer assignment overwrites a duplicate name instead of throwing.
            this.values[name] = value;
        }

        /// <summary>
        /// Returns null both for a missing name and for a name stored with a null value; callers
        /// cannot tell the two apart.
        /// </summary>
        public object GetValue(string name)
        {
            object result;

            if (this.values != null)
            {
                this.values.TryGetValue(name, out result);
            }
            else
            {
                result = null;
            }

            return result;
        }

        /// <summary>
        /// The direct cast throws InvalidCastException when the stored value is not a VT; a missing
        /// name yields default(VT), e.g. 0 for int.
        /// </summary>
        public VT GetValue<VT>(string name)
        {
            object value;
            VT result;
            if (this.values != null && this.values.TryGetValue(name, out value))
            {
                result = (VT)value;
            }
            else
            {
                result = default(VT);
            }

            return result;
        }
    }

    /// <summary>
    /// General Action Item used for triggering commands
    /// </summary>
    public abstract class ActionItem<MT> : ActionItem
    {
        /// <summary>
        /// Maps Action to its factory; each factory returns null unless a subclass overrides it,
        /// and that null makes Execute a no-op.
        /// </summary>
        private EngineAction<MT> GetAction()
        {
            switch (this.Action)
            {
                case EngineActionType.Add:
                    return this.GetAddAction(this.ModelVariable);
                case EngineActionType.Change:
                    return this.GetChangeAction(this.ModelVariable);
                case EngineActionType.Remove:
                    return this.GetRemoveAction(this.ModelVariable);
                case EngineActionType.Update:
                    return this.GetUpdateAction(this.ModelVariable);
                case EngineActionType.Recalculate:
                    return this.GetRecalculateAction(this.ModelVariable);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Executes the Action specified by the engine
        /// </summary>
        public override sealed void Execute(MathEngine engine)
        {
            if(engine == null)
            {
                throw new ArgumentNullException("engine");
            }

            // The model is fetched before the action is resolved, so a retrieval and cache insert
            // happen even when no action is defined for this Action.
            MT model = engine.GetModel<MT>(this);
            EngineAction<MT> action = this.GetAction();
            // A model that cannot be found, or an action with no override, is skipped silently
            // rather than reported.
            if (model != null && action != null)
            {
                action(model, engine);
            }
        }


        #region Actions

        /// <summary>
        /// Derived items override only the factories they support; modelVariable names the variable
        /// the action targets.
        /// </summary>
        protected virtual EngineAction<MT> GetAddAction(string modelVariable)
        {
            return null;
        }

        protected virtual EngineAction<MT> GetRemoveAction(string modelVariable)
        {
            return null;
        }

        protected virtual EngineAction<MT> GetChangeAction(string modelVariable)
        {
            return null;
        }

        protected virtual EngineAction<MT> GetUpdateAction(string modelVariable)
        {
            return null;
        }

        protected virtual EngineAction<MT> GetRecalculateAction(string modelVariable)
        {
            return null;
        }

        #endregion
    }
}
