/*
 * Defines the model cache contract MathEngine relies on, plus helpers that parse numeric parts out
 * of '@'-separated model keys built with the two format patterns.
 */
using System;

namespace AlneDex.ProcurementProcedureProfile.Math.ModelStorage
{
    public abstract class ModelStorageEngine
    {
        public const string CONTEXT_MODEL_KEY_ID_PATTERN = "{0}@{1}";
        public const string MODEL_KEY_UID_PATTERN = "{0}@{1}@{2}";

        private static readonly char[] CONTEXT_MODEL_TYPE_KEY_DELIMITER = new char[] { '@' };

        public abstract void Persist();
        public abstract void MarkToRemove(string engineModelType, long id);
        public abstract bool IsMarkedToRemove(string engineModelType, long id);
        public abstract void MarkToSumChildrens(string engineModelType, long id);
        public abstract bool IsMarkedToSumChildrens(string engineModelType, long id);
        public abstract void AddModel(string engineModelType, string modelKey, object model);
        public abstract bool GetModel<MT>(string engineModelType, string modelKey, out MT model);
        public abstract bool HasModel(string engineModelType, long id);

        /// <summary>
        /// The whole key must parse as a long, so "42" gives 42. Anything else throws a plain
        /// Exception naming the key.
        /// </summary>
        public static long ModelKeyExtractor(string modelKey)
        {
            long id;
            if (!long.TryParse(modelKey, out id))
            {
                throw new Exception(String.Format("Malformed model key \"{0}\". Id is missing.", modelKey));
            }

            return id;
        }

        public static void ModelKeyExtractor(string modelKey, out long nieId)
        {
            // Reads the part after the first '@', so "12@34" gives nieId 34. A key without '@'
            // throws IndexOutOfRangeException on the index before any parse.
            string piEngineModelTypeId = modelKey.Split(ModelStorageEngine.CONTEXT_MODEL_TYPE_KEY_DELIMITER)[1];
            if (!long.TryParse(piEngineModelTypeId, out nieId))
            {
                throw new Exception(String.Format("Malformed model key \"{0}\". NieId is missing.", modelKey));
            }
        }

        public static void ModelKeyExtractor(string modelKey, out long aggId, out long nieid)
        {
            // Expects aggId@nieid, so "12@34" gives aggId 12 and nieid 34. Parts after a second
            // '@' are ignored.
            string[] modelKeySplitted = modelKey.Split(ModelStorageEngine.CONTEXT_MODEL_TYPE_KEY_DELIMITER);
            string piAggIdStr = modelKeySplitted[0];
            string piEngineModelTypeId = modelKeySplitted[1];
            if (!long.TryParse(piAggIdStr, out aggId))
            {
                throw new Exception(String.Format("Malformed model key \"{0}\". AggId is missing.", modelKey));
            }
            if (!long.TryParse(piEngineModelTypeId, out nieid))
            {
                throw new Exception(String.Format("Malformed model key \"{0}\". NieId is missing.", modelKey));
            }
        }

        public static void ModelKeyExtractor(string modelKey, out long id, out string uid)
        {
            // Expects id@uid, with uid taken unparsed, so "7@abc" gives id 7 and uid "abc". For a
            // key made with MODEL_KEY_UID_PATTERN, only the second part becomes uid.
            string[] modelKeySplitted = modelKey.Split(ModelStorageEngine.CONTEXT_MODEL_TYPE_KEY_DELIMITER);
            string piId = modelKeySplitted[0];
            uid = modelKeySplitted[1];
            if (!long.TryParse(piId, out id))
            {
                throw new Exception(String.Format("Malformed model key \"{0}\". Id is missing.", modelKey));
            }
        }
    }
}
