/*
 * Builds a short identifier from the first four characters of a new GUID followed by the absolute
 * value of that GUID string's hash code.
 */
using System;

namespace VALRELIO.Studio.Metadata.Utils
{
    /// <summary>
    /// ID生成工具类
    /// </summary>
    public static class IDUtils
    {
        /// <summary>
        /// 产生较短的唯一ID号
        /// </summary>
        /// <returns></returns>
        public static string GetShortUniqueID()
        {
            string id = Guid.NewGuid().ToString();
            return id.Substring(0, 4) + Math.Abs(id.GetHashCode());
        }
    }
}
