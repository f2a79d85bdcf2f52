/// <summary>
/// Outcome of one run: exit code, completion, chosen operation and message.
/// </summary>
public sealed class SetupResult
{
    public int Code;
    public bool Done;
    public string Operation;
    public string Message;
}
