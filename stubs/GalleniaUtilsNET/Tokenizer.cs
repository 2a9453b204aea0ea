// Replaces the maker's GalleniaUtilsNET.Tokenizer, which is not to be had; written from its callers here.
using System.Collections;
using System.Text;

namespace GalleniaUtilsNET
{
    /// <summary>
    /// Splits a command into tokens at spaces and tabs. A double-quoted run stays in one token,
    /// spaces and quotes included.
    /// </summary>
    public class Tokenizer
    {
        private ArrayList tokens = new ArrayList();

        public Tokenizer(string text)
        {
            StringBuilder token = new StringBuilder();
            bool quoted = false;
            foreach (char c in text)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                }
                if (!quoted && (c == ' ' || c == '\t'))
                {
                    if (token.Length > 0)
                    {
                        tokens.Add(token.ToString());
                        token.Length = 0;
                    }
                }
                else
                {
                    token.Append(c);
                }
            }
            if (token.Length > 0)
            {
                tokens.Add(token.ToString());
            }
        }

        public int Count
        {
            get { return tokens.Count; }
        }

        public string this[int index]
        {
            get { return (string)tokens[index]; }
        }
    }
}
