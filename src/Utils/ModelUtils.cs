/*
 * Produces untaken names by appending an increasing number, including a variant capped at 30
 * characters for table elements. It also matches strings against case-insensitive wildcard
 * patterns, where '*' spans any run of characters and '?' exactly one.
 */
using System;
using System.Collections.Generic;
using VALRELIO.Runtime.Metadata.Model;

namespace VALRELIO.Studio.Metadata.Utils
{
    public static class ModelUtils
    {
        public static string GetUniqueName(IMetadataObject[] metadatas,string baseName)
        {
            string newName = baseName;
            bool hasMatch = true;
            int seqNo = 0;
            // Each new candidate restarts the full scan, since an earlier name may equal it.
            // Example: existing names Field and Field1 with base Field give Field, then Field1,
            // then Field2; with no match the base comes back unchanged.
            while (hasMatch)
            {
                hasMatch = false;
                foreach (IMetadataObject metadata in metadatas)
                {
                    if (metadata.Name == newName)
                    {
                        hasMatch = true;
                        seqNo++;
                        newName = baseName + seqNo;
                        break;
                    }
                }
            }
            return newName;
        }

        public static string GetUniqueStr(string[] existFullNames, string baseName)
        {
            // Candidates start at the base plus 1. Example: with no existing names, base T gives
            // T1; with T1 and T2 existing, T1 matches, seqNo 1 rebuilds T1, which matches again,
            // then T2 and finally T3.
            string newName = baseName+1;
            bool hasMatch = true;
            int seqNo = 0;
            while (hasMatch)
            {
                hasMatch = false;
                foreach (string fullname in existFullNames)
                {
                    if (fullname == newName)
                    {
                        hasMatch = true;
                        seqNo++;
                        newName = baseName + seqNo;
                        break;
                    }
                }
            }
            return newName;
        }

        /// <summary>
        /// 给table、index、foreigenkey取名字,长度不超过30
        /// </summary>
        /// <param name="existFullNames"></param>
        /// <param name="baseName"></param>
        /// <returns></returns>
        public static string GetTbElementUniqueStr(string[] existFullNames, string baseName)
        {
            int seqNo = 0;
            // Only the first candidate uses the truncated base; numbered candidates are built from
            // the full base and shortened below.
            string newName=baseName.Length > 30 ? baseName.Substring(0, 30) : baseName;
            bool hasMatch = true;
            while (hasMatch)
            {
                hasMatch = false;
                foreach (string fullname in existFullNames)
                {
                    if (fullname == newName)
                    {
                        hasMatch = true;
                        seqNo++;
                        newName = baseName + seqNo;
                        // Cuts just enough characters from the end of the base so that base plus
                        // number is exactly 30 long. Example: a 35-character base whose first 30
                        // characters clash gives base plus 1, 36 long; truncateLen 6 keeps 29
                        // characters plus 1.
                        if (newName.Length > 30)
                        {
                            int truncateLen = newName.Length - 30;
                            if (truncateLen < baseName.Length)
                            {
                                newName=baseName.Remove(baseName.Length-truncateLen)+ seqNo;
                            }                            
                        }
                        break;
                    }
                }
            }
            return newName;
        }

         #region 封装match

        public static bool IsMatch(string s, string pattern, bool wildStart=true)
        {
            // A null or empty pattern matches any string.
            if (string.IsNullOrEmpty(pattern))
            {
                return true;
            }
            try
            {
                // A trailing '*' is added, making this a prefix match; with wildStart a leading
                // one is added too, making it a substring match. Example: s CustomerOrder with
                // pattern order becomes *order* and matches; with wildStart false, order* fails.
                // Any exception, such as one from a null s, yields false.
                if (!pattern.EndsWith("*"))
                {
                    pattern += "*";
                }
                if (wildStart && !pattern.StartsWith("*"))
                {
                    pattern = "*" + pattern;
                }
                return CompareWildcard(s, pattern, true);
            }
            catch
            {
                return false;
            }
        }

        public static bool CompareWildcard(string wildString, string pattern, bool ignoreCase)
        {
            int patternIndex = 0;
            int wildStringIndex = 0;

            while (wildStringIndex != wildString.Length)
            {

                if (patternIndex >= pattern.Length)
                    return false;

                switch (pattern[patternIndex])
                {

                    // matches zero or more characters until the rest of the pattern can be matched
                    case '*':
                        // There are no characters after '*' so we found a match. 
                        if (patternIndex + 1 == pattern.Length)
                            return true;

                        while (wildStringIndex != wildString.Length)
                        { // guarantee a recursive match 
                            // Tries the rest of the pattern against each remaining suffix,
                            // skipping the fewest characters first, and succeeds on the first one
                            // that matches.
                            if (CompareWildcard(wildString.Substring(wildStringIndex), pattern.Substring(patternIndex + 1), ignoreCase))
                                return true;
                            wildStringIndex++;
                        }

                        return false;

                    // matches exactly one character 
                    case '?':
                        break;

                    default:
                        if (!ignoreCase && wildString[wildStringIndex] != pattern[patternIndex])
                            return false;

                        // Both characters are lowered with Char.ToLower, which uses the current
                        // culture.
                        if (ignoreCase && (Char.ToLower(wildString[wildStringIndex]) != Char.ToLower(pattern[patternIndex])))
                            return false;

                        break;

                }
                patternIndex++;
                wildStringIndex++;

            }
            if (wildStringIndex == wildString.Length)
            {

                // Once the string is used up, any leftover pattern must be empty or made only of
                // '*'; for example, an empty string matches * but not *?.
                if (patternIndex == pattern.Length || (pattern.Substring(patternIndex)).Replace("*", "") == "")

                    return true;
            }

            return false;
        }

        #endregion
    }
}
