namespace X.CommLib.Threader
{
    // 函数委托
    public class FunctionHelper
    {
        /// <summary>
        /// Result type comes first, then the parameter types.
        /// </summary>
        public delegate T Function<out T>();

        public delegate T Function<out T, in TV>(TV value);

        public delegate T Function<out T, in TV1, in TV2>(TV1 value1, TV2 value2);

        public delegate T Function<out T, in TV1, in TV2, in TV3>(TV1 value1, TV2 value2, TV3 value3);
    }
}
