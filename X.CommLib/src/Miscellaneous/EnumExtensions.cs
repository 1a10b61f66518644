/*
 * Wraps a value of a [Flags] enum T and works on its bits as 64-bit integers through
 * Convert.ToInt64, turning results back into T with Enum.ToObject. The constructors check T at run
 * time and OR the given members into EnumValue through Combin. Has, Is, Add and Remove test or
 * change bits against that stored value; Add and Remove return a new value and leave EnumValue as
 * it was. GetValues, Parse and GetDescriptions work on the enum type alone, and GetEnumValues and
 * ToString list the declared members contained in the current value.
 */
using System;
using System.ComponentModel;

namespace X.CommLib.Miscellaneous
{
    /// <summary>
    /// 枚举扩展类型【仅支持使用Flags属性枚举】
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class EnumExtensions<T>
        where T:struct
    {
        #region 静态方法

        /// <summary>
        /// 获取指定枚举类型的枚举值
        /// </summary>
        /// <returns></returns>
        public static T[] GetValues()
        {
            // Enum.GetValues returns a non-generic Array, so it is copied to object[] before each
            // item is unboxed to T.
            var vals = Enum.GetValues(typeof(T));
            var objs = new object[vals.Length];
            vals.CopyTo(objs, 0);
            return Array.ConvertAll(objs, val => (T)val);
        }

        /// <summary>
        /// 组合枚举值
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        public static T Combin(params T[] values)
        {
            // Starts from the zero value of T and ORs each member in as a long; Aaa(1) and Ccc(4)
            // give 1 | 4 = 5, which Enum.ToObject turns back into Aaa | Ccc, and no values give 0.
            var newVal =  Convert.ToInt64(default(T));
            Array.ForEach(values, val => newVal |= Convert.ToInt64(val));
            return (T)Enum.ToObject(typeof(T), newVal);
        }

        #endregion

        #region 构造函数

        /// <summary>
        /// 枚举实体
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public EnumExtensions(string value):this(Parse(value))
        {
            
        }

        /// <summary>
        /// 枚举实体
        /// </summary>
        public EnumExtensions(params T[] values)
        {
            // The struct constraint admits any value type, so the enum and Flags checks happen
            // here at run time, before Combin is reached.
            var type = typeof(T);
            if (!type.IsEnum)
            {
                throw new NotSupportedException("当前仅支持枚举类型操作");
            }
            var flags = type.GetCustomAttributes(typeof(FlagsAttribute), true);
            if (flags == null || flags.Length == 0)
            {
                throw new InvalidEnumArgumentException("仅支持使用Flags属性枚举值");
            }
            // EnumValue is set only here, so an instance keeps one value for its lifetime.
            EnumValue = Combin(values);
        }

        #endregion

        #region 方法

        /// <summary>
        /// 返回字符串信息
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Joins the names of the contained members, e.g. "Aaa | Ccc" for the value 5.
            var enumValues = GetEnumValues();
            var values = Array.ConvertAll(enumValues, val => Convert.ToString(val));
            return string.Join(" | ", values);
        }

        /// <summary>
        /// 进行转换
        /// </summary>
        /// <returns></returns>
        public T[] GetEnumValues()
        {
            // A declared member is listed when all its bits are set; a member whose value is 0
            // passes Has for every value.
            return Array.FindAll(GetValues(), Has);
        }

        /// <summary>
        /// 判断包函
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool Has(T value)
        {
            // True when every bit of value is set: EnumValue 5 with value 4 gives 5 & 4 = 4, true,
            // while value 6 gives 4, false.
            return (Convert.ToInt64(EnumValue) & Convert.ToInt64(value)) == Convert.ToInt64(value);
        }

        /// <summary>
        /// 判断和指定枚举值相符
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool Is(T value)
        {
            // Compares whole values, so Aaa | Ccc Has Aaa but is not Is(Aaa).
            return Convert.ToInt64(EnumValue) == Convert.ToInt64(value);
        }

        /// <summary>
        /// 添加指定的枚举值
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        public T Add(params T[] values)
        {
            // Appends the current EnumValue to the given members and combines them all.
            var newValues = new T[values.Length+1];
            Array.Copy(values, newValues,values.Length);
            newValues[values.Length] = EnumValue;
            return Combin(newValues);
        }

        /// <summary>
        /// 移除
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public T Remove(T value)
        {
            // Clears the bits of value: 7 & ~2 = 5.
            var newVal = Convert.ToInt64(EnumValue) & ~Convert.ToInt64(value);
            return (T)Enum.ToObject(typeof(T), newVal);
        }

        #endregion

        #region 静态方法

        /// <summary>
        /// 转换
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static T Parse(string value)
        {
            return (T)Enum.Parse(typeof(T), value);
        }

        /// <summary>
        /// 转换
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static T Parse(object value)
        {
            // Formats the object to text first, so a boxed T, its name or a plain number all go
            // through Enum.Parse.
            return Parse(string.Format("{0}", value));
        }

        /// <summary>
        /// 尝试转换指定字符串为枚举值，如果转换失败则返回为指定的默认值
        /// </summary>
        /// 
        /// <returns>
        /// <para>The enum value</para>
        /// </returns>
        /// <param name="value">Enum value name.</param>
        /// <param name="defaultValue">默认值</param>
        public static T TryParse(object value,T defaultValue)
        {
            // A combination such as the value 3 or the name list "Aaa, Bbb" is not a single
            // declared member, so it yields defaultValue.
            var isDefined = Enum.IsDefined(typeof(T),value);
            return isDefined? Parse(value) : defaultValue;
        }

        /// <summary>
        /// 获取枚举描述符
        /// </summary>
        /// <returns></returns>
        public static EnumDescription<T>[] GetDescriptions()
        {
            var vals = GetValues();
            // Each declared member gets one EnumDescription<T>, in the order GetValues returns
            // them.
            return Array.ConvertAll(vals, value => new EnumDescription<T>(value));
        }

        #endregion

        /// <summary>
        /// 枚举值
        /// </summary>
        public T EnumValue { get; private set; }
    }
}
