using System;

namespace X.CommLib.DbTools
{
    /// <summary>
    /// Access数据类型
    /// </summary>
    public enum AccessDataType
    {
        /// <summary>
        /// 未知类型
        /// </summary>
        Unknow = 0,
        /// <summary>
        /// 指定有符号的 8 字节（64 位）整数。
        /// </summary>
        BigInt = 20,
        /// <summary>
        /// 指定二进制值。
        /// </summary>
        Binary = 128,
        /// <summary>
        /// 指定布尔值。
        /// </summary>
        Boolean = 11,
        /// <summary>
        /// 指定字符值。
        /// </summary>
        Char = 129,
        /// <summary>
        /// 指定货币值。
        /// </summary>
        Currency = 6,
        /// <summary>
        /// 指定日期值。
        /// </summary>
        Date = 7,
        /// <summary>
        /// 指定日期值。
        /// </summary>
        DBTimeStamp = 135,
        /// <summary>
        /// 指定固定精度和小数位数的精确数值。
        /// </summary>
        Decimal = 14,
        /// <summary>
        /// 指定双精度浮点值。
        /// </summary>
        Double = 5,
        /// <summary>
        /// 指定全局唯一标识符 (GUID)。
        /// </summary>
        Guid = 72,
        /// <summary>
        /// IDispatch 接口上的指针。
        /// </summary>
        Dispatch = 9,
        /// <summary>
        /// 指定有符号的 4 字节（32 位）整数。
        /// </summary>
        Integer = 3,
        /// <summary>
        /// 指定长二进制 (OLE 对象) 值。
        /// </summary>
        LongVarBinary = 205,
        /// <summary>
        /// 指定长字符串值。
        /// </summary>
        LongVarChar = 201,
        /// <summary>
        /// 指定长度可变的 Unicode 字符串值。
        /// </summary>
        LongVarWChar = 203,
        /// <summary>
        /// 指定精确数值。
        /// </summary>
        Numeric = 131,
        /// <summary>
        /// 指定单精度浮点值。
        /// </summary>
        Single = 4,
        /// <summary>
        /// 指定有符号的 2 字节（16 位）整数。
        /// </summary>
        SmallInt = 2,
        /// <summary>
        /// 指定无符号的 1 字节（8 位）整数。
        /// </summary>
        UnsignedTinyInt = 17,
        /// <summary>
        /// 指定可变长度的二进制值。
        /// </summary>
        VarBinary = 204,
        /// <summary>
        /// 指定字符串值。
        /// </summary>
        VarChar = 200,
        /// <summary>
        /// 指定为 Object 类型（该 COM 假定的类型）的自动化变量。
        /// </summary>
        Variant = 12,
        /// <summary>
        /// 指定可变长度的 Unicode 字符串值。
        /// </summary>
        VarWChar = 202,
        /// <summary>
        /// 指定 Unicode 字符串值。
        /// </summary>
        WChar = 130,
    }
}
