using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino;
using Rhino.Input;
using Rhino.Input.Custom;

namespace CameraTools
{
  /// <summary>
  /// The "which reticle?" question with an answer of one click.
  ///
  /// The options are the reticles, named Aspect2_35, so a click picks one. Typing an aspect
  /// still works, as does typing when the options are off-screen in the command line.
  /// </summary>
  internal static class ReticlePicker
  {
    public struct Choice
    {
      public bool Cancelled;

      /// <summary>The picked reticle; null when an extra option was chosen.</summary>
      public Reticle Reticle;

      /// <summary>The chosen extra option; null otherwise.</summary>
      public string Option;
    }

    /// <summary>
    /// Only the reticles the user added; the camera gate is never listed and is offered through
    /// "Gate" instead.
    /// </summary>
    public static List<Reticle> Added(WatchedViewport watched)
    {
      var added = new List<Reticle>();
      foreach (Reticle r in watched.m_reticleList)
        if (!r.GetIsCameraGate())
          added.Add(r);
      return added;
    }

    /// <summary>"Aspect2_35", or "Aspect0_74", "Aspect1_19b"... Rhino names must not start with
    /// a digit, and two reticles of one aspect are allowed, so the suffix disambiguates.</summary>
    private static string OptionName(Reticle reticle, HashSet<string> used)
    {
      // Invariant culture always gives a '.' to replace, so the name is the same on every locale:
      // 2.35 gives "Aspect2_35".
      string baseName = "Aspect" + reticle.GetAspect().ToString("0.00", CultureInfo.InvariantCulture)
                                     .Replace('.', '_');
      string name = baseName;
      // Once "b" through "z" are all taken the loop stops and the last name is reused, so a 26th
      // reticle of one aspect repeats an option name.
      for (char suffix = 'b'; used.Contains(name) && suffix <= 'z'; suffix++)
        name = baseName + suffix;
      used.Add(name);
      return name;
    }

    public static Choice Ask(WatchedViewport watched, string prompt, bool includeGate,
                             string extraOption, string defaultOption)
    {
      List<Reticle> added = Added(watched);

      var get = new GetString();
      get.SetCommandPrompt(prompt + (added.Count > 0 || includeGate ? " (click one, or type its aspect)" : ""));
      string def = defaultOption;
      if (def == null && added.Count == 1 && !includeGate)
        def = added[0].GetAspect().ToString("0.00", CultureInfo.CurrentCulture);
      if (def != null)
        get.SetDefaultString(def);
      // Enter alone is accepted only when there is a default to fall back on; otherwise it cancels
      // like Esc.
      get.AcceptNothing(def != null);

      int gateOption = includeGate ? get.AddOption("Gate") : -1;

      var optionToReticle = new Dictionary<int, Reticle>();
      var used = new HashSet<string>();
      foreach (Reticle reticle in added)
        optionToReticle[get.AddOption(OptionName(reticle, used))] = reticle;

      int extraIndex = extraOption != null ? get.AddOption(extraOption) : -1;

      while (true)
      {
        GetResult result = get.Get();
        string text;

        if (result == GetResult.Option)
        {
          int index = get.OptionIndex();
          if (index == gateOption)
            return new Choice { Reticle = watched.GetGateReticle() };
          if (index == extraIndex)
            return new Choice { Option = extraOption };
          // An option index that maps to nothing asks again rather than cancelling.
          if (!optionToReticle.TryGetValue(index, out Reticle picked))
            continue;
          return new Choice { Reticle = picked };
        }

        if (result == GetResult.Nothing && def != null)
          text = def;                         // Enter alone: the default
        else if (result == GetResult.String)
          text = get.StringResult()?.Trim();  // typed an aspect, "Gate" or the extra option
        else
          return new Choice { Cancelled = true };   // Esc

        // Typed names are matched here too, as a typed word comes back as a string, not as an
        // option click.
        if (extraOption != null &&
            string.Equals(text, extraOption, StringComparison.OrdinalIgnoreCase))
          return new Choice { Option = extraOption };
        if (includeGate && string.Equals(text, "Gate", StringComparison.OrdinalIgnoreCase))
          return new Choice { Reticle = watched.GetGateReticle() };

        Reticle byAspect = Find(added, text);
        if (byAspect != null)
          return new Choice { Reticle = byAspect };

        // An unmatched entry prints a hint and loops back to the prompt; only Esc or a match
        // leaves.
        RhinoApp.WriteLine(added.Count > 0
          ? "No reticle with that aspect. Click one of the options."
          : "This viewport has no added reticles.");
      }
    }

    /// <summary>Compare aspects at two decimals, not bit by bit: the number typed need not be
    /// the stored value.</summary>
    private static Reticle Find(List<Reticle> added, string text)
    {
      if (!ReticleDialog.TryParseAspect(text, out double aspect))
        return null;
      // Both sides are rounded to two decimals, so 2.349 typed finds a reticle stored as 2.35.
      aspect = Math.Round(aspect, 2);
      foreach (Reticle reticle in added)
      {
        if (Math.Abs(Math.Round(reticle.GetAspect(), 2) - aspect) < 0.005)
          return reticle;
      }
      return null;
    }
  }
}
