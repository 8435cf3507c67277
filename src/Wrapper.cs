namespace Caching
{
    /// <summary>
    /// Holds one value so it is saved as a JSON object, with the value under the key "Value".
    /// </summary>
    public class Wrapper<T>
    {
        public Wrapper(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
