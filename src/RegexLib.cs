/*
 * Holds the patterns the readers match: LS("key", "value") calls, Lua LS calls with any Lua string
 * delimiter, and ${LS:key,value} markup.
 */
namespace ls
{
    public class RegexLib
    {
        public const string CODE_REG_STR = @"LS([\s\t\n]*?)\(([\s\t\n]*?)""([\s\S]*?)""\s*,\s*""([\S\s]*?)""([\s\t\n]*?)\)";

        public const string LUA_CODE_REG_STR = @"LS([\s\t\n]*?)\(([\s\t\n]*?)(\[=*\[|\\\""|""|'|\[\[)([\S\s]*?)(\]=*\]|""|\\\""|'|\]\])(\s)*,(\s)*(\[=*\[|\\\""|""|'|\[\[)([\S\s]*?)(\]=*\]|\\\""|""|'|\]\])(\s)*\)";

        public const string LS_KEY_VALUE_REG_STR = @"\$\{LS:\s*([\s\S]*?)\s*,([^\$\n]*)\}";
    }
}
