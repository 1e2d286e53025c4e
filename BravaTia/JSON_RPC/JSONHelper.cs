using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BravaTia.JSON_RPC
{
    /// <summary>
    /// Pulls the method name, the params and the id out of JSON-RPC text with regular expressions,
    /// not a JSON parser; each Try method returns whether its piece was found.
    /// </summary>
    public static class JSONHelper
    {
        public static bool TryClassAndMethodeName(string url, out string className, out string methodeName)
        {
            className = methodeName = string.Empty;
            string regexMethod = "\"method\":\\s*\".+?\"";
            Match match = Regex.Match(url, regexMethod);
            if (match.Success)
            {
                string fullName = match.Value;
                fullName = Regex.Replace(fullName, "\"method\":\\s*\"", "").Replace("\"", "");
                if (fullName.Contains('.'))
                {
                    // Splits at the first dot: "method": "Light.Set.On" gives className "Light"
                    // and methodeName "Set.On". Without a dot both stay empty and the method
                    // returns false.
                    methodeName = fullName.Remove(0, fullName.IndexOf('.') + 1);
                    className = fullName.Remove(fullName.IndexOf('.'));
                }
            }
            return className != string.Empty;
        }

        public static bool TryParamsList(string url, out List<string> paramsList)
        {
            paramsList = new List<string>();
            string regexMethod = "(\"params\":.?.?{.+?})";
            Match match = Regex.Match(url, regexMethod);
            if (match.Success)
            {
                string temp = match.Value;
                // The lazy match ends at the first closing brace, so "params":
                // {"Property":"a","Property":"b"} becomes "a","b" and splits into two items that
                // keep their quotes.
                temp = Regex.Replace(temp, "(\"params\":.?.?{)", "").Replace("}", "");
                temp = Regex.Replace(temp, "\"Property\":", "");
                paramsList = temp.Split(',').ToList<string>();
            }
            // Once the pattern matches, Split yields at least one item, so this is false only when
            // no params were found.
            return paramsList.Count > 0;
        }

        public static bool TryID(string url, out int id)
        {
            string temp = string.Empty;
            id = -1;
            string regexMethod = "\"id\":\\s*\\d+";
            Match match = Regex.Match(url, regexMethod);
            if (match.Success)
            {
                temp = Regex.Replace(match.Value, "\"id\":\\s*", "").Replace("\"", "").Replace("}", "");
                // An id too long for Int32, such as eleven digits, makes TryParse fail and set id
                // to 0; with no match, id stays -1.
                return Int32.TryParse(temp, out id);
            }
            else
            {
                return false;
            }
        }
    }
}
