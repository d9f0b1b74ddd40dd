/*
 * Outcome of the update prompt, as AskUpdate maps the dialog result.
 */
namespace ObmeMex;

internal enum UpdateChoice
{
    Later = 0,
    WhenClosed = 1,
    RestartNow = 2
}
