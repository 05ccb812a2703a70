/*
 * One progress report; Indeterminate defaults to false.
 */
namespace BelraRex.Core;

public sealed record UpdateProgress(string Message, double Percent, bool Indeterminate = false);
