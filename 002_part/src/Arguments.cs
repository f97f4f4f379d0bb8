/*
 * Turns the options after the command into an ordinal name-to-value map of strict "--name value"
 * pairs, then answers optional, required and whole-number lookups. Every malformed, repeated or
 * missing option is handed to Format.Require with a message that names it.
 */
using System.Globalization;
using Ran.Patching;

/// <summary>Reads "--name value" pairs after the command.</summary>
sealed class Arguments {
  readonly Dictionary<string,string> values=new(StringComparer.Ordinal);
  public Arguments(string[] args,int start) {
    // Steps two at a time from start. A pair fails if it lacks the "--", has no value, or repeats
    // a name, because TryAdd refuses duplicates. So "--a 1 --a 2" is refused, not overwritten.
    for (int i=start;i<args.Length;i+=2)
      Format.Require(args[i].StartsWith("--",StringComparison.Ordinal)&&i+1<args.Length&&values.TryAdd(args[i][2..],args[i+1]),"Expected one --name value pair: "+args[i]);
  }
  public string? Optional(string name)=>values.GetValueOrDefault(name);
  public string Required(string name) {
    var value=Optional(name);
    Format.Require(value!=null,"Missing required option --"+name);
    return value!;
  }
  public int Number(string name,int fallback) {
    var value=Optional(name);
    if (value==null) return fallback;
    // Only a leading sign is allowed, read with the invariant culture, so "-5" parses but "1,000"
    // and " 5" do not.
    Format.Require(int.TryParse(value,NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out int number),"Option --"+name+" needs a whole number");
    return number;
  }
}
