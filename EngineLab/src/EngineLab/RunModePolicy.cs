/// <summary>
/// No-fail applies outside career, or in any practice or bot run.
/// </summary>
internal static class RunModePolicy {
    public static bool NoFail(bool career, bool practice, bool bot) => !career | practice | bot;
}
