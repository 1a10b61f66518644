/*
 * Exercises EnumExtensions on a private [Flags] enum: one instance combines every declared member
 * into 63, another receives Aaa | Bbb | Ccc as one combined value.
 */
using System;

namespace X.CommLib.Miscellaneous
{
    /// <summary>
    /// 枚举扩展
    /// </summary>
    class EnumExtensionsTester
    {
        private void Test()
        {
            var values = EnumExtensions<TestNum>.GetValues();
            var enums = new EnumExtensions<TestNum>(values);
            var enumsVal = new EnumExtensions<TestNum>(TestNum.Aaa | TestNum.Bbb | TestNum.Ccc);
        }

        [Flags]
        enum TestNum:int
        {
            Aaa=1,
            Bbb=2,
            Ccc=4,
            Ddd=8,
            Eee=16,
            Fff=32
        }
    }
}
