/*
 * Reads, tests, writes and deletes the single global "AlternativeHosting" setting through
 * Configuration.Configuration. An unset value reads as null.
 */
using System.Security.Cryptography;

namespace ObnoRo.Util
{
  class AlternativeHosting
  {
    public static string GetAlternativeHosting()
    {
      return Configuration.Configuration.ReadGlobal("AlternativeHosting", null);
    }

    public static bool IsAlternativeHostingConfigured()
    {
      // Whitespace-only values count as not configured, though GetAlternativeHosting still returns
      // them.
      return !string.IsNullOrWhiteSpace(Configuration.Configuration.ReadGlobal("AlternativeHosting", null));
    }

    public static void SetAlternativeHosting(string alternativeHosting)
    {
      Configuration.Configuration.WriteGlobal("AlternativeHosting", alternativeHosting);
    }

    public static void ClearAlternativeHosting()
    {
      Configuration.Configuration.DeleteGlobal("AlternativeHosting");
    }
  }
}
