/*
 * Loads translations from Localization txt files into a static dictionary and looks strings up in
 * it. Reload scans a base Localization folder and then one under the current language, first under
 * the working root and, only if that loads nothing, under its parent; later files overwrite
 * earlier keys. Each file is a series of top-level brace blocks read in pairs: the first non-empty
 * block is the ID and the next is its translation. Reload raises LanguageChanged afterwards,
 * Assign adds entries directly, and Translate falls back to its input.
 */
using System.Collections.Generic;
using System;
using Microsoft.Xna.Framework.Graphics;
using System.Text;
using Microsoft.Xna.Framework;

namespace Game
{
  public static class Localization
  {
    public static readonly bool FromSheet = false;

    private static readonly Dictionary<string, string> translations = new Dictionary<string, string>();
    public static Action LanguageChanged = null;

    static Localization()
    {
      if (translations.Count > 0)
      {
        FromSheet = true;
        return;
      }
      Reload();
    }

    public static void Reload()
    {
      if (!FromSheet)
      {
        translations.Clear();
        foreach (var root in new string[] { "", @"..\" })
          if (translations.Count == 0)
            foreach (var auxLanguage in new string[] { "", Game.Instance.Language })
              foreach (var filePath in Game.Instance.GetFiles(root + auxLanguage + @"Localization\", "txt"))
              {
                var bytes = Game.Instance.ContentLoad<byte[]>(filePath);
                var text = Encoding.UTF8.GetString(bytes, 0, bytes.Length);

                // braceDepth is -1 outside any block, so depth 0 marks a top-level block and
                // nested braces stay in the block text; for example {Hi} {Hello {name}} maps Hi to
                // Hello {name}.
                int braceDepth = -1, charIndex = 0, textBlockStartIndex = -1;
                string translationID = null;
                foreach (var c in text)
                {
                  if (c == '{')
                  {
                    braceDepth++;
                    if (braceDepth == 0)
                      textBlockStartIndex = charIndex;
                  }

                  if (c == '}')
                  {
                    if (braceDepth == 0)
                    {
                      var translation = text.Substring(textBlockStartIndex + 1, charIndex - textBlockStartIndex - 1);
                      translation = translation.Trim();
                      // Blocks that are empty after trimming are skipped, so they neither start
                      // nor complete a pair.
                      if (!string.IsNullOrEmpty(translation))
                      {
                        if (string.IsNullOrEmpty(translationID))
                          translationID = translation;
                        else
                        {
                          translations[translationID] = translation;
                          translationID = null;
                        }
                      }
                    }
                    braceDepth--;
                  }
                  // A stray closing brace would push depth below -1; clamping it keeps later
                  // blocks recognised.
                  if (braceDepth <= -1)
                  {
                    braceDepth = -1;
                  }
                  charIndex++;
                }
                if (!string.IsNullOrEmpty(translationID))
                  translations[translationID] = text.Substring(textBlockStartIndex + 1, charIndex - textBlockStartIndex - 1).Trim();
              }

        if (LanguageChanged != null)
          LanguageChanged();
      }
    }

    public static void Assign(string id, string content)
    {
      // Only the key is trimmed; the content is stored exactly as given.
      translations[id.Trim()] = content;
    }

    /// <summary>
    /// Null or empty ids come back unchanged; otherwise the trimmed id is returned when no
    /// translation exists.
    /// </summary>
    public static string Translate(string id)
    {
      if (!string.IsNullOrEmpty(id))
      {
        id = id.Trim();
        string translation = null;
        if (translations.TryGetValue(id, out translation))
          id = translation;
      }
      return id;
    }
  }
}
