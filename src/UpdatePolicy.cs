namespace ObmeMex;

internal sealed class UpdatePolicy
{
    /// <summary>
    /// The update chosen while the client runs, installed once it closes.
    /// </summary>
    internal UpdatePlan? Pending { get; set; }
}
