/*
 * Two IRestAnnotation implementations, each holding a fixed name and a typed value. The explicit
 * interface Value boxes the typed value, so callers that only know IRestAnnotation can still read
 * it.
 */
namespace Galdezo.Rest.Annotations
{
    public class RestBooleanAnnotation : IRestAnnotation
    {
        public string Name { get; }

        public bool Value { get; }

        /// <summary>
        /// Boxes the bool for callers that only see the interface.
        /// </summary>
        object IRestAnnotation.Value { get { return Value; } }

        public RestBooleanAnnotation(string name, bool value)
        {
            Name = name;
            Value = value;
        }
    }

    public class RestStringAnnotation : IRestAnnotation
    {
        public string Name { get; }

        public string Value { get; }

        object IRestAnnotation.Value { get { return Value; } }

        public RestStringAnnotation(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
}
