using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using Xamarin.Forms;

namespace NorvoRo
{
    public class Tools
    {
        /// <summary>
        /// Created lazily by parseDateField and shared by all callers.
        /// </summary>
        public static CultureInfo enUS;

        /// <summary>
        /// Shifts each character up by one code point; a null string throws.
        /// </summary>
        public static string encodePwd(string str)
        {
            int v;
            char[] ch = new char[str.Length];
            for (int i = 0; i < str.Length; i++)
            {
                v = (int)str[i] + 1;
                ch[i] = (char)v;
            }

            return new string(ch);
        }

        public static SkiaSharp.SKColor htmlToSKColor(string htmlColor)
        {
            if (String.IsNullOrEmpty(htmlColor))
            {
                return SkiaSharp.SKColors.Blue;
            }

            if (htmlColor.StartsWith("#"))
            {
                return SkiaSharp.SKColor.Parse(htmlColor);
            }

            if (htmlColor.StartsWith("rgba("))
            {
                var toks = htmlColor.Substring(5).Split(",".ToCharArray());
                if (toks.Length == 4)
                {
                    // Alpha is given as 0-1, e.g. "0.5" gives 127; the closing ")" is cut off by
                    // atoi and atof, which stop at the first non-number character.
                    return new SkiaSharp.SKColor((byte)Tools.atoi(toks[0]), (byte)Tools.atoi(toks[1]), (byte)Tools.atoi(toks[2]), (byte)(Tools.atof(toks[3]) * 255));
                }
            }

            if (htmlColor.StartsWith("rgb("))
            {
                var toks = htmlColor.Substring(4).Split(",".ToCharArray());
                if (toks.Length == 3)
                {
                    return new SkiaSharp.SKColor((byte)Tools.atoi(toks[0]), (byte)Tools.atoi(toks[1]), (byte)Tools.atoi(toks[2]));
                }
            }

            return SkiaSharp.SKColors.Blue;
        }

        public static bool parseDateField(string val, out DateTime date)
        {
            if (val == null || val.Length < 4)
            {
                date = DateTime.MinValue;
                return false;
            }

            if (val.Length == 4)
            {
                // Year only.
                int year = Tools.atoi(val);
                // A 4-character value that atoi turns into 0 or less is no year.
                if (year < 1)
                {
                    date = DateTime.MinValue;
                    return false;
                }

                date = new DateTime(year, 1, 1);
                return true;
            }

            if (Tools.enUS == null)
            {
                Tools.enUS = new CultureInfo("en-US");
            }

            if (val.Length == 7)
            {
                // Year-month values use the en-US culture so the result does not depend on device
                // settings.
                return DateTime.TryParseExact(val, "yyyy-MM", Tools.enUS, DateTimeStyles.None, out date);
            }

            // Try this ISO 8601 style format.
            return DateTime.TryParse(val, out date);
        }

        /// <summary>
        /// Same as the C version of atoi.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static int atoi(string str)
        {
            try
            {
                // The C version truncates at the first character it encounters that is not a numberic character or not a leading '-' or '+'.
                bool foundDigit = false;
                for (int i = 0; i < str.Length; i++)
                {
                    // Leading signs and spaces are kept because Convert.ToInt32 accepts them; any
                    // other text cut off leaves only the number.
                    if (str[i] >= '0' && str[i] <= '9')
                    {
                        foundDigit = true;
                    }
                    else if (foundDigit == false && (str[i] == '+' || str[i] == '-' || str[i] == ' '))
                    {
                        // Ok.
                    }
                    else
                    {
                        // This is C!
                        str = str.Substring(0, i);
                        break;
                    }
                }

                return Convert.ToInt32(str);
            }
            catch (Exception)
            {
                // Null, empty, overflow and bad input all return 0, as C atoi would.
                return 0;
            }
        }

        /// <summary>
        /// Same as the C version of atof.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static double atof(string str)
        {
            try
            {
                // Only a leading space triggers trimming.
                if (str.Length > 0 && str[0] == ' ')
                    // Strip surrounding whitespace.
                    str = str.Trim();

                // The C version truncates at the first character it encounters that is not a numberic character or not a leading '-' or '+'.
                for (int i = 0; i < str.Length; i++)
                {
                    if (str[i] == '+' && i == 0) { }
                    else if (str[i] == '-' && i == 0) { }
                    else if (str[i] == '.') { }
                    else if (str[i] >= '0' && str[i] <= '9') { }
                    else
                    {
                        // This is C!
                        str = str.Substring(0, i);
                        break;
                    }
                }

                return Convert.ToDouble(str, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static string cleanForUrl(string str)
        {
            if (str == null)
            {
                return "";
            }

            // Percent signs are encoded first; done later they would double-encode the escapes
            // added by the next lines.
            str = str.Replace("%", "%25");      // Must do this 1st.
            str = str.Replace(" ", "%20");
            str = str.Replace("&", "%26");
            str = str.Replace("=", "%3D");
            str = str.Replace("#", "%23");
            str = str.Replace("?", "%3F");
            str = str.Replace("/", "%2F");
            str = str.Replace("\n", "%0A");
            str = str.Replace("\r", "");
            str = str.Replace("\t", "%20");   // Tabs often show up in copy/pasted lat/lon values.
            str = str.Replace("\\", "%5C");

            return str;
        }

        public static string cleanForCsv(string text)
        {
            if (text == null)
            {
                return "";
            }

            return text.Replace("\"", "\"\"");
        }

        public static string cleanForSql(string text)
        {
            if (text == null)
            {
                return "";
            }

            return text.Replace("'", "''");
        }

        public static string cleanForHtml(string innerText)
        {
            if (innerText == null)
            {
                innerText = "";
            }

            return innerText.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        public static string cleanForXml(string innerText)
        {
            if (innerText == null)
            {
                return "";
            }

            return innerText.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        /// <summary>
        /// Remove non-printing chars from test, but allow new lines and tabs.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string cleanCtrlChars(string text)
        {
            char[] chars = text.ToCharArray();
            bool modified = false;

            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] < 32 && chars[i] != '\t' && chars[i] != '\n' && chars[i] != '\r')
                {
                    chars[i] = ' ';
                    modified = true;
                }
            }

            if (modified)
            {
                return new string(chars);
            }
            else
            {
                return text;
            }
        }

        /// <summary>
        /// Clean string having slashes and quotes so that the string can be returned within JSON.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string cleanForJson(string text)
        {
            if (text == null)
            {
                return "";
            }

            // Backslashes are escaped first so the backslashes added by the next lines are not
            // doubled.
            text = text.Replace("\\", "\\\\");  // This must be 1st.

            text = text.Replace("\"", "\\\"");

            text = text.Replace("\r", "\\r");
            text = text.Replace("\n", "\\n");
            text = text.Replace("\t", "\\t");
            text = text.Replace("\0", "");

            // Only these two control characters are turned into spaces; others in between pass
            // through.
            text = text.Replace((char)31, ' ');
            text = text.Replace((char)11, ' ');

            return text;
        }

        /// <summary>
        /// Removed troublesome chars from text so it can be properly output as a string in javascript code.
        /// Client side javascript only.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string cleanForJs(string text)
        {
            if (text == null)
            {
                return "";
            }

            text = text.Replace("\\", "\\\\");
            text = text.Replace("'", "\\'");

            return text;
        }

        /// <summary>
        /// Clean layer name if it's too long.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string cleanLayerName(string name)
        {
            int maxLabelLen = 49;

            name = Tools.cleanTagName(name);

            if (name.Length > maxLabelLen)
            {
                int xlen = name.Length - maxLabelLen;

                xlen += 3;  // Extra space for the three dots.

                // Cuts the middle out so start and end stay, e.g. 60 characters gives xlen 14,
                // halflen 23, result 23 + 3 + 23 = 49.
                int halflen = (name.Length / 2) - (xlen / 2);

                return name.Substring(0, halflen) + "..." + name.Substring(halflen + xlen);
            }
            else
            {
                return name;
            }
        }

        /// <summary>
        /// Remove troublesome characters for use as part of a comma separated file.
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        public static string cleanTagName(string tag)
        {
            // A null tag throws; cleanLayerName relies on this returning non-null.
            return tag.Replace("\"", "").Replace("'", "").Replace(":", "").Replace("<", "").Replace(">", "").Replace("&", "and").Replace("=", "");
        }

        /// <summary>
        /// Remove weird chars from names used in a file name.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string cleanForFileName(string name)
        {
            // The set of invalid characters depends on the platform the app runs on.
            var invalid = System.IO.Path.GetInvalidFileNameChars();
            var invalidAsString = new string(invalid);

            for (int ch = 0; ch < invalidAsString.Length; ch++)
            {
                char c = invalidAsString[ch];
                name = name.Replace(c.ToString(), "");
            }

            return name;
        }

        /// <summary>
        /// Extrat files from a zip file.
        /// </summary>
        /// <param name="zipFile"></param>
        /// <param name="outDir"></param>
        /// <returns></returns>
        public static bool Unzip(string zipFile, string outDir)
        {
            byte[] data = new byte[1024 * 4];
            string outputPath;

            if (!File.Exists(zipFile))
            {
                return false;
            }

            Directory.CreateDirectory(outDir);

            // A trailing separator makes the prefix check below match only paths inside the
            // folder, not sibling folders with the same start.
            string fullOutDir = Path.GetFullPath(outDir);
            if (!fullOutDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullOutDir += Path.DirectorySeparatorChar;
            }

            using (FileStream fs = new FileStream(zipFile, FileMode.Open, FileAccess.Read))
            {
                using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        outputPath = Path.GetFullPath(Path.Combine(fullOutDir, entry.FullName));
                        // Entries whose path leads outside the output folder are skipped.
                        if (!outputPath.StartsWith(fullOutDir, StringComparison.Ordinal))
                        {
                            continue;
                        }

                        // Folders are made for entries in subfolders; directory entries have no file.
                        Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
                        if (entry.Name.Length == 0)
                        {
                            continue;
                        }

                        using (Stream file = entry.Open())
                        {
                            using (FileStream outfile = new FileStream(outputPath, FileMode.Create))
                            {
                                while (true)
                                {
                                    var readBytes = file.Read(data, 0, data.Length);
                                    if (readBytes == 0)
                                    {
                                        break;
                                    }

                                    outfile.Write(data, 0, readBytes);
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }


        /// <summary>
        /// Convert double to int the C code does.
        /// </summary>
        /// <param name="deg"></param>
        /// <returns></returns>
        public static int d2i(double deg)
        {
            int res;

            // This is how the C++ code does it.
            if (deg > 0)
            {
                // The small bias pushes values just under a step up before truncation, e.g.
                // 0.12345679999 becomes 1234568, away from zero for both signs.
                res = (int)((deg + 0.00000004) * 10000000);
            }
            else
            {
                res = (int)((deg - 0.00000004) * 10000000);
            }

            return res;
        }

    }
}
