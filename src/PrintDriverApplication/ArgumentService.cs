/*
 * Joins the given arguments into one command-line string that a Windows program will split back
 * into the same arguments. Each argument is wrapped in double quotes and separated by a single
 * space. Backslashes and embedded quotes are escaped under the usual Windows rule: backslashes are
 * literal unless a quote follows them. An empty array gives an empty string, and an empty argument
 * gives "".
 */
using System.Linq;
using System.Text;

namespace DocuSign.PrintDriverApplication
{
    public class ArgumentService
    {
        public static string ProtectArguments(params string[] args)
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (string arg in args)
            {
                // Counts a run of backslashes whose escaping depends on the character that follows
                // it, so the run is written only once that character is known.
                int backslashes = 0;
                if (stringBuilder.Length > 0)
                {
                    stringBuilder.Append(" ");
                }
                // Protect the argument
                stringBuilder.Append('"');
                foreach (char c in arg)
                {
                    if (c == '\\')
                    {
                        backslashes++;
                    }
                    else
                    {
                        if (c == '"')
                        {
                            // Backslashes before a quote must be doubled, then the quote escaped,
                            // e.g. a\"b becomes a\\\"b inside the quotes.
                            stringBuilder.Append(new string('\\', backslashes * 2));
                            backslashes = 0;
                            stringBuilder.Append("\\\"");
                        }
                        else
                        {
                            // Before any other character, backslashes are literal and are written
                            // out unchanged.
                            if (backslashes > 0)
                            {
                                stringBuilder.Append(new string('\\', backslashes));
                                backslashes = 0;
                            }
                            stringBuilder.Append(c);
                        }
                    }
                }
                if (backslashes > 0)
                {
                    stringBuilder.Append(new string('\\', backslashes));
                }
                // Protect the end of the argument
                stringBuilder.Append(new string('\\', backslashes));
                stringBuilder.Append('"');
            }

            return stringBuilder.ToString();
        }
    }
}
