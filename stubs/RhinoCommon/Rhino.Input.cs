// A stand-in for Rhino's RhinoCommon API (namespaces Rhino.Input and Rhino.Input.Custom): the
// command line's prompts, fed by whitespace-separated tokens. See the "Stand-ins" section of README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Rhino.Input
{
  /// <summary>
  /// Only four results exist in this stub; RhinoCommon's GetResult has many more, such as NoResult,
  /// Number and Point.
  /// </summary>
  public enum GetResult
  {
    Cancel,
    Nothing,
    Option,
    String,
  }

  /// <summary>
  /// The tokens of the command line. When they run out the next line of input is read; an empty
  /// line is one empty token (Enter), the end of input is null.
  /// </summary>
  internal static class CommandLine
  {
    static readonly Regex Token = new("(?:\"[^\"]*\"|[^\\s\"])+");
    static readonly Queue<string> Tokens = new();
    static TextReader _input = TextReader.Null;

    public static void Start(TextReader input)
    {
      _input = input;
      Tokens.Clear();
    }

    public static string Next()
    {
      if (Tokens.Count == 0)
      {
        var line = _input.ReadLine();
        if (line == null)
          return null;
        foreach (Match match in Token.Matches(line))
          Tokens.Enqueue(match.Value.Replace("\"", ""));
        if (Tokens.Count == 0)
          return "";
      }
      return Tokens.Dequeue();
    }

    public static bool IsEnter(string token) => token.Length == 0 || token.Equals("Enter", StringComparison.OrdinalIgnoreCase);

    public static bool IsEscape(string token) => token.Equals("Escape", StringComparison.OrdinalIgnoreCase);
  }
}

namespace Rhino.Input.Custom
{
  /// <summary>An option's value: its text on the prompt, and setting it from a typed word.</summary>
  internal interface IOptionValue
  {
    string Text { get; }

    /// <summary>Sets the value from <paramref name="word"/>; returns an error message, or null.</summary>
    string Set(string word);
  }

  public class OptionToggle : IOptionValue
  {
    readonly string _off, _on;

    public OptionToggle(bool initialValue, string offValue, string onValue)
    {
      CurrentValue = initialValue;
      _off = offValue;
      _on = onValue;
    }

    public bool CurrentValue { get; set; }

    string IOptionValue.Text => CurrentValue ? _on : _off;

    string IOptionValue.Set(string word)
    {
      if (word == null)
        CurrentValue = !CurrentValue;
      else if (word.Equals(_off, StringComparison.OrdinalIgnoreCase) || word.Equals(_on, StringComparison.OrdinalIgnoreCase))
        CurrentValue = word.Equals(_on, StringComparison.OrdinalIgnoreCase);
      else
        return $"Choose {_off} or {_on}.";
      return null;
    }
  }

  public class OptionDouble : IOptionValue
  {
    public OptionDouble(double initialValue) => CurrentValue = initialValue;

    public double CurrentValue { get; set; }

    string IOptionValue.Text => CurrentValue.ToString(CultureInfo.InvariantCulture);

    string IOptionValue.Set(string word)
    {
      if (!double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        return $"Not a number: {word}";
      CurrentValue = value;
      return null;
    }
  }

  public class OptionInteger : IOptionValue
  {
    readonly int _lower, _upper;

    public OptionInteger(int initialValue, int lowerLimit, int upperLimit)
    {
      CurrentValue = initialValue;
      _lower = lowerLimit;
      _upper = upperLimit;
    }

    public int CurrentValue { get; set; }

    string IOptionValue.Text => CurrentValue.ToString(CultureInfo.InvariantCulture);

    string IOptionValue.Set(string word)
    {
      if (!int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        return $"Not a whole number: {word}";
      if (value < _lower || value > _upper)
        return $"The value must be from {_lower} to {_upper}.";
      CurrentValue = value;
      return null;
    }
  }

  internal sealed class OptionList : IOptionValue
  {
    readonly string[] _items;

    public OptionList(string[] items, int index)
    {
      _items = items;
      Index = index;
    }

    public int Index { get; private set; }

    public string Text => _items[Index];

    public string Set(string word)
    {
      int index = Array.FindIndex(_items, item => item.Equals(word, StringComparison.OrdinalIgnoreCase));
      if (index < 0)
        return $"Choose one of {string.Join(", ", _items)}.";
      Index = index;
      return null;
    }
  }

  public class CommandLineOption
  {
    internal CommandLineOption(int index, string englishName, IOptionValue value)
    {
      Index = index;
      EnglishName = englishName;
      Value = value;
    }

    public int Index { get; }
    public string EnglishName { get; }
    internal IOptionValue Value { get; }
    public int CurrentListOptionIndex => (Value as OptionList)?.Index ?? -1;
  }

  public class GetOption
  {
    readonly List<CommandLineOption> _options = new();
    string _prompt = "";
    bool _acceptNothing;
    CommandLineOption _option;

    public void SetCommandPrompt(string prompt) => _prompt = prompt;

    public void AcceptNothing(bool enable) => _acceptNothing = enable;

    public int AddOption(string englishName) => Add(englishName, null);

    public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) => Add(englishName, toggleValue);

    public int AddOptionDouble(string englishName, ref OptionDouble numberValue) => Add(englishName, numberValue);

    public int AddOptionInteger(string englishName, ref OptionInteger intValue) => Add(englishName, intValue);

    public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex)
      => Add(englishOptionName, new OptionList(listValues.ToArray(), listCurrentIndex));

    int Add(string englishName, IOptionValue value)
    {
      // Numbered from 1, so no option has the index 0 or -1.
      _options.Add(new CommandLineOption(_options.Count + 1, englishName, value));
      return _options.Count;
    }

    public CommandLineOption Option() => _option;

    /// <summary>
    /// Reads Name=Value (or a bare Name: a plain option, a toggle flipped, or a value from the
    /// next token), Enter or Escape. A wrong name or value is reported and asked again.
    /// </summary>
    public GetResult Get()
    {
      while (true)
      {
        var shown = _options.Select(o => o.Value == null ? o.EnglishName : o.EnglishName + "=" + o.Value.Text);
        RhinoApp.WriteLine("{0} ( {1} ):", _prompt, string.Join(" ", shown));
        var token = CommandLine.Next();
        if (token == null || CommandLine.IsEscape(token))
          return GetResult.Cancel;
        if (CommandLine.IsEnter(token))
        {
          if (_acceptNothing)
            return GetResult.Nothing;
          continue;
        }

        var parts = token.Split('=', 2);
        var option = _options.Find(o => o.EnglishName.Equals(parts[0], StringComparison.OrdinalIgnoreCase));
        if (option == null)
        {
          RhinoApp.WriteLine("Unknown option: {0}", parts[0]);
          continue;
        }
        var word = parts.Length > 1 ? parts[1] : null;
        if (word == null && option.Value is not (null or OptionToggle))
        {
          RhinoApp.WriteLine("{0} <{1}>:", option.EnglishName, option.Value.Text);
          word = CommandLine.Next();
          if (word == null || CommandLine.IsEscape(word))
            return GetResult.Cancel;
          if (CommandLine.IsEnter(word))
            continue;
        }
        var error = option.Value?.Set(word);
        if (error != null)
        {
          RhinoApp.WriteLine(error);
          continue;
        }
        _option = option;
        return GetResult.Option;
      }
    }
  }

  public class GetString
  {
    string _prompt = "";
    string _default;
    bool _acceptNothing;
    string _result;

    public void SetCommandPrompt(string prompt) => _prompt = prompt;

    public void SetDefaultString(string defaultValue) => _default = defaultValue;

    public void AcceptNothing(bool enable) => _acceptNothing = enable;

    public GetResult Get()
    {
      while (true)
      {
        RhinoApp.WriteLine(_default == null ? "{0}:" : "{0} <{1}>:", _prompt, _default);
        var token = CommandLine.Next();
        if (token == null || CommandLine.IsEscape(token))
          return GetResult.Cancel;
        if (!CommandLine.IsEnter(token))
        {
          _result = token;
          return GetResult.String;
        }
        if (_acceptNothing)
          return GetResult.Nothing;
      }
    }

    public string StringResult() => _result;
  }
}
