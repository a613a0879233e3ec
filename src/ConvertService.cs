/*
 * Gives IDHelper a lenient int conversion for bill-number serials.
 */
using System;

namespace Torvoza.Core {

    public static class ConvertService {
        /// <summary>
        /// 转为 int；null、DBNull 和非数字都为 0
        /// </summary>
        public static int ConvertToInt(object value) {
            try {
                return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
            }
            catch (FormatException) {
                // Only parse failures reach this; a value outside the int range still throws
                // OverflowException.
                return 0;
            }
        }
    }
}
