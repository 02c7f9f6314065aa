using Newtonsoft.Json.Linq;

namespace Calsafen.ETL.Lib.Definition.Serialization
{
    public abstract class BaseEtlSerializer<T>
    {
        #region Serialize Methods

        public abstract JToken Serialize(T input);

        #endregion Serialize Methods

        #region Deserialize Methods

        /// <summary>
        /// Deserializes a json token into an object.
        /// </summary>
        /// <param name="jsonToken">json token to deserialize from</param>
        /// <returns>deserialized object</returns>
        public abstract T Deserialize(JToken jsonToken);

        /// <summary>
        /// Deserializes a json into an object.
        /// </summary>
        /// <param name="jsonToken">json to deserialize from.</param>
        /// <returns>object, or the default value for null or empty json.</returns>
        public virtual T Deserialize(string jsonToken)
        {
            // Null or empty text yields default(T) without parsing, so no exception is thrown for
            // it.
            if (string.IsNullOrEmpty(jsonToken))
            {
                return default(T);
            }
            // Malformed JSON makes JToken.Parse throw before the typed overload runs.
            return Deserialize(JToken.Parse(jsonToken));
        }

        #endregion Deserialize Methods
    }
}
