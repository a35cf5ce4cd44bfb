/// <summary>
/// Holds an operator's origin and key; Parse hands the input code to ShortCode.Resolve.
/// </summary>
sealed class OperatorCode {
  public string Origin;
  public string Key;

  public static OperatorCode Parse(string input) {
    return ShortCode.Resolve(input);
  }
}
