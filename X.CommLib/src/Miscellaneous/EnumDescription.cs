/*
 * ToString and the static GetDescriptions both hand the value to
 * ObjectDetailOutput.GetDescription. The constraint only requires a struct, so non-enum value
 * types are also accepted.
 */
namespace X.CommLib.Miscellaneous
{
/// <summary>
/// 提供Enum编辑时中文输出支持
/// </summary>
/// <typeparam name="T"></typeparam>
    public class EnumDescription<T> where T : struct
    {   
        public EnumDescription(T enumValue)
        {
            EnumValue = enumValue;
        }
        public T EnumValue { get; set; }
        public static string GetDescriptions(T enumValue)
        {
            ObjectDetailOutput output = new ObjectDetailOutput(enumValue);
            return output.GetDescription();
        }
        public override string ToString()
        {
            return GetDescriptions(EnumValue);
        }
    }
}
