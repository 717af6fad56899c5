// Stand-in for Valheim's Localization: $tokens replaced by their words, written from the plug-in's calls.
using System.Collections.Generic;
using System.Text;

public class Localization
{
    private static Localization m_instance;

    // Words by token (without the '$'); a token with no word is left as it is.
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        { "KEY_Use", "E" }
    };

    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
            }
            return m_instance;
        }
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
        {
            return text;
        }
        StringBuilder result = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != '$')
            {
                result.Append(text[i]);
                i++;
                continue;
            }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_'))
            {
                end++;
            }
            string key = text.Substring(i + 1, end - i - 1);
            string word;
            result.Append(key.Length > 0 && m_translations.TryGetValue(key, out word) ? word : text.Substring(i, end - i));
            i = end;
        }
        return result.ToString();
    }
}
