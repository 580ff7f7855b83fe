namespace DorraDex
{
    using System.Globalization;
    using System.Text;

    public class HttpUtility
    {
        /// <summary>
        /// Escapes the four markup characters and writes characters above 159 as decimal
        /// references, a surrogate pair as one. For example, 'é' (233) becomes "&amp;#233;".
        /// Apostrophes are left as they are, which is enough inside element text.
        /// </summary>
        public static string HtmlEncode(string text)
        {
            if (text == null)
                return null;

            StringBuilder sb = new StringBuilder(text.Length);

            int len = text.Length;
            for (int i = 0; i < len; i++)
            {
                switch (text[i])
                {
                    case '<':
                        sb.Append("&lt;");
                        break;
                    case '>':
                        sb.Append("&gt;");
                        break;
                    case '"':
                        sb.Append("&quot;");
                        break;
                    case '&':
                        sb.Append("&amp;");
                        break;
                    default:
                        // Characters 127–159 are copied as they are; control characters below 32
                        // are copied too.
                        if (text[i] > 159)
                        {
                            sb.Append("&#");
                            sb.Append((char.IsSurrogatePair(text, i) ? char.ConvertToUtf32(text, i++) : text[i]).ToString(CultureInfo.InvariantCulture));
                            sb.Append(";");
                        }
                        else
                            sb.Append(text[i]);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
