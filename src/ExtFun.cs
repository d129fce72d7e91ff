using System;

namespace ls
{
    public static class ExtFun
    {
        /// <summary>
        /// Turns the literal two-character sequences \n and \r into a real line feed and carriage
        /// return, so "a\r\nb" becomes "a", one CR LF line break, then "b".
        /// </summary>
        public static string ReplaceBreakLineChar(this string str)
        {
            string newStr = str;
            if (newStr.Contains(@"\n"))
            {
                newStr = newStr.Replace(@"\n", "\n");
            }
            if (newStr.Contains(@"\r"))
            {
                newStr = newStr.Replace(@"\r", "\r");
            }
            return newStr;
        }

        /// <summary>
        /// Decodes XML entities and line-break character references in extracted text. &amp;amp; is
        /// replaced last, so "&amp;amp;lt;" and "&amp;amp;#13;" become "&amp;lt;" and "&amp;#13;"
        /// and are not decoded a second time.
        /// </summary>
        public static string ReplaceEscapeChar(this string str)
        {
            string newStr = str;
            if (newStr.Contains(@"&gt;"))
            {
                newStr = newStr.Replace(@"&gt;", ">");
            }
            if (newStr.Contains(@"&lt;"))
            {
                newStr = newStr.Replace(@"&lt;", "<");
            }
            if (newStr.Contains(@"&quot;"))
            {
                newStr = newStr.Replace(@"&quot;", "\"");
            }
            if (newStr.Contains(@"&apos;"))
            {
                newStr = newStr.Replace(@"&apos;", @"'");
            }
            if (newStr.Contains(@"&#13;"))
            {
                newStr = newStr.Replace(@"&#13;", "\n");
            }
            if (newStr.Contains(@"&#x000A;"))
            {
                newStr = newStr.Replace(@"&#x000A;", "\n");
            }
            if (newStr.Contains(@"&#x0a"))
            {
                newStr = newStr.Replace(@"&#x0a;", "\n");
            }
            if (newStr.Contains(@"&#x0A"))
            {
                newStr = newStr.Replace(@"&#x0A;", "\n");
            }
            if (newStr.Contains(@"&#x000D;"))
            {
                newStr = newStr.Replace(@"&#x000D;", "\r");
            }
            if (newStr.Contains(@"&#x0d;"))
            {
                newStr = newStr.Replace(@"&#x0d;", "\r");
            }
            if (newStr.Contains(@"&#x0D;"))
            {
                newStr = newStr.Replace(@"&#x0D;", "\r");
            }
            if (newStr.Contains(@"&amp;"))
            {
                newStr = newStr.Replace(@"&amp;", @"&");
            }

            return newStr;
        }
    }
}
